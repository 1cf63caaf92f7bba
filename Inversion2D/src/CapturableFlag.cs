/*
 * A capture-the-flag flag: a scriptable object with a collision quad, a sprite chosen by team, and
 * a touch handler that carries the game rules. It joins the arena's physics objects when activated
 * and leaves them when deactivation begins. The rules live in the static FlagTouch. An enemy
 * touching a loose flag picks it up. A teammate touching the flag at home scores the enemy flags
 * he carries, which are then dropped and deactivated. A teammate touching a dropped flag returns
 * it by deactivating it. Each outcome is reported to the game type, and the fighter's
 * FlagBearerAchievementStep counter advances along the way.
 */
using System;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Graphics;
using GameWork.Collision;
using Inversion2D.Physics;

namespace Inversion2D
{
    public class CapturableFlag : ScriptableObject
    {
        /// <summary>
        /// The team's int value indexes FlagTextureNames and is compared with Fighter.GetTeam() in
        /// FlagTouch.
        /// </summary>
        public readonly EFighterTeam Team;

        /// <summary>
        /// If the flag is home, it can be captured by enemies.
        /// </summary>
        public bool bHome;

        /// <summary>
        /// Indexed by (int)EFighterTeam, so team value 0 gets the first texture and 1 the second;
        /// any other team value throws in the constructor.
        /// </summary>
        public static string[] FlagTextureNames = { "Props/BlueFlag", "Props/RedFlag" };

        public CapturableFlag(EFighterTeam team, GameWorld world, short inOwningClient)
            : base(inOwningClient)
        {
            Team = team;

            // Quad example: hw = 1.5 and topAdj = -0.5, so the quad spans x -1.5 to 1.5 and y -0.5
            // to 2.5, a 3 by 3 square.
            Vector3[] vertices = new Vector3[4];
            float hw = 1.5f;
            float topAdj = 1f - hw;
            vertices[0] = new Vector3(hw, hw * 2f + topAdj, 0);
            vertices[1] = new Vector3(-hw, hw * 2f + topAdj, 0);
            vertices[2] = new Vector3(-hw, topAdj, 0);
            vertices[3] = new Vector3(hw, topAdj, 0);
            CollisionMesh = new CollisionMesh(Transform, vertices, false);
            CollisionMesh.Flags |= CollisionMesh.EFlags.Flag;

            SpriteComponent sprite = new SpriteComponent();
            // The one-unit lift puts the sprite centre at y = 1, the midpoint of the collision
            // quad's -0.5 to 2.5 span.
            sprite.LocalTransform = Matrix.CreateTranslation(0, 1f, 0);
            sprite.Sprite = (GameSprite)world.Scene.SpawnAnimatingSprite();
            // The size of hw * 2 = 3 matches the collision quad, and the texture name comes from
            // the team.
            sprite.Sprite.Init(Vector2.Zero,
                                new Vector2(hw * 2f),
                                new Vector2(1f, 0f),
                                Color.White,
                                RenderCamera.ERenderPass.Regular,
                                254,
                                null,
                                FlagTextureNames[(int)team],
                                0f,
                                false,
                                1,
                                1);
            AddComponent(world, sprite);

            TouchComponent touch = new TouchComponent();
            // TouchDelegate is a static field, so every flag's touch component shares one delegate
            // instance.
            touch.TouchHandler = TouchDelegate;
            AddComponent(world, touch);
        }

        /// <summary>
        /// For serialization only.
        /// </summary>
        private CapturableFlag()
            : base(-1)
        { }

        /// <summary>
        /// Joining the arena's physics objects here is paired with removal in OnBeginDeactivation,
        /// so the arena lists the flag only while it is active.
        /// </summary>
        protected override void OnActivated(GameWorld world)
        {
            base.OnActivated(world);

            world.TheArena.AddPhysObject(this);
        }

        protected override void OnBeginDeactivation(GameWorld world)
        {
            base.OnBeginDeactivation(world);

            world.TheArena.RemovePhysObject(this);
        }
   
        public override void OnAttach()
        {
            base.OnAttach();
        }

        public override void OnDetach()
        {
            base.OnDetach();
        }

        /// <summary>
        /// Flags are expected to move only by being attached; Move logs a failure but still
        /// forwards to the base class, so the motion is applied anyway.
        /// </summary>
        public override void Move(GameWorld world, CollisionQueryFlags flags, Matrix motion, bool bLocalMotion)
        {
            Logger.LogFailure("Should  not call Move() on CapturableFlag");
            base.Move(world, flags, motion, bLocalMotion);
        }

        /// <summary>
        /// Does nothing when no SpriteComponent is found.
        /// </summary>
        public void SetLayer(uint layer)
        {
            SpriteComponent comp = GetComponent<SpriteComponent>();

            if (comp != null)
                comp.Sprite.Layer = layer;
        }

