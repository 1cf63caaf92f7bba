/*
 * Handles replay input while a recording plays back. It is not auto-activated: Enable(replaySys)
 * stores the replay system and enables it, and disabling drops that reference. During playback,
 * named events seek by ±5 s or set the speed to 1, 2 or -2. Before a seek, fighters are made
 * airborne and live non-decorative projectiles are killed.
 */
using System;

using GameWork;
using GameWork.GameLoop;
using GameWork.Input;

namespace Inversion2D
{
	public class ReplayController : InputReceiver
	{	
		private ReplaySystem ReplaySys;
		private readonly GameCode TheGameCode;
		
		public ReplayController(GameCode gameCode)
		{
			TheGameCode = gameCode;
		}

		public override bool ShouldAutoActivate()
		{
			return false;
		}
		
		/// <summary>
		/// HandleEvent dereferences ReplaySys, so enable through this overload rather than the base
		/// Enable alone.
		/// </summary>
		public void Enable(ReplaySystem replaySys)
		{
			ReplaySys = replaySys;
			
			base.Enable();
		}
		
		public override void OnEnabledChanged()
		{
			base.OnEnabledChanged();
			
			if(!base.IsEnabled())
			{
				ReplaySys = null;
			}
		}

		public override bool HandleEvent(InputReceiverEvent e)
		{
			// Outside playback no event is used, so each is reported as unhandled.
			if(!ReplaySys.IsPlayingBack())
			{
				return false;
			}
				
			// Unrecognised names fall through to return false.
			switch (e.Name)
			{
			case "SkipForward":
				SkipTime(5.0f);
				return true;
			
			case "SkipBackward":
				SkipTime(-5.0f);
				return true;
				
			case "RestorePlaySpeed":
				ReplaySys.SetReplaySpeed(1.0f);
				return true;
			
			case "FastForward":
				ReplaySys.SetReplaySpeed(2.0f);
				return true;
			
			case "FastBackward":
				ReplaySys.SetReplaySpeed(-2.0f);
				return true;
			}

			return false; 
		}
		
		private void SkipTime(float offset)
		{
			// The world is prepared before seeking, so the seek starts from airborne fighters and
			// no live non-decorative projectiles.
			MakeFightersAirbourne();
			DestroyDecorativeProjectiles();

			ReplaySys.ReplaySeek(TheGameCode, offset);
		}
		
		private void MakeFightersAirbourne()
		{
			GameWorld myWorld = ReplaySys.World;
			
			if(myWorld == null)
			{
				return;
			}

			DynamicArray<Fighter> myFighters = myWorld.CollisionWorld.Fighters;

			for(int i=0; i<myFighters.Count; ++i)
			{
				myFighters[i].SetAirbourne();
			}
		}
		
		private void DestroyDecorativeProjectiles()
		{
			GameWorld myWorld = ReplaySys.World;
			
			if(myWorld == null)
			{
				return;
			}

			DynamicArray<Projectile> normalProjectiles = myWorld.Projectiles;

			for(int i=0; i<normalProjectiles.Count; ++i)
			{
				Projectile p = normalProjectiles[i];

				// Only live projectiles without the Decorative flag are forced to die; decorative
				// ones are left alone.
				if(p.IsAlive() && ((p.CollisionMesh.Flags & GameWork.Collision.CollisionMesh.EFlags.Decorative) == 0))
				{
					p.ForceDie(myWorld);
				}
			}
		}
	}
}
