/*
 * Holds the tunable values for fighter controllers: ground and air movement, jumping, sliding,
 * inversion, landing slowdown, attacks and spawning. Most fields are marked [DiskSerializable] so
 * they can be stored and reloaded, and each concrete settings class builds its own controller
 * through CreateController. A few fields lack that attribute because they are derived:
 * ComputeJumpSettings fills JumpImpulse and JumpAcceleration from the jump heights, and
 * ComputeGrenadierSettings fills LaunchVerticalSpeed from LaunchArcHeight, both from a gravity
 * scale passed in. Until those methods run, the derived fields keep their initializer values.
 */
using System;

using Vector2 = Microsoft.Xna.Framework.Vector2;
using Real = System.Single;

using GameWork;
using GameWork.Serialization;

namespace Inversion2D
{
    public abstract class FighterControllerSettings : ConfigSettings
    {
		/// <summary>
		/// Factory hook: each concrete settings class returns a controller built around itself, so
		/// the controller type follows the settings type.
		/// </summary>
		public abstract FighterController CreateController();

		public override void ClearReferences()
		{
            // no current references
		}

		// The control settings allow you to tweak the control scheme.
		[DiskSerializable]
		public Real LateralMovementThreshold = 0.2f;

		[DiskSerializable]
		public Real JumpMinHeight = 3.0f;
		[DiskSerializable]
		public Real JumpMaxHeight = 5.0f;
		/// <summary>
		/// Not disk-serialized; ComputeJumpSettings overwrites it with the launch speed needed to
		/// reach JumpMinHeight.
		/// </summary>
		public Real JumpImpulse = 25.0f;
		/// <summary>
		/// Not disk-serialized; ComputeJumpSettings overwrites it with the extra acceleration,
		/// applied over JumpAccelerationTime, that takes the peak from JumpMinHeight to
		/// JumpMaxHeight, or with zero when the two heights are nearly equal.
		/// </summary>
		public Real JumpAcceleration = 50.0f;
		[DiskSerializable]
		public Real JumpAccelerationTime = 0.2f;
		[DiskSerializable]
		public Real AirControlSpeed = 12.0f;
		[DiskSerializable]
		public Real RunSpeed = 14.0f;
		[DiskSerializable]
		public Real RunAccel = 15.0f;
		[DiskSerializable]
		public Real RunDecel = 50.0f;
		[DiskSerializable]
		public Real MaxAirSpeed = 30.0f;
		[DiskSerializable]
		public Real AirAccel = 100.0f;
		[DiskSerializable]
		public Real AirDecel = 5.0f;
		[DiskSerializable]
		public Real HillclimbAngleThreshold = 35.0f;
		[DiskSerializable]
		public Real GroundedAngleThreshold = 89.0f;
		[DiskSerializable]
		public Real Friction = 0.05f;

		/// <summary>
		/// No initializer, so this is zero unless a loaded value sets it.
		/// </summary>
		[DiskSerializable]
		public Real SlideMaxDuration;
		[DiskSerializable]
		public Real SlideStickFactor_Velocity = 0.3f;
		[DiskSerializable]
		public Real SlideStickFactor_Input = 0.5f;
		[DiskSerializable]
		public Real SlideStickinessOffset = 0.15f;
		[DiskSerializable]
		public Real SlideStickFriction = 0.4f;

		[DiskSerializable]
		public Real SlideJumpHorizontality = 0.85f;
		[DiskSerializable]
		public Real SlideJumpVerticality = 0.9f;
		[DiskSerializable]
		public Real SlideJumpInertiaFactor = 0.2f;

		// invert param settings
		[DiskSerializable]
		public Real MaxInversionDistance = 7.02f;
		[DiskSerializable]
		public Real MaxInversionAngle = 31.78833f;
		[DiskSerializable]
		public bool bInvertAllowed = true;
		[DiskSerializable]
		public bool bAirInvertAllowed = true;
		[DiskSerializable]
		public bool bInversionTargetsRestricted = true;
		[DiskSerializable]
		public bool bAllowLateralMovementWhileInverting;
		[DiskSerializable]
		public Real SlideStickTime = 0.15f;

		[DiskSerializable]
		public bool bReduceAccelerationNearEdges;
		[DiskSerializable]
		public Real EdgeAccelerationSlowdownFactor = 0.5f;
		[DiskSerializable]
		public bool bReduceLandingSpeedBasedOnCurvature;
		[DiskSerializable]
		public Real LandingCurvatureSlowdownFactor = 7.0f / 900.0f;
		[DiskSerializable]
		public Real LandingSlowdownDuration = 0.6f;

