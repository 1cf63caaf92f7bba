/*
 * King-of-the-hill scoring: at most one fighter is King, and while one reigns its team gains a
 * point every 1/PointsPerSecond seconds, each shown by a floating "1" from a fixed text pool.
 * OnKill crowns a living enemy killer when there is no king or the king dies, and SetKing moves a
 * pooled glow onto the new king and reports the change to AI and replay. UpdateGameLogic scores
 * and moves floaters on sim time, UpdateHUD animates glows on real time, and IsMet needs the
 * king's team strictly ahead.
 */
using System;
using GameWork;
using GameWork.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Inversion2D
{
    public class KingTimeCondition : TeamScoreCondition
    {
        /// <summary>
        /// At most six score floaters exist; when all are showing, AddScoreFloater reuses the
        /// oldest.
        /// </summary>
        private const int ScoreFloaterPoolSize = 6;
        /// <summary>
        /// ScoreFloater is a struct, so its fields are written through Data[i], the stored element,
        /// rather than through an indexed copy.
        /// </summary>
        private struct ScoreFloater
        {
            public ScreenTextControlProxy Text;
            public double StartTime;
            public double Duration;
            public double LastUpdateTime;
            public Vector3 Location;
            public Vector3 TravelDirection;
        };
        private DynamicArray<ScoreFloater> ScoreFloaterPool = new DynamicArray<ScoreFloater>(ScoreFloaterPoolSize);
        /// <summary>
        /// Starts empty; Init grows it to four entries and creates a glow for each, and
        /// GetUnusedGlow may add more.
        /// </summary>
        private DynamicArray<OcclusionGlow> KingGlows = new DynamicArray<OcclusionGlow>(4);


        public Fighter King { get; private set; }
        public double LastCrowningTime { get; private set; }// Last time of new king handover or king death
        /// <summary>
        /// Set to now on crowning and while the king has exited, and to 0 when the crown is
        /// cleared; points count whole intervals since this time.
        /// </summary>
        private double LastPointTime; // Last time of score award
        private double PointsPerSecond;
        private double LastGlowUpdateTime;


        public KingTimeCondition(int scoreLimit, float pointsPerSecond, ELogicOperator combiner)
            : base(scoreLimit, combiner,false)
        {
            Init(pointsPerSecond);
        }

        /// <summary>
        /// Clears the crown and timers, sets four zeroed team scores and turns bCountKills off.
        /// King is cleared directly rather than through SetKing, so glows are left as they are;
        /// existing glows are kept and only missing ones are created.
        /// </summary>
        private void Init(double pointsPerSecond)
        {
            PointsPerSecond = pointsPerSecond;

            King = null;
            bCountKills = false;
            LastCrowningTime = 0.0;
            LastPointTime = 0.0;
            TeamScores.Count = 4;
            KingGlows.Count = Math.Max(KingGlows.Count, 4);
            for (int i = 0; i < TeamScores.Count; i++)
            {
                TeamScores[i] = 0;
                if (null == KingGlows[i])
                {
                    OcclusionGlow newGlow = CreateNewGlow();
                    KingGlows[i] = newGlow;
                }
            }
        }

        static OcclusionGlow CreateNewGlow()
        {
            OcclusionGlow newGlow = new OcclusionGlow(255/*layer*/, 0.0f/*distance*/, Vector2.One, Color.White, true, false);
            newGlow.OcclusionTranslationSpeed = 1.0f;
            newGlow.OcclusionRotationSpeed = 5.0f;
            return newGlow;
        }

        /// <summary>
        /// Destroys every floater's text and empties the pool, so a later InitScoreFloaters
        /// rebuilds all six; glows are not released here.
        /// </summary>
        public override void Destroy()
        {
            for (int i = 0; i < ScoreFloaterPool.Count; i++)
            {
                ScoreFloaterPool[i].Text.Destroy();
                ScoreFloaterPool[i] = new ScoreFloater();
            }
            ScoreFloaterPool.Count = 0;

            base.Destroy();
        }

        public override void BeginRound(GameWorld world)
        {
            base.BeginRound(world);
            // Because Init drops the king without touching glows, KillGlows below detaches and
            // deactivates any glow left on the previous king, and the replay records that nobody
            // is king.
            Init(PointsPerSecond);
            InitScoreFloaters(world);
            KillGlows(world);
            world.TheReplaySystem.WriteNewKingEvent(null); // Clear the KOTH king in the replay
        }


        public override void EndRound(GameType.WinnerDescription winnerDescription, DynamicArray<Fighter> winners, GameWorld world, double currentTime)
        {
            base.EndRound(winnerDescription, winners, world, currentTime);
            DeactivateGlows(world);
        }


        private void DeactivateGlows(GameWorld world)
        {
            for (int i = 0; i < KingGlows.Count; i++)
            {
                OcclusionGlow glow = KingGlows[i];
                if (glow.IsActive() && !glow.IsPendingDeactivation())
                    glow.Deactivate(world);
            }
        }

        private void InitScoreFloaters(GameWorld world)
        {
            // Tops the pool up to its capacity of six, so proxies are only created when it is
            // short, as in the first round or after Destroy; every floater then starts hidden.
            for (int i = ScoreFloaterPool.Count; i < ScoreFloaterPool.Capacity; i++)
            {
                ScoreFloater floater = new ScoreFloater();
                floater.Text = new ScreenTextControlProxy(world.Scene);
                floater.Text.Text = "1";
                floater.Text.Size = new Vector2(-1.0f, 3.0f);
                floater.Text.bUIcoordinates = false;
                floater.Text.RenderFlags.Layer = (uint)RenderLayers.HUD;
                floater.Text.RenderFlags.SupportedRenderPasses = RenderCamera.ERenderPass.Regular;
                ScoreFloaterPool.Add(floater);
            }
            for (int i = 0; i < ScoreFloaterPool.Count; i++)
                ScoreFloaterPool.Data[i].Text.bVisible = false;
        }

        private void AddScoreFloater(double currentTime)
        {
            // Needs a non-empty pool, else idx stays -1, and a non-null King. The first hidden
            // floater wins; if all are visible, the one with the earliest StartTime is reused.
            int idx = -1;
            // Find a free score floater, or replace the oldest one
            for (int i = 0; i < ScoreFloaterPool.Count; i++)
            {
                if (!ScoreFloaterPool[i].Text.bVisible)
                {
                    idx = i;
                    break;
                }
                else if (-1 == idx || ScoreFloaterPool[i].StartTime < ScoreFloaterPool[idx].StartTime)
                {
                    idx = i;
                }
            }

            Scene scene = King.Scene;
            DynamicArray<float> layerDistances = scene.GetLayerDistances();
            // Depth is the king's render-layer distance scaled by the parallax strength of camera
            // 0.
            float fighterLayerDistance = layerDistances[(int)(King.GetRenderLayer())] * scene.GetCameraControlProxy(0).Data.ParallaxStrength;

            ScoreFloaterPool.Data[idx].StartTime = currentTime;
            ScoreFloaterPool.Data[idx].Duration = 1.0;
            ScoreFloaterPool.Data[idx].LastUpdateTime = currentTime;
            ScoreFloaterPool.Data[idx].TravelDirection = new Vector3(0.0f, 1.0f, 0.0f);
            // The floater starts at 75% of the king's width and its full height in its local
            // space, moved into world space, and lasts one second.
            ScoreFloaterPool.Data[idx].Location = new Vector3(Vector2.Transform(King.PhysicalSize * new Vector2(0.75f, 1.0f), King.GetTransform()), fighterLayerDistance);
            ScoreFloaterPool.Data[idx].Text.Color = King.Color;
            ScoreFloaterPool.Data[idx].Text.bVisible = true;
        }

        private void UpdateScoreFloaters(GameWorld world, double currentTime)
        {
            float travelSpeed = 2.0f;
            for (int i = 0; i < ScoreFloaterPool.Count; i++)
            {
                if (!ScoreFloaterPool[i].Text.bVisible)
                    continue;
                // Visible floaters rise at 2 units per second of elapsed sim time, so one climbs
                // about 2 units before being hidden once its one-second Duration has passed.
                float deltaTime = (float)(currentTime - ScoreFloaterPool[i].LastUpdateTime);
                ScoreFloaterPool.Data[i].Location += ScoreFloaterPool[i].TravelDirection * travelSpeed * deltaTime;
                float fontAspect = 1.0f;
                ScoreFloaterPool[i].Text.Location = new Vector2(ScoreFloaterPool[i].Location.X, ScoreFloaterPool[i].Location.Y) / fontAspect;
                ScoreFloaterPool.Data[i].LastUpdateTime = currentTime;

                // Check for last update
                if (currentTime - ScoreFloaterPool[i].StartTime > ScoreFloaterPool[i].Duration)
                    ScoreFloaterPool[i].Text.bVisible = false;
            }
        }

        public override void UpdateGameLogic(GameWorld world, double currentTime)
        {
            base.UpdateGameLogic(world, currentTime);

            UpdateKingScoring(world, currentTime);
            UpdateScoreFloaters(world, currentTime);
        }

        public override void UpdateHUD(GameWorld world, bool bVisible, double currentSimTime, double currentRealTime, float deltaTime)
        {
            base.UpdateHUD(world, bVisible, currentSimTime, currentRealTime, deltaTime);
            UpdateGlows(world, currentRealTime);
        }

        public override bool IsMet(GameWorld world, double currentTime)
        {
            // Without a king nothing is met. Ties fail: with scores 5 and 5 and the king on team
            // 0, team 1 is not below 5 and the result is false.
            if (null == King)
                return false;
            if (!base.IsMet(world, currentTime))
                return false;
            int kingTeam = King.GetTeam();
            int kingTeamScore = GetTeamScore(King);
            for (int i = 0; i < TeamScores.Count; i++)
            {
                if (i == kingTeam)
                    continue;
                if (TeamScores[i] >= kingTeamScore)
                    return false;
            }
            Logger.Assert(kingTeamScore == GetLeadingScore(world), "Error in king lead calculation");
            return true;
        }

        private void UpdateKingScoring(GameWorld world, double currentTime)
        {
            // Sync to the player death
            {
                PlayerFighterController playerController;
                // A player-controlled king whose owning player has been disabled loses the crown.
                if (null != King && King.Controller is PlayerFighterController)
                {
                    playerController = (PlayerFighterController)King.Controller;
                    if (!playerController.Owner.bEnabled)
                        SetKing(null, world);
                }
            }

            // While the king has exited through the exit portal, LastPointTime is held at now, so
            // time spent exited never turns into points later.
            ExitPortalCondition exitCondition = world.TheGameType.Rules.FindCondition<ExitPortalCondition>();
            if (null != exitCondition && exitCondition.HasExited(King))
            {
                LastPointTime = currentTime;
                return;
            }
            // The loop catches up whole intervals: at 2 points per second (interval 0.5) and 1.2 s
            // since LastPointTime it awards 2 points and advances LastPointTime by 1.0, keeping
            // the 0.2 s remainder. PointsPerSecond 0 gives an infinite interval and no points.
            double pointTime = 1.0 / PointsPerSecond;
            while (null != King && currentTime - LastPointTime > pointTime)
            {
                AddTeamScore(King, 1); 
                AddScoreFloater(currentTime);
                LastPointTime += pointTime;
            }
        }

        public override void OnKill(GameWorld world, Fighter victim, ref DamageEvent dmgEvent)
        {
            base.OnKill(world, victim, ref dmgEvent);
            // The killer may be null, which the checks below handle.
            Fighter killer = Fighter.GetOwningFighter(dmgEvent.Source);
            // Kills with no killer and same-team kills, self kills included, only matter when they
            // take out the king, which leaves the crown empty.
            if (null == killer || killer.GetTeam() == victim.GetTeam())
            {
                if (victim == King)
                    SetKing(null, world);
            }
            else
            {
                // Case 1: There is not King
                if (null == King && null != killer && killer.IsAlive())
                {
                    // An enemy kill with no reigning king crowns a living killer; kills of anyone
                    // but the king otherwise leave the crown alone, and a king killed by an
                    // already dead enemy leaves it empty.
                    SetKing(killer, world);
                }
                else if (victim == King)
                {
                    if(null != killer && killer.IsAlive())
                    {
                        SetKing(killer, world);
                    }
                    else
                    {
                        SetKing(null, world);
                    }
                }
            }
        }

        /// <summary>
        /// Setting the current king again does nothing, so no glow reset, AI event or replay entry
        /// is produced.
        /// </summary>
        public void SetKing(Fighter newKing, GameWorld world)
        {
            if (newKing == King)
                return;
            KillGlows(world);
            King = newKing;
            if (null != King)
            {
                Logger.Assert(King.IsAlive(), "A fighter must be alive to become king");
                OcclusionGlow glow = GetUnusedGlow();
                // The glow sits half the king's height above its origin and is six heights across:
                // height 2 gives an offset of 1 and a 12 × 12 glow.
                Matrix glowTransform = Matrix.CreateTranslation(new Vector3(0.0f, King.PhysicalSize.Y * 0.5f, 0.0f)) * King.Transform;
                glow.SetTransform(glowTransform);
                glow.GlowColor = King.Color;
                glow.Layer = world.TheArena.Properties.FighterLayer - 2; // right behind the fighter
                glow.Size = new Vector2(King.PhysicalSize.Y * 6.0f);
                glow.AttachTo(King);
                glow.Activate(world);
            }
            // A new king earns its first point only after a full interval from now; clearing the
            // crown resets LastPointTime to 0.
            LastCrowningTime = world.CurrentTime;
            if (null != newKing)
                LastPointTime = world.CurrentTime; // force a king change delay!
            else
                LastPointTime = 0.0;
            // AI brains and the replay are told of every change, including the crown being cleared
            // with King null.
            world.TheGameType.BroadcastAIEvent(world, AIBrain.EEvent.NewKing, King);

            world.TheReplaySystem.WriteNewKingEvent(King);
        }

        /// <summary>
        /// Returns the first inactive glow and only grows the list when all are active, including
        /// ones still pending deactivation.
        /// </summary>
        private OcclusionGlow GetUnusedGlow()
        {
            for(int i = 0; i < KingGlows.Count; i++)
            {
                OcclusionGlow glow = KingGlows[i];
                if (!glow.IsActive())
                    return glow;
            }
            OcclusionGlow newGlow = CreateNewGlow();
            KingGlows.Add(newGlow);
            return newGlow;
        }

        private void UpdateGlows(GameWorld world, double currentTime)
        {
            float deltaTime = (float)(currentTime - LastGlowUpdateTime);
            for(int i = 0; i < KingGlows.Count; i++)
            {
                OcclusionGlow glow = KingGlows[i];
                if (glow.IsActive())
                    glow.Update(world, deltaTime);
            }
            LastGlowUpdateTime = currentTime;
        }

        private void KillGlows(GameWorld world)
        {
            for (int i = 0; i < KingGlows.Count; i++)
            {
                OcclusionGlow glow = KingGlows[i];
                if(glow.IsAttachedToAny())
                    glow.Detach();
                if(glow.IsActive() && !glow.IsPendingDeactivation())
                    glow.Deactivate(world);
            }
        }

        public override float GetCompletionPercentage(GameWorld world, double currentTime)
        {
            // The value does not follow the score: 0 without a king and 0.8 whenever one exists.
            if (null == King)
                return 0.0f;
            // Prefer holding the crown over actually being king; not the best solution but better than implementing checks in the GUI
            return 0.8f;
        }

        public override void GetLeadingPlayers(GameWorld world, DynamicArray<Player> outTopPlayers)
        {
            // Appends, without clearing outTopPlayers, every enabled player whose fighter is on
            // the king's team; nothing is added without a king.
            if (null == King)
                return;
            int kingTeam = King.GetTeam();
            DynamicArray<Player> players = world.Players;
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (null == p || !p.bEnabled) continue;
                Fighter f = p.Fighter;
                if (null == f) continue;
                if (f.GetTeam() != kingTeam)
                    continue;
                outTopPlayers.Add(p);
            }
        }
    }
}
