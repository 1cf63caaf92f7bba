/*
 * Stores disk-serializable tuning values for an AI fighter on top of the base AI settings, and
 * creates an AIShieldShooterController. The controller is handed this settings object when it is
 * built.
 */
using Microsoft.Xna.Framework;

using GameWork;
using GameWork.Serialization;

namespace Inversion2D
{
	public class AIShieldShooterControllerSettings : AIFighterControllerSettings
	{
		public override FighterController CreateController() 
		{
			return new AIShieldShooterController( this ); 
		}

		[ DiskSerializable ]
		public float ShootingTimeInterval = 1.0f;

		// in seconds
		[ DiskSerializable ]
		public float TurningReactionTime = 1.5f;

		[ DiskSerializable ]
		public float TargetingRange = 20.0f;

		[ DiskSerializable ]
		public float WalkingReactionTime = 0.5f;

		[ DiskSerializable ]
		public float TravelRange = 8.0f;
	}
}
