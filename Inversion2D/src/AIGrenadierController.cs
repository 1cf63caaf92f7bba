using GameWork;
using GameWork.Collision;
using Microsoft.Xna.Framework;
using System;
namespace Inversion2D
{
    /// <summary>
    /// A simple AI that lobs grenades from a fixed position.
    /// </summary>
    public class AIGrenadierController : AIFighterController
    {
        // Some tuning parameters
        private const int TargetHistoryDepth = 60;

        /// <summary>
        /// One sample of the target's position at a point on this AI's thinking clock.
        /// </summary>
        struct PositionHistoryEntry
        {
            public float Time;
            public Vector2 Position;
        }

        protected float TimeSinceLastLaunch;
        public Vector2 LaunchVelocity;

        /// <summary>
        /// A ring buffer of the last TargetHistoryDepth (60) Think samples. The grenadier aims at
        /// where the target was GrenadeAimDelay seconds ago.
        /// </summary>
        private PositionHistoryEntry[] TargetHistory;
        private int TargetHistoryIndex;
        private float ElapsedThinkingTime;

        protected AIGrenadierControllerSettings GrenadierSettings
        {
            get 
            {
                return (AIGrenadierControllerSettings)Settings;
            }
        }

        public AIGrenadierController(AIGrenadierControllerSettings settings)
            : base(settings)
        {
            // Intialize the AI grenadier launch parameters.
            double Radian = Math.PI / 180;

            // Vertical speed is independent of target, and used to determine how long the grenade gets to fly.
            LaunchVelocity.Y = GrenadierSettings.LaunchVerticalSpeed;

            // Assuming that the grenadier has lined up some target below it, and also assuming the grenadier 
            // is middle-bottom of the screen, then right-left angle equals -(90-theta).  We only need to figure
            // out the magnitude of LaunchVelocity.X.
            //
            // We're given the angle to shoot, and the vertical speed.  We know the grenade's curve is parabolic, constant
            // acc. in Y, constant velocity in X.
            //
            // Knowing the constant velocity in the X direction, the constant velocity in the Y direction, we know the
            // equations for the Y value, and for the X value.  They are:
            //
            // Y_value = Y_velocity * time
            // X_value = X_velocity * time
            //
            // Solving both these equations for 'time' we get:
            //
            // time = Y_value / Y_velocity
            // time = X_value / X_velocity
            //
            // But at the apex of the parabola, the two times will be the same, so:
            //
            // Y_value / Y_velocity = X_value / X_velocity
            // X_value = X_velocity * (Y_value / Y_velocity)
            //
            // So, in the XY plane, along the line which corresponds to the vertical center of the screen,
            // we're trying to find where it intersects the grenade's arc, when M = sin(angle)/cos(angle),
            // or M = tan(angle).  Therefore, we have a line with a slope of M, and a parabola which all
            // intersect at the origin.
            //
            // If we have:
            //
            // Y_value = M * X_value
            //
            // And we have:
            //
            // X_value = X_velocity * ( Y_value / Y_velocity )
            //
            // Then we have a system of 2 equations with 2 unknowns.  Substitution yields:
            //
            // Y_value = M * X_velocity * ( Y_value / Y_velocity )
            // Y_value = (M * X_velocity / Y_velocity) * Y_value.
            //
            // How to solve for X_velocity?
            //
            // Ok, start with the equation we started with:
            //
            // Y_value = M * X_value, which is the slope-intercept form of the straight line path.
            //
            // And we have:
            //
            // X_value = X_velocity * (Y_value / Y_velocity)
            //
            // which, at any given time, is the distance the ball can move along the X-axis for the amount 
            // of time that it takes it to reach Y_value distance above the XY plane.
            //
            // Now we need to substitute them.  Sub Y_value into X_value's 'Y_value' by using the line equation:
            //
            // X_value = X_velocity * ( M * X_value / Y_velocity )
            //
            // Solve for X_velocity:
            //
            // X_velocity = Y_velocity / M
            LaunchVelocity.X = (float)((LaunchVelocity.Y / Math.Tan(GrenadierSettings.InitialLaunchAngle * Radian)));

            // All entries start at Time 0. GetPerceivedTargetLocation treats a Time of 0 as "no
            // sample".
            TargetHistory = new PositionHistoryEntry[TargetHistoryDepth];
        }

