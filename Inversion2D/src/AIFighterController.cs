/*
 * Drives an AI-controlled fighter through a queue of timed actions and handles its spawning, death
 * and target search. Each Update runs the base controller, then, while the fighter lives, lets the
 * subclass's Think queue actions and PerformAIActions work through them in the order they were
 * added. Each action may wait before it runs and after it finishes. Move actions only set
 * DesiredLateralMovement, which Update hands to the fighter after the queue has run, so the last
 * move processed sticks until another replaces it. Spawning goes PreSpawn, which creates the
 * fighter on first use, then a spawn point choice, then PostSpawn. FindTarget traces sight lines
 * from GetEyeLocation to enemies and returns the nearest visible one in range.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Collision;
using GameWork.Geometry;
using Inversion2D.Physics;

namespace Inversion2D
{
    /// <summary>
    /// An AI controller for a FighterCharacter.  AIFighterController adds basic actions for AI controllers
    /// to use (moving, playing animations), along with spawning and target finding.
    /// </summary>
    public abstract class AIFighterController : FighterController
    {
        /// <summary>
        /// The current actions that this AI is taking.
        /// </summary>
        protected DynamicArray<AIFighterAction> Actions;

        /// <summary>
        /// We update DesiredLateralMovement as a convenience, and assign it to the player's
        /// Fighter at the end of Update()
        /// </summary>
        protected float DesiredLateralMovement;

        /// <summary>
        /// Tracking how net ID's are recorded when playing back an analytics demo
        /// </summary>
        private static DynamicArray<short> PlaybackFighterNetIDs = new DynamicArray<short>(100);

        /// <summary>
        /// Called once per Update while the fighter is alive, before the action queue is processed,
        /// so actions added here can be reached in the same frame.
        /// </summary>
        public abstract void Think(GameWorld world, float deltaTime);

        public
        AIFighterController(AIFighterControllerSettings settings)
            : base(settings)
        {
            // Starts empty; entries arrive only through AddAction and the helpers that call it.
            Actions = new DynamicArray<AIFighterAction>();
        }


        public override void Update(GameWorld world, float deltaTime)
        {
            // Runs before the alive check, so the base controller still updates while the fighter
            // is dead.
            base.Update(world, deltaTime);

            // For a dead fighter no thinking or actions happen, and the fighter's
            // DesiredLateralMovement keeps whatever value it last received.
            if (!Fighter.IsAlive())
            {
                return;
            }

            // Think must come first so the actions it queues are seen by PerformAIActions this
            // frame.
            Think(world, deltaTime);
            PerformAIActions(world, deltaTime);

            // Assign DesiredLateralMovement to the fighter - let the fighter handle the details of 
            // how to accelerate to that speed based on whether it's running, jumping, etc.
            Fighter.DesiredLateralMovement = DesiredLateralMovement;
        }

        /// <summary>
        /// Tells PerformAIActions what to do after an action is processed. Continue keeps the
        /// action and moves on to the next one. Stop keeps it and ends this frame's processing.
        /// RemoveAndContinue and RemoveAndStop drop the action, or mark it completed if it has a
        /// PostDelay, then move on or end.
        /// </summary>
        public enum ActionResponse : int
        {
            Continue,
            Stop,
            RemoveAndContinue,
            RemoveAndStop
        }

        /// <summary>
        /// Walks the queue from the front, so earlier actions can hold back later ones. Example
        /// with deltaTime 0.1: a gated move with PreDelay 0.2 blocks the queue for two frames (0.2
        /// to 0.1, then 0.1 to 0.0). It runs on the third frame, where it is removed and the next
        /// action is processed in that same frame.
        /// </summary>
        public virtual void PerformAIActions(GameWorld world, float deltaTime)
        {
            for (int i = 0; i < Actions.Count; i++)
            {
                // A completed action is only waiting out its PostDelay, and it blocks every action
                // behind it until that time is used up.
                if (Actions.Data[i].bCompleted)
                {
                    // Removed on the frame whose deltaTime covers what remains. For example,
                    // PostDelay 0.15 with deltaTime 0.1 drops to 0.05, then is removed on the next
                    // frame, and the loop goes on to the following action.
                    if (Actions.Data[i].PostDelay <= deltaTime)
                    {
                        Actions.Remove(i);
                        // Step back so the action that shifted into slot i is not skipped.
                        i--;
                    }
                    else
                    {
                        Actions.Data[i].PostDelay -= deltaTime;
                        break;
                    }
                }
                else
                {
                    ActionResponse Response;
                    // The frame that brings PreDelay to zero or below still only waits; the action
                    // itself runs on a later frame.
                    if (Actions.Data[i].PreDelay > 0.0f)
                    {
                        Actions.Data[i].PreDelay -= deltaTime;
                        // While waiting, a gated action holds the whole queue, and an ungated one
                        // lets later actions start.
                        Response = Actions.Data[i].bGate ? ActionResponse.Stop : ActionResponse.Continue;
                    }
                    else
                    {
                        Response = ProcessAIAction(ref Actions.Data[i], world, deltaTime);
                    }

                    if (ActionResponse.RemoveAndContinue == Response || ActionResponse.RemoveAndStop == Response)
                    {
                        // An action with a PostDelay is kept, marked completed and ends this
                        // frame's processing, even when the response was RemoveAndContinue.
                        if (Actions.Data[i].PostDelay != 0.0f)
                        {
                            Actions.Data[i].bCompleted = true;
                            break;
                        }
                        else
                        {
                            Actions.Remove(i);
                            i--;
                        }
                    }

                    // Also reached after an immediate removal; RemoveAndStop returns here with the
                    // action already gone.
                    if (ActionResponse.Stop == Response)
                    {
                        break;
                    }
                    else if (ActionResponse.RemoveAndStop == Response)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches on Category, and an override can handle further categories. Any category not
        /// handled here is removed at once.
        /// </summary>
        protected virtual ActionResponse ProcessAIAction(ref AIFighterAction action, GameWorld world, float deltaTime)
        {
            if (AIFighterActionCategory.Move == action.Category)
            {
                return HandleMoveAction(ref action);
            }
            else if (AIFighterActionCategory.PlayAnim == action.Category)
            {
                return HandleAnimAction(ref action);
            }
            return ActionResponse.RemoveAndContinue;
        }

        protected ActionResponse HandleMoveAction(ref AIFighterAction action)
        {
            // Only X is used. The value remains in DesiredLateralMovement after the action is
            // removed and is applied to the fighter every frame until another move changes it.
            DesiredLateralMovement = action.Vector0.X;
            return ActionResponse.RemoveAndContinue;
        }

        protected ActionResponse HandleAnimAction(ref AIFighterAction action)
        {
            // Unpacks the generic fields filled by AddAnimAction: Integer0 is the animation index,
            // Integer1 non-zero means looping, Float0 is the time, and Vector0 passes through
            // unchanged.
            int AnimIndex = action.Integer0;
            bool bLooping = (action.Integer1 != 0);
            float Time = action.Float0;

            PlayAnimation(AnimIndex, bLooping, Time, action.Vector0);

            return ActionResponse.RemoveAndContinue;
        }



        /// <summary>
        /// Determines whether there are any active actions of a given type.
        /// </summary>
        /// <param name="category"></param>
        /// <returns></returns>
        protected bool HaveActionOfCategory(AIFighterActionCategory category)
        {
            // Completed actions still waiting out a PostDelay count as present.
            for (int i = 0; i < Actions.Count; i++)
            {
                if (category == Actions[i].Category)
                {
                    return true;
                }
            }
            return false;
        }

        protected void AddAction(ref AIFighterAction action)
        {
            // Appends at the back, so actions are processed in the order they were added.
            Actions.Add(action);
        }

        protected void AddMoveAction(float movement)
        {
            // Uses the settings' ReactionTime as the wait before moving, with no wait after.
            AddMoveAction(movement, ((AIFighterControllerSettings)Settings).ReactionTime, 0.0f);
        }

        protected void AddMoveAction(float movement, float preDelay, float postDelay)
        {
            AIFighterAction action = new AIFighterAction();
            action.Category = AIFighterActionCategory.Move;
            action.Vector0.X = movement;
            action.PreDelay = preDelay;
            action.PostDelay = postDelay;
            // Move actions are always gated, so nothing queued behind them runs until their
            // PreDelay has passed.
            action.bGate = true;
            AddAction(ref action);
        }


        protected void AddAnimAction(int animIndex, bool bLooping, float duration, float preDelay, float postDelay, Vector3 vectorParameter)
        {
            AIFighterAction action = new AIFighterAction();
            action.Category = AIFighterActionCategory.PlayAnim;
            action.Integer0 = animIndex;
            action.Integer1 = bLooping ? 1 : 0;
            action.Float0 = duration;
            action.Vector0 = vectorParameter;
            action.PreDelay = preDelay;
            action.PostDelay = postDelay;
            // Gated only when some delay is set. For example, 0 and 0 give an ungated action,
            // while 0 and 0.5 give a gated one.
            action.bGate = (0.0f != Math.Abs(preDelay) + Math.Abs(postDelay));
            AddAction(ref action);
        }

        protected virtual void PreSpawn(GameWorld world, CharacterDefinition charDef)
        {
            // World is set on every spawn. An existing fighter is reused for respawns, and only a
            // missing one is created.
            this.World = world;
            if (Fighter == null)
            {
                CreateFighter(world, charDef);
            }
        }

        private void CreateFighter(GameWorld world, CharacterDefinition charDef)
        {
            // No fighter loaded, let's create fighter and spawn it.
            SetFighter(new Fighter(-1, world.TheArena.GetScene(), charDef, this));

            // Logs the character definition's asset path against the new fighter's NetID.
            StringBuilder sb = StringHelpers.BorrowStringBuilder("CharacterDef:");
            sb.Append(charDef.AssetPath);
            AnalyticsSystem.RecordMetrics(StringHelpers.BorrowStringBuilder("AI:CreateFighter"), -1, Fighter.NetID, sb);
        }

        protected virtual void PostSpawn(GameWorld world)
        {
        }

        /// <summary>
        /// PreSpawn must run first because it may create the Fighter that the spawn point search
        /// and Fighter.Spawn rely on.
        /// </summary>
        public void Spawn(GameWorld world, CharacterDefinition charDef)
        {
            PreSpawn(world, charDef);

            // Picks a random spawn point through the game type.
            SpawnPoint sp = world.TheGameType.GetRandomSpawnPoint(world, Fighter, true);
            Fighter.Spawn(sp, world);

            PostSpawn(world);
        }

        public void Spawn(GameWorld world, SpawnPoint sp, CharacterDefinition charDef)
        {
            PreSpawn(world, charDef);

            Fighter.Spawn(sp, world);

            PostSpawn(world);
        }

        /// <summary>
        /// Uses the arena's spawn point nearest to searchOrigin.
        /// </summary>
        public void Spawn(GameWorld world, Vector2 searchOrigin, CharacterDefinition charDef)
        {
            PreSpawn(world, charDef);

            SpawnPoint sp = world.TheArena.GetNearestSpawnPoint(searchOrigin, world, Fighter, true);
            Fighter.Spawn(sp, world);

            PostSpawn(world);
        }

        /// <summary>
        /// True when no fighter exists yet or the existing one is dead.
        /// </summary>
        public bool CanSpawn()
        {
            return (Fighter == null || !Fighter.IsAlive());
        }

        /// <summary>
        /// Only a living fighter is killed, through TryDie. The damage name marks this as the
        /// source.
        /// </summary>
        public void Kill(GameWorld world)
        {
            if ((Fighter != null) && Fighter.IsAlive())
            {
                DamageEvent dmgEvent = new DamageEvent();
                dmgEvent.AttackID = world.GetNextAttackID();
                dmgEvent.DamageDesc.Name = "AIFighterController.Kill";
                dmgEvent.DamageScale = 1.0f;
                Fighter.TryDie(world, ref dmgEvent, 0);
            }
        }

        /// <summary>
        /// This is used by the AISpawner when the AI's Live lifetime has expired.
        /// </summary>
        /// <param name="world"></param>
        public void DestroyFighter(GameWorld world)
        {
            // Unlike Kill, this forces death with ForceDie whether or not the fighter is alive,
            // then destroys it.
            if (Fighter != null)
            {
                DamageEvent dmgEvent = new DamageEvent();
                dmgEvent.AttackID = world.GetNextAttackID();
                dmgEvent.DamageDesc.Name = "AIFighterController.DestroyFighter";
                dmgEvent.DamageScale = 1.0f;
                Fighter.ForceDie(world, ref dmgEvent, 0);
                Fighter.Destroy(world);
            }
        }

        ~AIFighterController()
        {
        }


        /// <summary>
        /// The eye sits at the fighter's maximal skeleton height scaled by EyeOffset, placed in
        /// model space and then moved to world space. For example, height 2.0 and EyeOffset 0.8 put
        /// the eye 1.6 units up the model's Y axis.
        /// </summary>
        public Vector3 GetEyeLocation()
        {
            float EyeOffset = ((AIFighterControllerSettings)Settings).EyeOffset;

            Vector3 EyeInModelSpace = new Vector3(
                0.0f,
                this.Fighter.GetMaximalSkeletonBounds().Y * EyeOffset,
                0.0f);

            Vector3 EyeInWorldSpace = Vector3.Transform(EyeInModelSpace, Fighter.Transform);
            return EyeInWorldSpace;
        }

        /// <summary>
        /// Any fighter whose controller is not level AI counts as an enemy.
        /// </summary>
        public override bool IsEnemy(Fighter other)
        {
            return !other.Controller.bLevelAI;
        }

        /// <summary>
        /// Returns the nearest enemy that an unblocked sight line from the eye reaches within
        /// maxDistance, or null. targetDistance is set only when a target is found and is
        /// float.MaxValue otherwise.
        /// </summary>
        protected Fighter FindTarget(GameWorld world, float maxDistance, out float targetDistance)
        {
            Vector3 EyeLoc = GetEyeLocation();

            LineSegment line = new LineSegment();
            line.Start = EyeLoc;

            targetDistance = float.MaxValue;
            float bestDistance = maxDistance;
            Fighter FoundTarget = null;

            // Each enemy gets its own trace, aimed at the centre of its bounding sphere.
            var Fighters = world.CollisionWorld.Fighters;
            for (int i = 0; i < Fighters.Count; i++)
            {
                Fighter potentialTarget = Fighters[i];
                if (IsEnemy(potentialTarget))
                {
                    line.End = potentialTarget.CollisionMesh.WorldSpaceBoundingSphere.Center;

                    // Traces against the arena and fighters on all layers, passing this fighter
                    // and its collision group to the query.
                    CollisionResult CollisionResult = world.CollisionWorld.TraceLine(line,
                                         CollisionQueryFlags.Arena |
                                             CollisionQueryFlags.Fighters |
                                             CollisionQueryFlags.AllLayers,
                                         Fighter.CollisionMesh.CollisionGroup,
                                         Fighter);

                    // With no arena hit the limit stays at float.MaxValue, so every fighter hit
                    // counts.
                    float enemyFraction = float.MaxValue;
                    if (CollisionResult.ArenaResult.Block != null)
                    {
                        enemyFraction = CollisionResult.ArenaResult.MeshResult.ConvexResult.BaseResult.IntersectTime.Min;
                    }

                    if (CollisionResult.PhysObjectResult != null)
                    {
                        // A trace aimed at one enemy may hit other fighters on the way. Each enemy
                        // hit is scored, so the nearest one along the line can win.
                        for (int iCollResult = 0; iCollResult < CollisionResult.PhysObjectResult.Length; iCollResult++)
                        {
                            PhysObjectCollisionResult PhysResult = CollisionResult.PhysObjectResult[iCollResult];
                            if (!PhysResult.IsValid)
                            {
                                // Entries are read only up to the first invalid one.
                                break;
                            }

                            Fighter FighterPtr = (Fighter)PhysResult.Obj;

                            if (!IsEnemy(FighterPtr))
                            {
                                continue;
                            }

                            float Fraction = PhysResult.MeshResult.ConvexResult.BaseResult.IntersectTime.Min;
                            // Fighters beyond the arena hit are hidden behind it.
                            if (Fraction > enemyFraction)
                            {
                                continue;
                            }

                            float length = line.Length;

                            // The hit fraction is scaled by the segment length. For example,
                            // length 10 and fraction 0.4 give distance 4, which is accepted when
                            // maxDistance is 5.
                            float distance = length * Fraction;

                            // With <=, a later hit at an equal distance replaces the earlier one.
                            if (distance <= bestDistance)
                            {
                                bestDistance = distance;
                                FoundTarget = FighterPtr;
                            }
                        }
                    }
                    // Called after every trace, whatever it hit.
                    CollisionResult.Cleanup();
                }
            }

            if (FoundTarget != null)
            {
                targetDistance = bestDistance;
            }

            return FoundTarget;
        }

        /// <summary>
        /// Appends to a static list shared by all controllers.
        /// </summary>
        public static void NotePlaybackFighterNetID(short netID)
        {
            PlaybackFighterNetIDs.Add(netID);
        }
    }

}
