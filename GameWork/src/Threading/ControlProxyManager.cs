using System.Collections;
using System.Collections.Generic;
using System.Threading;
using GameWork.Performance;
using GameWork.Types;

namespace GameWork.Threading
{
	/// <summary>
	/// Base class for systems that surface interfaces for control over exposed objects tick, AI, IK, physics, etc.
	/// Owns proxies and interfaces
	/// </summary>
	[NonDuplicatable]
	public abstract class ControlProxyManager : IEnumerable, IEnumerator
	{
		protected ProxyAdditionFunc ProcessAddition;
		protected ProxyDeletionFunc ProcessDeletion;

		/// <summary>
		/// Proxies that represent data exchanged between this control proxy system and the consumers of this data.  Owns proxies.
		/// </summary>
		protected HashTableForReferences<ThreadedControlProxy> ControlProxies;

		/// <summary>
		/// Interfaces that obey properties set on proxies.  Owns the control objects.
		/// </summary>
		protected HashTableForReferences<IThreadedControlObject> ProxyControlledObjects;
		/// <summary>
		/// Shared single enumerator; the manager returns itself from GetEnumerator, so two nested
		/// or concurrent loops over it disturb each other.
		/// </summary>
		IEnumerator ControlledObjectsHashEnumerator;

		Mutex AddRemoveMutex;

		protected ControlProxyManager()
		{
			ControlProxies = new HashTableForReferences<ThreadedControlProxy>(1000);
			ProxyControlledObjects = new HashTableForReferences<IThreadedControlObject>(1000);

			AddRemoveMutex = new Mutex();
		}

		//
		//  public interface
		//

		/// <summary>
		/// Adds a proxy to the manager. Be careful adding the proxy directly, as it will not necessarily update in the same
		/// frame!  The manager takes ownership of proxy.
		/// </summary>
		/// <param name="proxy"></param>
		public void AddProxy(ThreadedControlProxy proxy)
		{
			// Set under the proxy ID, so adding a proxy with an existing ID replaces the old
			// entry.
			ControlProxies.Set((uint)proxy.ID, proxy);
		}


		public virtual void RemoveProxy(ThreadedControlProxy proxy)
		{
			ControlProxies.Remove((uint)proxy.ID);
			// The controlled object is destroyed before it is removed, unlike RemoveProxy(int),
			// which removes without calling Destroy.
			if (ProxyControlledObjects.HasKey((uint)proxy.ID))
			{
				IThreadedControlObject po = ProxyControlledObjects.Find((uint)proxy.ID);
				po.Destroy();
				ProxyControlledObjects.Remove((uint)proxy.ID);
			}
		}

		public void RemoveProxy(int ID)
		{
			ControlProxies.Remove((uint)ID);
			ProxyControlledObjects.Remove((uint)ID);
		}

		protected IThreadedControlObject GetControlledObject(int id)
		{
			return ProxyControlledObjects.Find((uint)id);
		}

		protected abstract IThreadedControlObject CreateControlledObject(ThreadedControlProxy proxy);

		public virtual void UpdateTargetThread(object customObject)
		{
			PerformanceWarningTimer timer = new PerformanceWarningTimer("ControlProxyManager" + ".ProcessAddition" + "/" + "Deletion", 2.0f / 1000.0f);
			timer.Start();
			// Additions and deletions run before propagation so new proxies get a controlled
			// object in this same update.
			ProcessAddition.Invoke(this);
			ProcessDeletion.Invoke(this);
			timer.Stop();

			PerformanceWarningTimer itTimer = new PerformanceWarningTimer("ControlProxyManager" + ".Iterator", 2.0f / 1000.0f);
			itTimer.Start();
			// The loop body is empty; it only times a full pass over the proxy table.
			foreach (ThreadedControlProxy iteratedProxy in ControlProxies)
			{
			}
			itTimer.Stop();

			PerformanceWarningTimer propTimer = new PerformanceWarningTimer("ControlProxyManager" + ".Propagate", 4.0f / 1000.0f);
			propTimer.Start();
			foreach (ThreadedControlProxy proxy in ControlProxies)
			{
				IThreadedControlObject controlledObject = GetControlledObject(proxy.ID);

				if (controlledObject == null)
				{
					// No controlled object exists yet for this proxy, so create it now before propagating
					controlledObject = CreateControlledObject(proxy);
					// Keyed by the object's own ID, which must equal the proxy ID or
					// GetControlledObject will miss it and create another object next update.
					ProxyControlledObjects.Set((uint)controlledObject.GetID(), controlledObject);
				}
				
				proxy.Propagate(controlledObject);
			}
			propTimer.Stop();
		}

		#region IEnumerable/IEnumerator impl
		public IEnumerator GetEnumerator()
		{
			if (ControlledObjectsHashEnumerator == null)
			{
				ControlledObjectsHashEnumerator = ProxyControlledObjects.GetEnumerator();
			}

			ControlledObjectsHashEnumerator.Reset();
			// Returns the manager itself, which walks controlled objects, not proxies; the inner
			// enumerator is reset on each call.
			return this;
		}

		public bool MoveNext()
		{
			return ControlledObjectsHashEnumerator.MoveNext();
		}

		public void Reset()
		{
			ControlledObjectsHashEnumerator.Reset();
		}

		public object Current
		{
			get
			{
				return ControlledObjectsHashEnumerator.Current;
			}
		}
		#endregion
	}
}