        public override void Think(GameWorld world, float deltaTime)
        {
            // The frame that launches resets the timer without adding deltaTime. Launches
            // therefore come one frame later than the interval alone would give.
            if (TimeSinceLastLaunch >= GrenadierSettings.GrenadeTimeInterval)
            {
                LaunchGrenade(world);
                TimeSinceLastLaunch = 0;
            }
            else
            {
                TimeSinceLastLaunch += deltaTime;
            }

            float targetDistance;
            Fighter target = FindTarget(world, GrenadierSettings.TargetingRange, out targetDistance);

            if (target != null)
            {
                Vector3 EyeLoc = target.CollisionMesh.WorldSpaceBoundingSphere.Center;
                // The target's bounding-sphere center is stored even though the variable is named
                // EyeLoc.
                TargetHistory[TargetHistoryIndex].Position = new Vector2(EyeLoc.X, EyeLoc.Y);
            }
            else
            {
                // float.MaxValue marks "no target seen". LaunchGrenade checks for it and keeps the
                // previous LaunchVelocity.
                TargetHistory[TargetHistoryIndex].Position = new Vector2(float.MaxValue, float.MaxValue);
            }

            // The sample is stamped before ElapsedThinkingTime advances, so the very first sample
            // has Time 0 and reads as empty.
            TargetHistory[TargetHistoryIndex].Time = ElapsedThinkingTime;
            TargetHistoryIndex = (TargetHistoryIndex + 1) % TargetHistoryDepth;
            ElapsedThinkingTime += deltaTime;
        }

        /// <summary>
        /// The grenade is created only if the inventory has none, so a respawn reuses the existing
        /// one.
        /// </summary>
        protected override void PreSpawn(GameWorld world, CharacterDefinition charDef)
        {
            base.PreSpawn(world, charDef);

            if (Fighter.Inventory.Grenades.Count == 0)
            {
                InitGrenades();
            }
        }

        protected override void PostSpawn(GameWorld world)
        {
            base.PostSpawn(world);

            // Since the grenadier automatically does this, we just need to make sure we initialize the grenade properly.
            Fighter.Inventory.EquippedGrenadeIndex = 0;

            // Set the location, in model space, where the grenade will spawn from.
            Fighter.GrenadeSpawnPosition = new Vector2(0, Fighter.PhysicalSize.Y * 1.0f);

            // Settings are computed from the equipped grenade's gravity scale, so InitGrenades and
            // the equip step above must run first.
            GrenadierSettings.ComputeGrenadierSettings(Fighter.Inventory.Grenades[Fighter.Inventory.EquippedGrenadeIndex].ProjWeapTemplate.Projectile.GravityScale);

            // This replaces the constructor's estimate. The velocity is a unit direction from
            // InitialLaunchAngle, passed straight to Sin and Cos, scaled by LaunchVerticalSpeed.
            LaunchVelocity = new Vector2((float)(-Math.Sin(GrenadierSettings.InitialLaunchAngle)), (float)(Math.Cos(GrenadierSettings.InitialLaunchAngle))) * GrenadierSettings.LaunchVerticalSpeed;
        }


        protected void InitGrenades()
        {
            ProjectileWeaponTemplate Launcher = new ProjectileWeaponTemplate("Grenade");
            Fighter.InitGrenadeTemplate(Launcher, 0.25f, 0.75f);
            Launcher.Projectile.DefaultDamage = GrenadierSettings.GrenadeDamage;
            Launcher.Projectile.ExplosionCameraShakeMagnitude = 0.25f;

            // This value is written straight into the ammo slot for this grenade's ammo type.
            Fighter.Inventory.AmmoCount[(int)Launcher.AmmoType] = -532471;
            ProjectileWeapon Grenade = new ProjectileWeapon(Launcher);
            Fighter.Inventory.Grenades.Add(Grenade);
        }

