/*
 * Maps named events to camera behaviors and runs the active behaviors each frame. Each
 * CameraResponse whose Event matches an event either activates or deactivates its Behavior. Events
 * raised through QueueEvent are held in QueuedEvents and applied at the start and end of Update,
 * so the active list changes between behavior updates rather than during them.
 */
using System;
using System.Collections.Generic;

using GameWork;
using GameWork.Graphics;
using GameWork.GameLoop;

using Microsoft.Xna.Framework;

namespace Inversion2D.Camera
{
	public class CameraStyle
	{
		/// <summary>
		/// Scanned in order on each event; several responses may share one event name, and each is
		/// applied in turn.
		/// </summary>
		public DynamicArray<CameraResponse> Responses = new DynamicArray<CameraResponse>(5);
		protected DynamicArray<CameraBehavior>	ActiveBehaviors	= new DynamicArray<CameraBehavior>(5); 
		
		// so we can add behaviors (or modify variables) while looping
		// through the responses without messing up the divine orders of the iteration
		protected DynamicArray<Event>	QueuedEvents = new DynamicArray<Event>(20);

		/// <summary>
		/// Holds the arguments of a queued event so ProcessQueuedEvents can replay it later.
		/// </summary>
		protected struct Event
		{
			public string EventName;
			public CameraControlProxy Cam;
			public FighterController Controller;
		}

		protected void OnEvent(string eventName, CameraControlProxy camera, FighterController controller)
		{
			for(int A = 0; A<Responses.Count; ++A)
			{
				CameraResponse	response	= Responses[A];
				
				if(eventName == response.Event)
				{
					// bActivate is read only after OnActivate has run, so its value at that point
					// decides activation.
					response.OnActivate(camera, this, controller);
					
					if(response.bActivate)
						ActivateBehavior(response.Behavior, camera, controller);
					else
						DeactivateBehavior(response.Behavior, camera, controller);
				}
			}
		}

		public void Update(float deltaTime, CameraControlProxy camera, FighterController controller)
		{
			// Applies events queued since the last frame; the second pass at the end applies
			// events queued by behaviors during DoUpdate in the same frame.
			ProcessQueuedEvents();
		
			// Count is cached, so a behavior added during this loop is first updated next frame.
			int Count = ActiveBehaviors.Count;
			for(int A = 0; A<Count; ++A)
			{
				CameraBehavior	behavior = ActiveBehaviors[A]; 
				behavior.DoUpdate( deltaTime, camera, this, controller );
			}

			ProcessQueuedEvents();
		}

		public void QueueEvent(string eventName, CameraControlProxy camera, FighterController controller)
		{
			Event newEvent;
			newEvent.EventName	= eventName;
			newEvent.Cam		= camera;
			newEvent.Controller	= controller;
			QueuedEvents.Add(newEvent);
		}

		protected void ProcessQueuedEvents()
		{
			// Count is re-read each iteration, so events queued while processing are handled in
			// this same pass.
			for(int i=0; i<QueuedEvents.Count; ++i )
			{
				OnEvent( QueuedEvents[i].EventName, QueuedEvents[i].Cam, QueuedEvents[i].Controller );
			}

			// Resetting Count empties the queue while keeping its storage.
			QueuedEvents.Count = 0;
		}

		/// <summary>
		/// A behavior already in the list is ignored, so OnActivated and the bEnabled assignment
		/// happen only on a new add.
		/// </summary>
		public void ActivateBehavior(CameraBehavior behavior, CameraControlProxy camera, FighterController controller)
		{
			int Count = ActiveBehaviors.Count;
			for(int A = 0; A<Count; ++A)
			{
				if(behavior == ActiveBehaviors[A] )
				{
					return;
				}
			}

			ActiveBehaviors.Add(behavior);
			behavior.bEnabled = true;
			behavior.OnActivated(camera, this, controller); 
		}

		/// <summary>
		/// Only the first match is removed; a behavior not in the list is ignored.
		/// </summary>
		public void DeactivateBehavior(CameraBehavior behavior, CameraControlProxy camera, FighterController controller)
		{
			for(int A = 0; A<ActiveBehaviors.Count; ++A)
			{
				if(behavior == ActiveBehaviors[A] )
				{
					ActiveBehaviors.Remove(A);
					return;
				}
			}
		}

		public void DeactivateAllBehaviors()
		{
			// Clears the list without calling any behavior callback.
			ActiveBehaviors.Count = 0;
		}

		public T FindBehavior<T>() where T : CameraBehavior
		{
			return FindBehavior(typeof(T)) as T;
		}

		/// <summary>
		/// Matches the exact runtime type only, not subclasses, and returns the first such
		/// behavior.
		/// </summary>
		public CameraBehavior FindBehavior(Type type)
		{
			int Count = ActiveBehaviors.Count;
			for(int A = 0; A<Count; ++A)
			{
				if(type == ActiveBehaviors[A].GetType() )
				{
					return ActiveBehaviors[A];
				}
			}

			return null;
		}

		/// <summary>
		/// A behavior can be active with bEnabled false; this is true only if at least one active
		/// behavior is enabled.
		/// </summary>
		public bool HasEnabledBehaviors()
		{
			int Count = ActiveBehaviors.Count;
			for(int A = 0; A<Count; ++A)
			{
				if(ActiveBehaviors[A].bEnabled)
				{
					return true;
				}
			}
			
			return false;
		}

		/// <summary>
		/// Forwards the shake to the active CameraBehaviorShake found by exact type.
		/// </summary>
		public void AddShake(ref CameraShakeData shake)
		{
			Camera.CameraBehaviorShake ShakeBehavior = (FindBehavior(typeof(CameraBehaviorShake)) as CameraBehaviorShake);
			ShakeBehavior.AddShake(ref shake);
		}
	}
}
