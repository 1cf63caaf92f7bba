using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Inversion2D.Physics;

namespace Inversion2D {
	/// <summary>
	/// Shooter AI that moves from side to side, shooting ahead of him
	/// The AI has a shield protecting him
	/// </summary>
	class AIShieldShooterController : AIFighterController {
		
		/// <summary>
		/// A shield is just a collision block attached to the fighter
		/// </summary>
		protected Arena.CollisionBlock	Shield;

		/// <summary>
		/// Timer for the turn around countdown
		/// </summary>
		protected float		TurnCountdownTimer;

		/// <summary>
		/// Set to true when the turn around countdown has been initiated, because a target entered the fighter's field of view from the wrong direction
		/// </summary>
		protected bool		bTurnCountdownStarted;

		/// <summary>
		/// Timer before the guard can walk again
		/// </summary>
		protected float		WalkCountdownTimer;

		/// <summary>
		/// Each AI-guard is placed in its own unique collision group
		/// </summary>
		protected int		CollisionGroup;

		/// <summary>
		/// Initial location of the fighter. Used to determine the bounds of the fighter's movement
		/// </summary>
		protected Vector2	InitialLocation;

		/// <summary>
		/// Get the settings of the model in dynamic dispatch
		/// </summary>
		protected AIShieldShooterControllerSettings ShieldShooterSettings {
			get {
				return (AIShieldShooterControllerSettings)Settings;
			}
		}

		/// <summary>
		/// Sign of the guard's facing direction
		/// </summary>
		protected float		FacingSign = -1.0f;

		public AIShieldShooterController(AIShieldShooterControllerSettings settings) : base(settings) {

			// The turn countdown starts full, so the first turn waits a whole reaction time.
			TurnCountdownTimer = ShieldShooterSettings.TurningReactionTime;
			// Taking a fresh group per controller keeps this fighter, its shield and its shots in
			// one group of their own.
			CollisionGroup = GameWork.Collision.CollisionMesh.GetNextAvailableCollisionGroup();
		}

		public override void Destroy() {
	
			base.Destroy();

			// Destroy the shield
			if ( Shield != null ) {
				// Make sure it's removed from the Arena
				if (		World != null
					&&	World.TheArena != null
					&&	World.TheArena.Blocks != null
					&&	GameWork.Types.ArrayHelpers.FindUniqueReference(World.TheArena.Blocks, Shield) >= 0) {
					// Only removed when the Arena still holds it, since OnDie may already have
					// removed it.
					World.TheArena.RemoveBlock(Shield);
				}

				if ( Fighter != null ) {
					Fighter.DetachBlock(Shield);
				}

				Shield.Destroy(World);
				Shield = null;
			}
		}

		/// <summary>
		/// Create the shield for this fighter
		/// </summary>
		protected void		CreateShield() {
			Vector3			BoundingBox;
			Vector3[]		VerticesA;
			Vector3[]		VerticesB;

			// Every shield size below scales with the skeleton's height (Y), so a taller fighter
			// gets a taller shield.
			BoundingBox = Fighter.GetMaximalSkeletonBounds();

			// Define the actual shield mesh
			VerticesA = new Vector3[5] { new Vector3(	0.0f,			BoundingBox.Y * 0.1f,	0.0f),
										 new Vector3(	BoundingBox.Y * 0.1f,	BoundingBox.Y * 0.2f,	0.0f),
										 new Vector3(	BoundingBox.Y * 0.1f,	BoundingBox.Y,			0.0f),
										 new Vector3(	BoundingBox.Y * -0.1f,	BoundingBox.Y,			0.0f),
										 new Vector3(	BoundingBox.Y * -0.1f,	BoundingBox.Y * 0.2f,	0.0f)	};
			VerticesB = new Vector3[VerticesA.Length];
			// Both vertex sets are identical, so the shield has no sweep of its own.
			Array.Copy(VerticesA, VerticesB, VerticesA.Length);

			Shield = new Arena.CollisionBlock(Fighter.Scene);
			Shield.Flags = Arena.CollisionBlock.EBlockFlags.Collision;
			Shield.Layers = CollisionQueryFlags.AllLayers;
			Shield.SetSourceData_Direct(VerticesA, null, VerticesB, true, Matrix.Identity);

			// Places the new shield on the fighter's current facing side before it is first added
			// to the Arena.
			SetShieldTransform();
		}

		/// <summary>
		/// Compute the shield's local transform relative to the fighter
		/// </summary>
		protected Matrix		ComputeShieldLocalTransform() {
			Vector3			BoundingBox;
			Matrix			Transform;

			BoundingBox = Fighter.GetMaximalSkeletonBounds();

			// Move relatively to the facing of the AI
			Transform = Matrix.CreateTranslation(new Vector3((BoundingBox.X * 0.5f + BoundingBox.Y * 0.12f) * FacingSign, 0.0f, 0.0f));
			return Transform;
		}

		/// <summary>
		/// Set the shield's transform data, without affecting local transform
		/// </summary>
		protected void		SetShieldTransform() {
			Matrix			Transform;

			// Local offset is applied first, then the fighter's world transform.
			Transform = ComputeShieldLocalTransform() * Fighter.Transform;
			Shield.CollisionMesh.SetTransform(ref Transform);
			Shield.DebugDrawer.Collisuals.Transform = Transform;
		}