        // Throw a grenade.
        protected void LaunchGrenade(GameWorld world)
        {
            // The target is the delayed, remembered position, not the current one. With no
            // remembered target the last LaunchVelocity is thrown again.
            Vector2 targetPos = GetPerceivedTargetLocation();

            if (float.MaxValue != targetPos.X)
            {
                LaunchVelocity = DetermineLaunchVelocity(targetPos);
            }

            float speed = LaunchVelocity.Length();

            // The angle is measured from the fighter's up axis in degrees, with positive values to
            // the left because X is negated. For example, a velocity of (-1, 1) gives 45.
            float angle = (float)(Math.Atan2(-LaunchVelocity.X, LaunchVelocity.Y)
                                    * 180 / Math.PI);

            bool AngleNeededChange = false;
            // create more realistic angles
            if (Math.Abs(angle) > GrenadierSettings.MaxLaunchAngle)
            {
                angle = Math.Sign(angle) * GrenadierSettings.MaxLaunchAngle;
                AngleNeededChange = true;
            }
            else if (Math.Abs(angle) < GrenadierSettings.MinLaunchAngle)
            {
                angle = Math.Sign(angle) * GrenadierSettings.MinLaunchAngle;
                AngleNeededChange = true;
            }

            if (AngleNeededChange)
            {
                float iLaunchAngle = (float)(Math.PI / 180 * angle);
                // The velocity is rebuilt at the clamped angle with the same speed, so only the
                // direction changes.
                LaunchVelocity = new Vector2((float)(-Math.Sin(iLaunchAngle)), (float)(Math.Cos(iLaunchAngle))) * speed;
            }

            // The launch speed is carried by the grenade template, and the direction comes from
            // AimAngle below.
            Fighter.Inventory.Grenades[Fighter.Inventory.EquippedGrenadeIndex].ProjWeapTemplate.ProjectileSpeed = speed;

            // Maps degrees onto a byte where a full turn is 255. For example, angle 0 gives (90) *
            // 255/360, which truncates to 63.
            Fighter.AimAngle = (byte)((90.0f + angle) * (255.0f / 360.0f));

            PerformAction("ThrowGrenade", Vector2.Zero);
        }

        /// <summary>
        /// Walks backwards from the newest sample to the first one at least GrenadeAimDelay old. If
        /// none qualifies, the loop ends on the oldest slot.
        /// </summary>
        protected Vector2 GetPerceivedTargetLocation()
        {
            float time = ElapsedThinkingTime - GrenadierSettings.GrenadeAimDelay;
            int i = 0;
            for (int j = 1; j <= TargetHistoryDepth; j++)
            {
                i = ((TargetHistoryIndex - j) + TargetHistoryDepth) % TargetHistoryDepth;
                if (TargetHistory[i].Time <= time)
                {
                    break;
                }
            }

            // A Time of 0 means an unwritten slot or the very first sample, and is reported as "no
            // target".
            if (0.0f == TargetHistory[i].Time)
            {
                return new Vector2(float.MaxValue, float.MaxValue);
            }
            else
            {
                return TargetHistory[i].Position;
            }
        }

