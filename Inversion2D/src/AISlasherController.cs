/*
 * Drives an AI fighter that chases the nearest fighter in aggression range and slashes at it. When
 * the fighter is running and close enough, it queues a tell animation, then a gated attack that
 * dashes sideways at slash speed, then a gated halt after the slash duration. Think runs hit
 * detection on every frame a target is found. While a slash is active, Think only counts down the
 * slash-plus-cooldown timer; otherwise it asks for a chase when no attack is queued.
 * ProcessAIAction turns the queued attack into a move, starts that timer and lifts the run-speed
 * cap until the timer expires.
 */
using System;
using System.Linq;
using GameWork;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    class AISlasherController : AIFighterController
    {
        /// <summary>
        /// The cast relies on Settings holding the AISlasherControllerSettings object given to the
        /// constructor.
        /// </summary>
        protected AISlasherControllerSettings SlasherSettings { get { return (AISlasherControllerSettings)Settings; } }

        /// <summary>
        /// Set in ProcessAIAction and cleared in Think once RemaingSlashTime runs out; while it is
        /// true, Think skips chasing and SlashToward returns at once.
        /// </summary>
        protected bool bSlashing;

        /// <summary>
        /// Holds -1, 0 or 1, taken from Math.Sign in GetLateralDirectionToFighter.
        /// </summary>
        protected float SlashingDirection;
        /// <summary>
        /// Counts down the slash and its cooldown together, in seconds.
        /// </summary>
        protected float RemaingSlashTime;

        /// <summary>
        /// These indices are returned by AddAnimation and passed back to AddAnimAction to pick
        /// which tell plays.
        /// </summary>
        protected int AnimIndex_RunTell;
        protected int AnimIndex_SlashTell;

        public AISlasherController(AISlasherControllerSettings settings)
            : base(settings)
        {
            AnimIndex_RunTell  = AddAnimation( new AnimationFunc( Anim_RunTell ) );
            AnimIndex_SlashTell = AddAnimation( new AnimationFunc( Anim_SlashTell ) ); 

            // This changes the settings object that was passed in, not a copy.
            settings.SlashDamage.Name = "Melee";
        }

        public override void Think(GameWorld world, float deltaTime)
        {
            float distToClosestTarget;
            // Only whether a target exists matters here, so the distance goes unused.
            Fighter target = FindTarget(world, SlasherSettings.AggressionRange, out distToClosestTarget);

            if (target != null)
            {
                // Hit detection runs on every frame with a target in range, whether or not a slash
                // is active.
                DoSlashHitDetection(world, deltaTime);
            }

            if (bSlashing)
            {
                // With SlashDuration 0.3 and SlashCooldownDuration 0.5, the timer starts at 0.8,
                // so chasing resumes about 0.8 s after the attack is processed.
                RemaingSlashTime -= deltaTime;
                if (RemaingSlashTime > 0.0f) { return; }
                RemaingSlashTime = 0.0f;
                bSlashing = false;

                // This restores the run-speed cap that ProcessAIAction lifted for the slash.
                bAllowRunningFasterThanMax = false;
                return;
            }

            // This keeps a queued slash from being replaced by a fresh chase.
            if (!HaveActionOfCategory(AIFighterActionCategory.Attack))
            {
                AttemptToChaseAFighter(world);
            }
        }

        protected override ActionResponse ProcessAIAction(ref AIFighterAction action, GameWorld world, float deltaTime)
        {
            if (AIFighterActionCategory.Attack == action.Category)
            {
                // The timer covers both phases, so Think stays idle through the cooldown as well.
                RemaingSlashTime = SlasherSettings.SlashDuration + SlasherSettings.SlashCooldownDuration;

                // The attack's lateral speed can be above 1 in RunSpeed units (see SlashToward),
                // so the cap has to be lifted.
                bAllowRunningFasterThanMax = true;
                bSlashing = true;

                // The attack runs as an ordinary move, using the Vector0.X that SlashToward
                // stored.
                return HandleMoveAction(ref action);
            }

            return base.ProcessAIAction(ref action, world, deltaTime);
        }

        private void DoSlashHitDetection(GameWorld world, float deltaTime)
        {
            DamageEvent de = new DamageEvent();
            de.Source = Fighter;
            de.AttackID = world.GetNextAttackID();
            de.DamageDesc = SlasherSettings.SlashDamage;
            de.DamageScale = 1.0f;
            // Damage originates at the center of the fighter's bounding sphere.
            de.Origin = Fighter.CollisionMesh.WorldSpaceBoundingSphere.Center;

            Vector3 moveVector = new Vector3( Fighter.Velocity2D, 0.0f );

            // This sweeps the fighter's own mesh along its current 2D velocity for one frame and
            // excludes the fighter itself.
            Physics.MeshCollisionQuery query = new Physics.MeshCollisionQuery(Fighter.CollisionMesh, moveVector, deltaTime, Physics.CollisionQueryFlags.Fighters | Physics.CollisionQueryFlags.PhysObjects | Physics.CollisionQueryFlags.PlayerFighters | Fighter.LayersToCollideAgainst, Fighter);
            Physics.CollisionResult result = world.CollisionWorld.GetCollision(query, true);

            // Damage is applied only when a player fighter is hit within this frame.
            if (result.HasCollisionWithinTimeLimit(Physics.CollisionQueryFlags.PlayerFighters, deltaTime))
            {
                for (int i = 0; i < result.PhysObjectResult.Length; ++i)
                {
                    // Each valid result whose contact interval overlaps [0, deltaTime] takes
                    // damage, sharing this frame's attack ID.
                    if (result.PhysObjectResult[i].IsValid &&
                        result.PhysObjectResult[i].MeshResult.ConvexResult.BaseResult.IntersectTime.Overlaps(new Interval(0.0f, deltaTime)))
                    {
                        Fighter fighter = (Fighter)result.PhysObjectResult[i].Obj;
                        fighter.TryTakeDamage(ref de, world);
                    }
                }
            }

            // The collision result is released after its entries are read.
            result.Cleanup();
        }

        private void AttemptToChaseAFighter(GameWorld world)
        {
            float distToClosestTarget;
            Fighter target = FindTarget(world, SlasherSettings.AggressionRange, out distToClosestTarget);

            if (target == null)
            {
                // With no target, the fighter stops only if it has no queued actions and is still
                // moving.
                if (0 == Actions.Count && 0.0f != DesiredLateralMovement)
                {
                    AddMoveAction(0.0f, 0.0f, 0.0f); // Just stop
                }
                return;
            }

            // A slash needs both the Running ground state and a distance under SlashAttemptRange;
            // otherwise the fighter runs toward the target, but only when its action list is
            // empty.
            if (Fighter.EGroundInteractionState.Running == Fighter.GroundState && distToClosestTarget < SlasherSettings.SlashAttemptRange)
            {
                SlashToward(target);
            }
            else if (0 == Actions.Count)
            {
                RunToward(target);
            }
        }

        private void SlashToward(Fighter other)
        {
            // A new slash never starts during an active one.
            if (bSlashing) { return; }

            SlashingDirection = GetLateralDirectionToFighter(other);

            // The sign product is positive when the fighter already moves toward the target. For
            // example, a direction of 1 and a DesiredLateralMovement of 0.8 give 0.8, so
            // FocusedReactionTime applies.
            float reactionTime = (SlashingDirection * DesiredLateralMovement > 0.0f) ? SlasherSettings.FocusedReactionTime : SlasherSettings.ReactionTime;
            if (false == HaveActionOfCategory(AIFighterActionCategory.Attack))
            {
                // The tell lasts reactionTime and lifts the root motion along +Y. It is skipped
                // when an attack is already queued.
                AddAnimAction(AnimIndex_SlashTell, false, reactionTime, 0.0f, reactionTime, new Vector3(0.0f, 1.0f, 0.0f));
            }

            AIFighterAction slashAction = new AIFighterAction();
            slashAction.Category = AIFighterActionCategory.Attack;
            slashAction.bGate = true;
            // The speed is stored as a fraction of RunSpeed. For example, a SlashSpeed of 12 and a
            // RunSpeed of 6 give 2.0, twice the normal maximum.
            slashAction.Vector0.X = (SlashingDirection * SlasherSettings.SlashSpeed) / Settings.RunSpeed;
            this.AddAction(ref slashAction);

            AIFighterAction haltAction = new AIFighterAction();
            haltAction.Category = AIFighterActionCategory.Move;
            haltAction.bGate = true;
            // The halt waits SlashDuration after the slash gate, which ends the dash.
            haltAction.PreDelay = SlasherSettings.SlashDuration;
            haltAction.Vector0.X = 0.0f; // Halt
            this.AddAction(ref haltAction);
        }

        private void RunToward(Fighter other)
        {
            float lateralDir = GetLateralDirectionToFighter(other);

            // A move is queued only when the direction toward the target changes.
            if (lateralDir != DesiredLateralMovement)
            {
                // The run tell plays only when starting from near standstill (|movement| under
                // 1/64) and no animation is queued.
                if (Math.Abs(DesiredLateralMovement) < 0.015625f && false == HaveActionOfCategory(AIFighterActionCategory.PlayAnim))
                {
                    AddAnimAction(AnimIndex_RunTell, false, SlasherSettings.ReactionTime, 0.0f, SlasherSettings.ReactionTime, new Vector3(0.0f, 1.0f, 0.0f));
                }

                AddMoveAction(lateralDir, 0.0f, 0.0f);
            }
        }

        private float GetLateralDirectionToFighter(Fighter other)
        {
            Vector2 toDestination = other.Location - Fighter.Location;
            float facingDotDestination = Vector2.Dot(toDestination, Fighter.Right);

            // Gives 1 if the target lies toward Fighter.Right, -1 if it lies the other way, and 0
            // if it is exactly level.
            return Math.Sign(facingDotDestination);
        }

        protected bool Anim_RunTell(ref FighterAnimation anim, float deltaTime)
        {
            // This is a triangle curve over progress: 0 gives 0, 0.25 gives 0.5, 0.5 gives 1, and
            // 1 gives 0 again.
            float runTellOffset = 1.0f - 2.0f * Math.Abs(0.5f - anim.Progress);
            Vector3 dir = runTellOffset * anim.Vector0;

            Fighter.Skeleton.RootMotion.Translation = dir;
            return true;
        }

        protected bool Anim_SlashTell(ref FighterAnimation anim, float deltaTime)
        {
            // This uses the same triangle curve as Anim_RunTell, applied to this animation's own
            // Vector0.
            float runTellOffset = 1.0f - 2.0f * Math.Abs(0.5f - anim.Progress);
            Vector3 dir = runTellOffset * anim.Vector0;
            
            Fighter.Skeleton.RootMotion.Translation = dir;
            return true;
        }
    }
}