		// sound settings
		[DiskSerializable]
		public Real FootstepSoundInterval = 2.5f;

		// Attack Controls
		[DiskSerializable]
		public Real TimeBetweenAttacks = 0.3f;

		[DiskSerializable]
		public Real MovementScale = 20.0f;
		[DiskSerializable]
		public Real GrenadeChargeDuration = 0.5f;
		[DiskSerializable]
		public Real GrenadeChargeIncrement = 0.5f;
		[DiskSerializable]
		public Real GrenadeChargeScale = 1.5f;
		[DiskSerializable]
		public Real MinGrenadeThrowingAngle = 9.0f;

		// spawn settings
		[DiskSerializable]
		public Real SpawnDelay = 0.3f;

		/// <summary>
		/// Derives the two jump parameters from the height range. The results are stored, not
		/// recomputed on read, so call this again after gravityScale or any jump height or time
		/// changes.
		/// </summary>
		public void ComputeJumpSettings( Real gravityScale )
		{
			// d = 1/2 * a * t^2 + v_i * t + d_i, for d at 0, t at 0, 1, 2
			JumpImpulse = MiscMath.ComputeNecessaryInitialSpeed( JumpMinHeight, gravityScale );
			// A height range narrower than this small threshold needs no extra push, and skipping
			// it keeps the quadratic below from running on an empty range.
			if( JumpMaxHeight - JumpMinHeight < 0.00048828125f )
			{
				JumpAcceleration = 0.0f;
			}
			else
			{
				// These are the coefficients of g*t^2 + g*T*t + (v*T - 2*H) = 0, where g is the
				// gravity scale, T the acceleration time, v the impulse and H the maximum height.
				// The larger root is the time delta used below, and the steps assume a nonzero
				// gravityScale and a nonnegative discriminant.
				Real quadA = gravityScale;
				Real quadB = gravityScale * JumpAccelerationTime;
				Real quadC = JumpImpulse * JumpAccelerationTime - 2f * ( JumpMaxHeight );

				Real b2_minus_4ac = quadB * quadB - 4 * quadA * quadC;
				Real leftEndTimeDelta = ( -quadB + (Real)System.Math.Sqrt( b2_minus_4ac ) ) / ( 2 * quadA );
				// Worked example with g = 10, T = 0.2, v = 8 and H = 5: b = 2 and c = -8.4. The
				// root is (-2 + sqrt(340)) / 20 ≈ 0.822, and the acceleration is 10 + (8.22 - 8) /
				// 0.2 ≈ 11.1.
				JumpAcceleration = gravityScale + ( gravityScale * leftEndTimeDelta - JumpImpulse ) / JumpAccelerationTime;
			}
		}
	}

	public class AIFighterControllerSettings : FighterControllerSettings
	{
	    public override FighterController CreateController()
	    {
	        return new AIDummyController( this );
	    }

        [DiskSerializable]
        public Real ReactionTime = 0.25f;
        [DiskSerializable]
	    public Real EyeOffset = 0.8f;
	}

	public class AIGrenadierControllerSettings : AIFighterControllerSettings
	{
		[DiskSerializable]
		public Real GrenadeDamage = 100;
		[DiskSerializable]
		public Real GrenadeTimeInterval = 1.5f;
		[DiskSerializable]
		public Real GrenadeAimDelay = 1.0f;
		[DiskSerializable]
		public Real MinLaunchAngle = 5.0f;
		[DiskSerializable]
		public Real MaxLaunchAngle = 80.0f;
		[DiskSerializable]
		public Real InitialLaunchAngle = 15.0f;
		[DiskSerializable]
		public Real MaxLaunchSpeed = 30.0f;
		[DiskSerializable]
		public Real LaunchArcHeight = 5.0f;
		[DiskSerializable]
		public Real TargetingRange = 20.0f;
		public Real LaunchVerticalSpeed;

		public override FighterController CreateController()
		{
			return new AIGrenadierController( this );
		}

		/// <summary>
		/// Like ComputeJumpSettings, this stores its result, the vertical launch speed for an arc
		/// LaunchArcHeight high, so it must be rerun when gravity changes.
		/// </summary>
		public void ComputeGrenadierSettings( Real gravityScale )
		{
			LaunchVerticalSpeed = MiscMath.ComputeNecessaryInitialSpeed( LaunchArcHeight, gravityScale );
		}
	}
}