        #region Static Functions
        /// <summary>
        /// With no game type in the world, no score is given.
        /// </summary>
        private static void AwardPoints(GameWorld world, Fighter fighter, int points)
        {
            if (world.TheGameType == null)
                return;

            world.TheGameType.AddTeamScore(fighter, points);
        }

        /// <summary>
        /// Counts every attached CapturableFlag without checking its team; in the shown code,
        /// FlagTouch attaches a flag only to a fighter of the other team.
        /// </summary>
        private static int CountEnemyFlags(Fighter fighter)
        {
            if (fighter.Attachments == null)
                return 0;

            int nResult = 0;

            for (int i = 0; i < fighter.Attachments.Count; ++i)
            {
                if (fighter.Attachments[i].Attached is CapturableFlag)
                    ++nResult;
            }

            return nResult;
        }

        /// <summary>
        /// Detaches every carried flag; with bDeactiveFlags set they are also deactivated, as
        /// happens on a capture.
        /// </summary>
        public static void DropFlags(Fighter fighter, bool bDeactiveFlags)
        {
            if (fighter.Attachments == null)
                return;

            for (int i = 0; i < fighter.Attachments.Count; ++i)
            {
                CapturableFlag flag = fighter.Attachments[i].Attached as CapturableFlag;
                if (flag == null)
                    continue;

                flag.Detach();
                // Stepping i back makes the next pass re-read the same slot, which relies on
                // Detach removing this entry from fighter.Attachments and shifting later entries
                // down.
                --i;

                if (bDeactiveFlags)
                    flag.Deactivate(fighter.World);
            }
        }

        private static TouchComponent.TouchFunc TouchDelegate = FlagTouch;
        private static void FlagTouch(ScriptableObject self, ScriptableObject other, GameWorld world)
        {
            // The cast assumes self is a flag; this handler is installed only by the
            // CapturableFlag constructor.
            CapturableFlag flag = (CapturableFlag)self;

            if (flag.IsPendingDeactivation())
                return;

            // Touch outcomes are not evaluated while a replay is playing back.
            if (world.TheReplaySystem.IsPlayingBack())
                return;

            // A flag that is already carried ignores touches; only a loose flag, at home or
            // dropped, reacts.
            if (null == flag.AttachedTo)
            {
                Fighter fighter = other as Fighter;

                if (fighter != null)
                {
                    // An enemy picks up any loose flag, whether it is at home or dropped in the
                    // field.
                    if (fighter.GetTeam() != (int)flag.Team)
                    {
                        // The achievement chain starts at 1 on pickup. Returning your own dropped
                        // flag moves step 2 to 3, and a capture made at step 3 grants the
                        // achievement.
                        fighter.FlagBearerAchievementStep = 1;

                        // Attach offset example: a fighter of size (2, 4) carries the flag at (1,
                        // 4), half its width to the side and its full height up.
                        fighter.AttachObject(flag,
                            Matrix.CreateTranslation(0.5f * fighter.PhysicalSize.X, fighter.PhysicalSize.Y, 0f),
                            null, -1);
                        flag.bHome = false;

                        if (world.TheGameType != null)
                            ((CaptureTheFlagGameType)world.TheGameType).OnFlagTaken(world, flag.Team, fighter);
                    }
                    else if (flag.bHome)
                    {
                        // A teammate touching the home flag scores only if he is carrying flags;
                        // otherwise nothing happens.
                        int nbFlagsBearers = CountEnemyFlags(fighter);
                        if (nbFlagsBearers > 0)
                        {
                            // One point per carried flag, so bringing two flags home scores 2.
                            AwardPoints(world, fighter, nbFlagsBearers);
                            DropFlags(fighter, true);

                            if (world.TheGameType != null)
                                ((CaptureTheFlagGameType)world.TheGameType).OnFlagCaptured(world, flag.Team, fighter);

                            // Only a fighter that reached step 3 and is driven by a non-AI
                            // PlayerFighterController gets the achievement.
                            if( 3 == fighter.FlagBearerAchievementStep )
                            {
                                PlayerFighterController controller = fighter.Controller as PlayerFighterController;
                                if (controller != null && !controller.IsAI())
                                    AchievementManager.AwardAchievement(controller.Owner.PlayerID, 7);
                            }
                        }
                    }
                    else
                    {
                        // A teammate touching his own dropped flag returns it by deactivating it.
                        flag.Deactivate(world);

                        if (world.TheGameType != null)
                            ((CaptureTheFlagGameType)world.TheGameType).OnFlagReturned(world, flag.Team);

                        if (2 == fighter.FlagBearerAchievementStep)
                        {
                            fighter.FlagBearerAchievementStep = 3;
                        }
                    }
                }
            }
        }
        #endregion
    }
}