		protected override void PostSpawn(GameWorld world) {

			// Initialize important data
			InitialLocation = Fighter.Location;
			FacingSign = -1.0f;

			// Create the shield if needed
			if ( Shield == null ) {
				// A shield kept from an earlier spawn is reused rather than rebuilt.
				CreateShield();
			} else {
				SetShieldTransform();
			}

			// Set the initial aim direction
			Fighter.AimAngle = 128;

			// Attach the shield to the fighter's body
			world.TheArena.AddBlock(Shield);
			// The shield must be in the Arena before it is attached, matching the Arena check in
			// Destroy.
			Fighter.AttachBlock(Shield);

			// Initialize a shuriken weapon as his only weapon
			Fighter.InitShurikens();
			// InitShurikens is relied on to leave the shurikens at slot 0, which is read below.
			Fighter.Inventory.EquippedShootingWeaponIndex = 0;

			// Start shooting with the shurikens
			ShootingWeapon ShootingWeapon = Fighter.Inventory.ShootingWeapons[0];

			// Put this fighter in a new unique group
			Fighter.CollisionMesh.CollisionGroup = CollisionGroup;
			Shield.CollisionMesh.CollisionGroup = CollisionGroup;
			// Sharing the group with the fighter and shield is what stops the shurikens from
			// hitting their own shooter.
			ShootingWeapon.CollisionGroup = CollisionGroup;

			// This edits the weapon's template, so the interval applies wherever that template is
			// shared.
			ShootingWeapon.Template.TimeBetweenShots = ShieldShooterSettings.ShootingTimeInterval;
			ShootingWeapon.Template.bContinuousShooting = true;
			ShootingWeapon.BeginShooting(Fighter, world);
		}

		public override void OnDie(GameWorld world, ScriptableObject killer) {

			// Detach the shield
			Fighter.DetachBlock(Shield);
			// Removed here so a dead fighter's shield no longer blocks; Destroy checks for this
			// before removing again.
			world.TheArena.RemoveBlock(Shield);

			base.OnDie(world, killer);
		}

		public override void Think(GameWorld world, float deltaTime) {

			float	TargetDistance;
			Fighter	Target = FindTarget(world, ShieldShooterSettings.TargetingRange, out TargetDistance);

			if ( Target != null ) {
				// Determine which area of the field of view the target entered the fighter's field of view

				float	TargetFacing = Math.Sign(Vector2.Dot(Target.Location - Fighter.Location, Fighter.Right));

				// Target is behind the fighter: start the turn countdown
				if ( TargetFacing * FacingSign < 0.0f ) {
					// Define the countdown for turning: Inverse of the way the fighter is facing
					bTurnCountdownStarted = true;
					// Resetting the walk timer while the target is behind keeps the fighter still
					// until after the turn.
					WalkCountdownTimer = ShieldShooterSettings.WalkingReactionTime;
				} else {
					// Otherwise, Target is in front of the fighter's peripheral vision: check for field of view entrance
					TurnCountdownTimer = ShieldShooterSettings.TurningReactionTime;
					bTurnCountdownStarted = false;
					// Clamped at zero so a long sight of the target does not bank negative time.
					WalkCountdownTimer = Math.Max(WalkCountdownTimer - deltaTime, 0.0f);
				}

			} else {
				// Do not walk while no target is in sight
				WalkCountdownTimer = ShieldShooterSettings.WalkingReactionTime;
			}

			// Update the turn-in-place countdown
			if (bTurnCountdownStarted ) {
				// Perform the actual turn when the countdown reaches 0
				if ( TurnCountdownTimer <= 0.0f ) {
					// Turn resets the countdown and clears the flag, so one countdown gives one
					// turn.
					Turn();
				} else {
					TurnCountdownTimer -= deltaTime;
				}
			}

			// Determine if we need to walk
			bool	bWalk = false;
			if ( WalkCountdownTimer <= 0.0f ) {
				// Walk if the Fighter is not out of his range
				Vector2	FromStart = InitialLocation - Fighter.Location;
				// Squared distance avoids a square root; compared with TravelRange squared.
				float	DisSq = Vector2.Dot(FromStart, FromStart);
				float	MaxDisSq = ShieldShooterSettings.TravelRange * ShieldShooterSettings.TravelRange;

				// Fighter is out of range if the projection in the facing direction is beyond his play range
				if ( DisSq < MaxDisSq || Vector2.Dot(FromStart, Fighter.Right) * FacingSign >= 0.0f ) {
					bWalk = true;
				}
			}

			if ( bWalk ) {
				// Walks in the facing direction at full input.
				AddMoveAction(FacingSign, 0, 0);
			} else {
				AddMoveAction(0, 0, 0);
			}
		}

		/// <summary>
		/// Turn around and flip the shield
		/// </summary>
		protected void			Turn() {

			// Restore timer
			TurnCountdownTimer = ShieldShooterSettings.TurningReactionTime;
			bTurnCountdownStarted = false;

			// Turn the facing direction
			FacingSign *= -1;
			// Aim angle is a byte: facing -1 gives 64 + 64 = 128, facing +1 gives 64 - 64 = 0.
			Fighter.AimAngle = 64;
			Fighter.AimAngle -= (byte)Math.Round(FacingSign * 64);

			// Move the shield: Detach it from the fighter, edit its transform and re-attach it to the fighter again
			Fighter.DetachBlock(Shield);
			// The shield is detached while moved so the attachment takes the new offset rather
			// than the old one.
			SetShieldTransform();
			Fighter.AttachBlock(Shield);
		}
	}
}