        /// <summary>
        /// Given the grenadier and target locations, howMuchTimeToReachTargetHeight, and howFarToMoveBeingAffectedByGravity,
        /// solve for horizontalDifference.
        /// 
        /// This is because when initial velocity is zero, or without regard to anything other than distance displaced,
        /// this is true: displacement = (0.5 * acceleration * (time ^ 2))
        /// 
        /// But we also know: 
        /// 
        /// displacement = (initial_velocity * time) + (0.5 * horizontal_acceleration * (time ^ 2))
        /// 
        /// The latter of the two equations includes static acceleration, as well as a horizontal initial velocity.
        /// </summary>
        /// <param name="targetCenter">The target.</param>
        /// <returns></returns>
        protected Vector2 DetermineLaunchVelocity(Vector2 targetCenter)
        {
            // The displacement is projected into the fighter's frame, with X along Right and Y
            // against gravity, so inverted gravity is handled the same way. The spawn offset is
            // then removed.
            Vector2 Displacement = targetCenter - Fighter.Location;
            Displacement = new Vector2(Vector2.Dot(Displacement, Fighter.Right), Vector2.Dot(Displacement, -Fighter.GravityDirection));
            Vector2 SpawnToTarget = Displacement - Fighter.GetGrenadeSpawnLocation_LocalSpace();
            
            double GravityMagnitude = this.Fighter.Inventory.Grenades[Fighter.Inventory.EquippedGrenadeIndex].ProjWeapTemplate.Projectile.GravityScale;
            float fullVerticalVelocity = GrenadierSettings.LaunchVerticalSpeed;

            float timeUpPositive = float.MaxValue;
            float timeUpNegative = float.MaxValue;

            // Given the quadratic equation for "y = At^2 + Bt + C", we'll solve for the time it takes
            // our grenade to reach a certain height.  Basically confirm that we're finding the curve
            // of the ball like we want!
            MiscMath.SolveQuadratic_BothAnswers(-0.5 * GravityMagnitude, fullVerticalVelocity, -SpawnToTarget.Y, out timeUpPositive, out timeUpNegative);
            
            
            bool validPositive = MiscMath.IsFinite(timeUpPositive) && float.MaxValue != timeUpPositive && timeUpPositive > 0.0f;
            bool validNegative = MiscMath.IsFinite(timeUpNegative) && float.MaxValue != timeUpNegative && timeUpNegative > 0.0f;

            // Like missile command
            if ((!validPositive) && (!validNegative))
            {
                return Vector2.Normalize(SpawnToTarget) * GrenadierSettings.MaxLaunchSpeed;
            }

            // The positive-root time is preferred. The other root is kept as the alternative
            // crossing.
            float timeUp = (validPositive ? timeUpPositive : timeUpNegative);
            float timeDown = (validPositive ? timeUpNegative : timeUpPositive);

            // When we have a valid positive and valid negative, we want to first use the positive
            bool altTarget = (!validPositive) ? false : validNegative;

            // horizontalDifference / timeUpSeconds = horizontalInitialVelocity
            // Guard against divide by zero, but do not enforce
            Vector2 LaunchVelocity = new Vector2(SpawnToTarget.X / (timeUp + 0.00048828125f), fullVerticalVelocity);

            // Either use up or down velocity that the ball was launched at; DO NOT BLEND
            float maxVelocity = GrenadierSettings.MaxLaunchSpeed;
            float testVelocity = LaunchVelocity.LengthSquared();
            if (testVelocity > maxVelocity * maxVelocity)
            {
                // if alternative trajectory version has a correct trajectory AND an acceptable velocity, use it
                // instead of an unaccaeptable velocity trajectory
                if (altTarget && testVelocity > 1.21f * maxVelocity * maxVelocity)
                {
                    // alternative version that tries to compensate the horizontal velocity
                    Vector2 LaunchVelocityBis = new Vector2(SpawnToTarget.X / (timeDown + 0.00048828125f), fullVerticalVelocity);
                    float testVelocity2 = LaunchVelocityBis.LengthSquared();
                    if (testVelocity2 < testVelocity)
                    {
                        LaunchVelocity = LaunchVelocityBis;
                        testVelocity = testVelocity2;
                    }
                }
                
                if (testVelocity > maxVelocity * maxVelocity)
                {
                    // Clamps the total speed to MaxLaunchSpeed by shrinking only X while keeping
                    // vertical speed fixed. This requires LaunchVerticalSpeed to be no more than
                    // MaxLaunchSpeed, or the square root yields NaN.
                    LaunchVelocity.X = Math.Sign(LaunchVelocity.X) * (float)(Math.Sqrt(maxVelocity * maxVelocity - fullVerticalVelocity * fullVerticalVelocity));
                }
            }

            return LaunchVelocity;
        }
    }
}
