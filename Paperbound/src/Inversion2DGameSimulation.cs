/*
 * Runs one match's game world: it owns the player slots, the GameWorld, the Scene it renders into
 * and the round and total clocks, and advances them by one fixed or capped, speed-scaled step per
 * Simulate call. A step first checks game and load status. It then ticks spawn points, updates
 * fighters in two phases around projectiles and the arena, and applies queued playback damage and
 * death events. Finally it lets the game type choose the next status and records replay and
 * analytics state. HandlePlaybackEvent feeds replayed datapoints in: it applies some at once,
 * queues others for the next Simulate and maps recorded NetIDs to live ones. Exit tears everything
 * down and is expected before the object is finalized.
 */
using Microsoft.Xna.Framework;

using System;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text;

using GameWork;
using GameWork.Geometry;
using GameWork.Graphics;
using GameWork.Input;
using GameWork.NetWork;
using GameWork.Streaming;
using GameWork.UI;
using GameWork.Performance;

using GamePadState = Microsoft.Xna.Framework.Input.GamePadState;
using XButtons = Microsoft.Xna.Framework.Input.Buttons;

using Inversion2D.GameLaunching;

namespace Inversion2D
{
    /// <summary>
    /// SetGameLogic must set the game type before BeginMatch and Simulate reach
    /// TheWorld.TheGameType. Simulate stops after the cheat tick until SetArena has given the world
    /// an arena. After Exit, TheWorld and GameScene are null, so the members that use them cannot
    /// be called again.
    /// </summary>
    public class Inversion2DGameSimulation
    {
        /// <summary>
        /// Controls whether Simulate may run. SimulationBlocked makes every Simulate call return
        /// right after the game-speed update, while Inactive and LoadingConcurrently let the step
        /// continue under the game-status rules.
        /// </summary>
        public enum ELoadStatus
        {
            Inactive,
            SimulationBlocked, // Waiting for Scenes to load
            LoadingConcurrently
        }

        public readonly int SimThread;
        /// <summary>
        /// Shared by every instance and incremented once per construction, so each simulation's
        /// scene name carries a distinct number.
        /// </summary>
        private static int SimulationCounter;

        /// <summary>
        /// When above zero it replaces every measured delta; at zero or below, the measured delta
        /// is used, capped at MaxTimeStep (see GetDeltaTime).
        /// </summary>
        public float FixedTimeStep;
        public float MaxTimeStep = 0.05f;
        /// <summary>
        /// Advanced by Simulate only while the round is active and no replay is playing back.
        /// RoundSimulationTime is also zeroed on any live step where the round is not active, while
        /// TotalSimulationTime keeps its value.
        /// </summary>
        public double TotalSimulationTime { get; private set; }
        public double RoundSimulationTime { get; private set; }
        /// <summary>
        /// Post-incremented at the end of each Simulate that gets past every early return, and
        /// passed to analytics with that frame's delta.
        /// </summary>
        private int FrameIndex;

        private EGameStatus GameStatus;
        private ELoadStatus LoadStatus;

        public DynamicArray<Player> Players;
        /// <summary>
        /// Indexed by player ID: CreatePlayerFighter, GetTeamNamesFromPlayerNames and the SetTeam
        /// playback event read or write entry n for player n, so the array needs an entry for the
        /// highest player ID in use.
        /// </summary>
        public int[] PlayerTeams;
        public GameWorld TheWorld;
        public Scene GameScene;
        public CameraControlProxy MainCamera;
        public string ArenaFilename;
        /// <summary>
        /// Game time of the last analytics physics sample; RecordFighterPhysics samples again only
        /// once ten seconds of total game time have passed since this value.
        /// </summary>
        GameTime LastPhysicsRecordTime;

        public GameSpeedManager GameSpeedMgr;
        /// <summary>
        /// Scratch list for RustleFoliage; its Count is reset before each query, so the same list
        /// serves every fighter's foliage lookup instead of a new list per call.
        /// </summary>
        DynamicArray<object> FoliageCache;

        public InputStateMachineArchetype CustomControls;

        /// <summary>
        /// Set only at the end of Exit; the finalizer asserts on it, so a simulation that is
        /// dropped without calling Exit raises an assertion when it is collected.
        /// </summary>
        private bool bDestroyed;

        private PerformanceWarningTimer WarningTimer;

        public Inversion2DGameSimulation(int threadID, string arenaName, ReplaySystem replaySystem, int[] teams, string simName = "Simulation")
        {
            // Starting a hundred hours in the past means the first RecordFighterPhysics call sees
            // far more than its ten-second interval and samples at once.
            LastPhysicsRecordTime = new GameTime(new TimeSpan(-100, 0, 0), new TimeSpan(0, 0, 1));
            GameSpeedMgr = new GameSpeedManager();
            FoliageCache = new DynamicArray<object>(50);
            WarningTimer = new PerformanceWarningTimer(0.1f);

            // The teams array is indexed by player ID when fighters are created, so a null array
            // would fail at the first fighter creation even if this assertion only logs.
            Logger.Assert( null != teams, "No teams specified when creating game simulation" );

            SimThread = threadID;

            // One GameScene per Simulation!
            // Create scene to render stuff in
            Players = new DynamicArray<Player>(4);

            TheWorld = new GameWorld(Players);
            TheWorld.GameSpeedMgr = GameSpeedMgr;
            TheWorld.TheReplaySystem = replaySystem;
            // The replay system is linked to the world in both directions, the world holding it
            // and SetWorld handing it the world, before any frame or state is written.
            TheWorld.TheReplaySystem.SetWorld(TheWorld);

            // With the default name, the first instance's scene is "Simulation0.GameScene" and the
            // next is "Simulation1.GameScene", because the counter is static and post-incremented.
            GameScene = new Scene(simName + (SimulationCounter++) + ".GameScene");
            // Clears only the PostProcess bit from the supported render-pass mask and keeps every
            // other pass the batcher already supported.
            GameScene.SpriteBatcher.RenderFlags.SupportedRenderPasses &= ~(RenderCamera.ERenderPass.PostProcess);
            PlayerTeams = teams;

            // Ensure deathmanager is in a reasonable state for a new simulation
            DeathManager.Init(GameSpeedMgr);
        }

        ~Inversion2DGameSimulation()
        {
            // Runs on the finalizer thread. It only reports, through the assertion, a simulation
            // that reached collection without Exit.
            Logger.Assert(bDestroyed, "Simulation not destroyed before garbage collection");
        }

        public void BeginMatch()
        {
            // BeginPlaying sets Fighting, which enables human input, and resets LoadStatus to
            // Inactive before the clocks are zeroed, so the next Simulate runs a full step from
            // time zero. The game type then gets BeginMatch followed by BeginRound, both with the
            // first user interface.
            BeginPlaying();
            TotalSimulationTime = 0;
            RoundSimulationTime = 0;
            TheWorld.TheGameType.BeginMatch(TheWorld, UIManager.GetManager().UserInterfaces[0]);
            TheWorld.TheGameType.BeginRound(TheWorld, UIManager.GetManager().UserInterfaces[0]);
        }

        public void QueueBeginRound()
        {
            // Only the round clock restarts here; TotalSimulationTime keeps counting across
            // rounds.
            RoundSimulationTime = 0;

            // Pending spawns are cancelled first for each player's fighter, then for every fighter
            // in the collision world, before the game type queues the next round, so spawns queued
            // earlier do not carry over into it.
            foreach (Player player in TheWorld.Players)
            {
                if (player != null && player.Fighter != null)
                {
                    player.Fighter.Controller.CancelQueuedSpawn();
                }
            }

            foreach (Fighter fighter in TheWorld.CollisionWorld.Fighters)
            {
                fighter.Controller.CancelQueuedSpawn();
            }

            TheWorld.TheGameType.QueueNextRound(TheWorld);
        }

        public void ProcessInput(float deltaTime)
        {
            // Poll players for KB+M input right before gameplay logic processes input (doesn't get queued)
            for (int playerIndex = 0; playerIndex < Players.Count; ++playerIndex)
            {
                Player player = Players[playerIndex];
                if(player != null) player.ProcessInput(deltaTime);
            }
            // Runs after the first loop has polled every player, so no controller consumes input
            // until all players have processed theirs this frame. Only players that own a fighter
            // get a controller update.
            for (int playerIndex = 0; playerIndex < Players.Count; ++playerIndex)
            {
                Player player = Players[playerIndex];
                if (null != player && null != player.Fighter)
                    player.Controller.UpdateInput(TheWorld, deltaTime);
            }
            // AI fighters come from the arena, so this loop needs TheArena to be set; their
            // controllers update after all human controllers.
            var aiFighters = TheWorld.TheArena.AIFighters;
            for (int aiIdx = 0; aiIdx < aiFighters.Count; ++aiIdx)
            {
                var fighter = aiFighters[aiIdx];
                fighter.Controller.UpdateInput(TheWorld, deltaTime);
            }
        }

        public void Simulate(GameTime currentGameTime)
        {
            // Two deltas are taken. The one with time bubbles applied drives the whole step, and
            // the one without them updates the speed manager, so the manager advances by unscaled
            // time rather than by time it has already scaled. With no fixed step, a 0.2 s hitch at
            // speed 1 becomes 0.05 in both.
            float deltaTime = GetDeltaTime(currentGameTime, true);
            GameSpeedMgr.Update(GetDeltaTime(currentGameTime, false));

            if (null == TheWorld)
                return;


            // Returns before cheats, updates and clock changes, but after the speed-manager update
            // above, so game speed still advances while the simulation is blocked.
            if (ELoadStatus.SimulationBlocked == LoadStatus)
            {
                return;
            }

            // Outside Fighting, Loading carries on into the step. Intermission re-reads the status
            // from the game type and then carries on even if the new status is not Fighting. Any
            // other status returns here.
            if (EGameStatus.Fighting != GameStatus)
            {
                if (EGameStatus.Loading != GameStatus || ELoadStatus.SimulationBlocked == LoadStatus) // stop here (let arena load)
                {
                    if (EGameStatus.Intermission == GameStatus)
                        SetGameStatus(TheWorld.TheGameType.GetGameStatus());
                    else
                        return;
                }
            }

            // The cheat tick runs before the arena check below, so it happens even while the world
            // has no arena.
            var cheats = CheatManager.GetManager();
            cheats.TickSim(TheWorld, deltaTime);

            if (null == TheWorld || null == TheWorld.TheArena)
                return;

            // The frame marker carries the round time this step will end at; round time 2.000 with
            // delta 0.017 gives 2.017. It is written before any update, so the state recorded at
            // the end of this step comes after it.
            TheWorld.TheReplaySystem.WriteFrameEvent(RoundSimulationTime + deltaTime);

            // Timer limits are written as milliseconds divided by 1000, so this one is given 0.011
            // and the fighter timer below 0.09.
            PerformanceWarningTimer masterTimer = new PerformanceWarningTimer("Simulate", 11.0f / 1000.0f);
            masterTimer.Start();
            // The pooled collision results are reset before any fighter physics runs in this step.
            TheWorld.CollisionWorld.PhysObjCollisionResultPool.Reset();

            PerformanceWarningTimer fightersTimer = new PerformanceWarningTimer("Simulate.FighterStuff", 90.0f / 1000.0f);
            fightersTimer.Start();
            // Spawnpoints!
            var spawnPoints = TheWorld.TheArena.AISpawnPoints;
            for (int spIdx = 0; spIdx < spawnPoints.Count; ++spIdx)
            {
                var sp = spawnPoints[spIdx];
                sp.Tick(TheWorld, deltaTime);
            }

            // FIGHTERS!
            UpdateFighters_Phase1(currentGameTime, deltaTime);
            fightersTimer.Stop();

            // UPDATE THINGS!
            PerformanceWarningTimer miscTimer = new PerformanceWarningTimer("Simulate.Misc", 4.0f / 1000.0f);
            miscTimer.Start();
            // Projectiles, trails and orphaned sprite cleanup run between the two fighter phases,
            // after fighter physics and before melee damage and phase 2.
            TheWorld.UpdateProjectiles(deltaTime);
            TheWorld.UpdateTrails(deltaTime);
            TheWorld.KillOrphanedSpriteComponents();
            miscTimer.Stop();

            PerformanceWarningTimer arenaUpdateTimer = new PerformanceWarningTimer("Simulate.Arena.Update", 4.0f / 1000.0f);
            arenaUpdateTimer.Start();
            // The arena updates after projectiles and before any melee damage or phase 2 work.
            TheWorld.TheArena.Update(TheWorld, deltaTime);
            arenaUpdateTimer.Stop();

            // The same timer object is restarted with a new label and a 1 ms limit to measure the
            // sections that follow.
            fightersTimer.Start("UpdateFighters_Phase2", 1.0f / 1000.0f);

            // Melee damage runs for all living fighters before any phase 2 update. Achievements
            // and render layers are handled after phase 2 has finished for every fighter.
            UpdateFightersMeleeDamage(currentGameTime, deltaTime);
            UpdateFighters_Phase2(currentGameTime, deltaTime);
            UpdateFighterAchievements();
            SetFighterLayers();

            fightersTimer.Stop();
            fightersTimer.Start("Apply Playback Events", 1.0f / 1000.0f);
            // Damage and death events that HandlePlaybackEvent queued are applied after every
            // fighter phase; the queue is then emptied.
            ApplyPlaybackEvents(PlaybackSystem.ThePlaybackSystem);
            fightersTimer.Stop();

            // GAME-STATE UPDATE!
            if (null != TheWorld.TheGameType)
            {
                // The game type updates with the round time as it stood before this step's delta
                // is added.
                TheWorld.TheGameType.Update(TheWorld, UIManager.GetManager().UserInterfaces[0], RoundSimulationTime, deltaTime);

                // Unless the simulation is Unloading, the game type's status is copied back
                // through SetGameStatus, which also turns human input on or off to match.
                if (EGameStatus.Loading != GameStatus || ELoadStatus.SimulationBlocked != LoadStatus)
                {
                    if (EGameStatus.Unloading != GameStatus)
                        SetGameStatus(TheWorld.TheGameType.GetGameStatus());
                }
            }

            // Players update after the game type, and empty slots are skipped.
            for (int playerIndex = 0; playerIndex < Players.Count; playerIndex++)
            {
                if (null != Players[playerIndex])
                {
                    Players[playerIndex].Update(TheWorld, RoundSimulationTime, deltaTime);
                }
            }

            // Physics samples and replay state are taken after every update above, so they
            // describe the end of this step.
            RecordFighterPhysics(currentGameTime);
            RecordState();

            masterTimer.Stop();

            // During playback the clocks are left untouched here. Otherwise they advance only in
            // an active round, and RoundSimulationTime falls back to 0 whenever the round is not
            // active.
            if (!TheWorld.TheReplaySystem.IsPlayingBack())
            {
                if (TheWorld.TheGameType.IsRoundActive())
                {
                    TotalSimulationTime += deltaTime;
                    RoundSimulationTime += deltaTime;
                }
                else
                {
                    RoundSimulationTime = 0;
                }
            }

            // The world's clock is set from the round clock after the advance, so world code sees
            // the end-of-step time.
            TheWorld.CurrentTime = RoundSimulationTime;

            // Any early return above skips both this record and the FrameIndex increment.
            AnalyticsSystem.RecordFrameTime(FrameIndex++, deltaTime, TotalSimulationTime);
        }

        public void PerformNonSimulationUpdate(float deltaTime)
        {
            // None of Simulate's status or load checks apply here, so sprite animation and arena
            // visuals advance with the given delta whatever the game status.
            GameScene.UpdateAnimatingSprites(deltaTime);
            if (TheWorld != null && TheWorld.TheArena != null)
            {
                TheWorld.TheArena.PerformNonSimulationUpdate();
            }
        }

        public void Draw(GameTime currentGameTime)
        {
            if (null == TheWorld)
                return;

            // We need to draw stuff from the world's simulation thread.
            // Because we double-buffer the fighter matrices, being one frame behind is actually beneficial.
            DynamicArray<Projectile> projectiles = TheWorld.Projectiles;
            for (int projIdx = 0; projIdx < projectiles.Count; ++projIdx)
            {
                var projectile = projectiles[projIdx];
                if (projectile.IsAlive())
                {
                    projectile.Draw(GameScene);
                }
            }

            // The first player slot, in index order, that has a camera supplies the camera for the
            // arena visuals; if no player has one, null is passed. Only human players' fighters
            // are drawn in this loop, and only while alive.
            CameraControlProxy firstCam = null;
            DynamicArray<Player> players = TheWorld.Players;
            for (int playerIdx = 0; playerIdx < players.Count; ++playerIdx)
            {
                Player player = players[playerIdx];
                if (null != player)
                {
                    if (firstCam == null && player.Cam != null)
                        firstCam = player.Cam;

                    Fighter fighter = player.Fighter;
                    if (null != fighter && fighter.IsAlive())
                    {
                        fighter.DrawSprites();
                    }
                }
            }

            // Render flags are set on the world scene's batcher before the arena visuals update.
            if (null != TheWorld.Scene)
                TheWorld.Scene.SpriteBatcher.SetRenderFlags();
            TheWorld.TheArena.UpdateVisuals(firstCam, currentGameTime);
        }

        /// <summary>
        /// Players are updated before AI fighters. Empty slots and players without a fighter are
        /// skipped, but a player's bEnabled flag is not checked here, unlike phase 2.
        /// </summary>
        void UpdateFighters_Phase1(GameTime currentGameTime, float deltaTime)
        {
            EventTimings.MasterTimings.FighterPhase1Times.RecordStartTime();

            for (int playerIdx = 0; playerIdx < Players.Count; ++playerIdx)
            {
                Player player = Players[playerIdx];
                if (null != player && null != player.Fighter)
                {
                    // GetFighterDeltaTime returns the step delta unchanged, so every fighter sees
                    // the same delta.
                    UpdateFighter_Phase1(player.Fighter, currentGameTime, GetFighterDeltaTime(player.Fighter, deltaTime));
                }
            }
            var aiFighters = TheWorld.TheArena.AIFighters;
            for (int aiIdx = 0; aiIdx < aiFighters.Count; ++aiIdx)
            {
                Fighter fighter = aiFighters[aiIdx];
                UpdateFighter_Phase1(fighter, currentGameTime, GetFighterDeltaTime(fighter, deltaTime));
            }

            EventTimings.MasterTimings.FighterPhase1Times.RecordEndTime();
        }

        /// <summary>
        /// Only living fighters deal melee damage, players first and then AI.
        /// </summary>
        void UpdateFightersMeleeDamage(GameTime currentGameTime, float deltaTime)
        {
            for (int playerIdx = 0; playerIdx < Players.Count; ++playerIdx)
            {
                Player player = Players[playerIdx];
                if (null != player && null != player.Fighter && player.Fighter.IsAlive())
                {
                    player.Fighter.DoMeleeWeaponDamage(TheWorld, GetFighterDeltaTime(player.Fighter, deltaTime));
                }
            }
            var aiFighters = TheWorld.TheArena.AIFighters;
            for (int aiIdx = 0; aiIdx < aiFighters.Count; ++aiIdx)
            {
                var fighter = aiFighters[aiIdx];
                if (fighter.IsAlive())
                {
                    fighter.DoMeleeWeaponDamage(TheWorld, GetFighterDeltaTime(fighter, deltaTime));
                }
            }
        }

        /// <summary>
        /// Phase 2 also skips players whose bEnabled flag is off, so their fighters still get phase
        /// 1 but no damage processing or Update.
        /// </summary>
        void UpdateFighters_Phase2(GameTime currentGameTime, float deltaTime)
        {
            EventTimings.MasterTimings.FighterPhase2Times.RecordStartTime();
            for (int playerIdx = 0; playerIdx < Players.Count; ++playerIdx)
            {
                Player player = Players[playerIdx];
                if (null != player && player.bEnabled && null != player.Fighter)
                {
                    UpdateFighter_Phase2(player.Fighter, currentGameTime, GetFighterDeltaTime(player.Fighter, deltaTime));
                }
            }
            var aiFighters = TheWorld.TheArena.AIFighters;
            for (int aiIdx = 0; aiIdx < aiFighters.Count; ++aiIdx)
            {
                var fighter = aiFighters[aiIdx];
                UpdateFighter_Phase2(fighter, currentGameTime, GetFighterDeltaTime(fighter, deltaTime));
            }
            EventTimings.MasterTimings.FighterPhase2Times.RecordEndTime();
        }

        /// <summary>
        /// Achievements are not updated during replay playback. The slot index is passed as the
        /// player index.
        /// </summary>
        void UpdateFighterAchievements()
        {
            if (null != TheWorld.TheReplaySystem && TheWorld.TheReplaySystem.IsPlayingBack())
                return;

            for (int playerIdx = 0; playerIdx < Players.Count; ++playerIdx)
            {
                Player player = Players[playerIdx];
                if (null != player && null != player.Fighter)
                {
                    player.Fighter.UpdateAchievements(playerIdx);
                }
            }
        }

        /// <summary>
        /// Returns without an arena because the layer test reads the arena's page-tear sprites and
        /// base fighter layer.
        /// </summary>
        void SetFighterLayers()
        {
            if (null == TheWorld || null == TheWorld.TheArena)
                return;

            for (int playerIdx = 0; playerIdx < Players.Count; ++playerIdx)
            {
                Player player = Players[playerIdx];
                if (null != player && null != player.Fighter)
                {
                    UpdateFighterLayer(player.Fighter);
                }
            }
            var aiFighters = TheWorld.TheArena.AIFighters;
            for (int aiIdx = 0; aiIdx < aiFighters.Count; ++aiIdx)
            {
                var fighter = aiFighters[aiIdx];
                UpdateFighterLayer(fighter);
            }
        }

        /// <summary>
        /// Starts from the arena's fighter layer and raises it to two above any page-tear sprite
        /// the fighter overlaps, so the result is never below the base layer. Each splash is
        /// treated as a box centred on Location, with Size as half-extents along XAxis and its
        /// perpendicular, grown by the fighter's bounding-circle radius.
        /// </summary>
        void UpdateFighterLayer(Fighter fighter)
        {
            // Dead fighters keep whatever render layer they last had.
            if ( ! fighter.IsAlive() )
                return;

            DynamicArray<GameWork.Graphics.Sprite2DAnimating> paperSplashes = TheWorld.TheArena.PageTearSprites;
            uint curLayer = TheWorld.TheArena.Properties.FighterLayer; 
            Microsoft.Xna.Framework.Vector2 fighterCenter = new Microsoft.Xna.Framework.Vector2(fighter.CollisionMesh.WorldSpaceBoundingSphere.Center.X, fighter.CollisionMesh.WorldSpaceBoundingSphere.Center.Y);
            float fighterRadius = fighter.CollisionMesh.WorldSpaceBoundingSphere.Radius;

            for (int paperIdx = 0; paperIdx < paperSplashes.Count; ++paperIdx)
            {
                var splash = paperSplashes[paperIdx];
                Microsoft.Xna.Framework.Vector2 ssLoc = splash.Location;
                Microsoft.Xna.Framework.Vector2 ssXDir = splash.XAxis;
                // The Y axis is XAxis rotated by +90 degrees: XAxis (1,0) gives (0,1).
                Microsoft.Xna.Framework.Vector2 ssYDir = new Microsoft.Xna.Framework.Vector2(-splash.XAxis.Y, splash.XAxis.X);
                Microsoft.Xna.Framework.Vector2 delta = fighterCenter - ssLoc;
                float xDot = Microsoft.Xna.Framework.Vector2.Dot(delta, ssXDir);
                float xExtents = splash.Size.X + fighterRadius;
                // For example, take a splash at the origin with XAxis (1,0), Size (2,1) and Layer
                // 5, and a fighter centre at (2.5,0.5) with radius 1. Then |2.5| ≤ 3 and |0.5| ≤
                // 2, so they overlap and the layer becomes at least 7.
                if (Math.Abs(xDot) > xExtents) continue;
                float yDot = Microsoft.Xna.Framework.Vector2.Dot(delta, ssYDir);
                float yExtents = splash.Size.Y + fighterRadius;
                if (Math.Abs(yDot) > yExtents) continue;

                // Math.Max keeps the highest requirement across all overlapping splashes.
                curLayer = Math.Max(curLayer, splash.Layer + 2u);
            }
            fighter.SetRenderLayer(curLayer);
        }

        /// <summary>
        /// A dead fighter only gets its controller update. A living one runs the sequence below:
        /// screen wrapping comes before physics, foliage reacts after the visual transforms are
        /// updated, weapon collision follows attachments, and the controller updates last.
        /// </summary>
        void UpdateFighter_Phase1(Fighter fighter, GameTime currentGameTime, float deltaTime)
        {
            if (!fighter.IsAlive())
            {
                fighter.Controller.Update(TheWorld, deltaTime);
                return;
            }

            PerformanceWarningTimer phase1Timer = new PerformanceWarningTimer("UpdateFighter_Phase1", 1.0f / 1000.0f);

            fighter.UpdatePowerups(TheWorld, deltaTime);
            TheWorld.TheArena.ScreenWrapObject(TheWorld, fighter);
            fighter.ProcessPhysics(TheWorld, deltaTime);
            fighter.UpdateVisualTransforms(deltaTime);
            RustleFoliage(fighter);
            fighter.AnimateSkeleton(deltaTime);
            fighter.UpdateWeaponLogic(TheWorld, deltaTime);
            fighter.UpdateAttachments(TheWorld, deltaTime);
            fighter.UpdateWeaponCollision(TheWorld, deltaTime);
            TheWorld.ProcessTouchEvents(fighter);
            fighter.UpdateDustModifier(TheWorld);
            fighter.Controller.Update(TheWorld, deltaTime);

            phase1Timer.Stop();
        }

        /// <summary>
        /// Round stats accumulate only while the round is active. Damage is processed only for
        /// living fighters, while Update runs for any active fighter. A fighter that is dead after
        /// both loses its powerups and, in an active round, has SecondsAlive reset to 0.
        /// </summary>
        void UpdateFighter_Phase2(Fighter fighter, GameTime currentGameTime, float deltaTime)
        {
            PerformanceWarningTimer phase2Timer = new PerformanceWarningTimer("UpdateFighter_Phase2", 0.5f / 1000.0f);
            if (fighter.IsAlive())
            {
                if (TheWorld.TheGameType.IsRoundActive())
                {
                    fighter.Stats.CurrentRound.SecondsAlive += deltaTime;
                    fighter.Stats.CurrentRound.SecondsSinceDamage += deltaTime;
                }

                fighter.ProcessDamage(TheWorld, deltaTime);
            }
            if (fighter.IsActive())
            {
                fighter.Update(TheWorld, deltaTime);
            }
            if (!fighter.IsAlive())
            {
                fighter.RemovePowerups(TheWorld);
                if (TheWorld.TheGameType.IsRoundActive())
                {
                    fighter.Stats.CurrentRound.SecondsAlive = 0.0f;
                }
                return;
            }

            phase2Timer.Stop();
        }

        /// <summary>
        /// Returns the delta it is given, so every fighter gets the step delta as is.
        /// </summary>
        float GetFighterDeltaTime(Fighter fighter, float originalDeltaTime)
        {
            return originalDeltaTime;
        }

        /// <summary>
        /// Each queued event is applied in place through a ref into the backing Data array. An
        /// exception from one event is logged and the loop moves on, so one unhandled event does
        /// not stop the rest. Count is then set to 0, which empties the queue whether or not each
        /// event succeeded.
        /// </summary>
        void ApplyPlaybackEvents(PlaybackSystem playbackSystem)
        {
            EventTimings.MasterTimings.PlaybackEventTimes.RecordStartTime();
            for (int datapointIdx = 0; datapointIdx < TheWorld.PlaybackEvents.Count; ++datapointIdx)
            {
                try
                {
                    ApplyPlaybackEvent(playbackSystem, ref TheWorld.PlaybackEvents.Data[datapointIdx]);
                }
                catch(Exception e)
                {
                    Logger.Log(e.ToString());
                }
            }
            TheWorld.PlaybackEvents.Count = 0;
            EventTimings.MasterTimings.PlaybackEventTimes.RecordEndTime();
        }

        void ApplyPlaybackEvent(PlaybackSystem playbackSystem, ref PlaybackSystem.PlaybackDatapoint pbe)
        {
            // Translate NetID from recording into live NetID
            short netID = playbackSystem.GetPlaybackNetID((short)pbe.GetTheIntVal());
            // The int value holds the target's recorded NetID, translated to the live NetID before
            // lookup. The result is cast straight to Fighter.
            Fighter fighter = (Fighter)GameStateObject.GetObject(netID);

            if (pbe.EventName.StartsWith("Fighter:TakeDamage"))
            {
                DamageDescriptor desc = new DamageDescriptor();
                desc.Filter = EDamageRecipient.All;
                // The damage name is the text after the last colon: "Fighter:TakeDamage:X" gives
                // "X".
                desc.Name = pbe.EventName.Substring(pbe.EventName.LastIndexOf(':') + 1);
                desc.DamageAmount = pbe.GetFloat("Amount");
                int damageType = pbe.GetInt("DamageType");
                // DamageType is stored as an int and cast back to the enum by value.
                desc.Type = (EDamageType)damageType;
                if(pbe.HasKey("Knockback"))
                {
                    desc.Knockback = pbe.GetFloat("Knockback");
                }
                if (pbe.HasKey("KnockbackDuration"))
                {
                    desc.KnockbackDuration = pbe.GetFloat("KnockbackDuration");
                }

                ScriptableObject source = null;
                // The source is resolved only if its recorded NetID has a live mapping. An unknown
                // source is written to the console, and the damage is still applied with a null
                // source.
                if (pbe.HasKey("Source"))
                {
                    short sourceNetID = (short)pbe.GetInt("Source");
                    if (playbackSystem.HasPlaybackNetID(sourceNetID))
                    {
                        short sourceLiveID = playbackSystem.GetPlaybackNetID(sourceNetID);
                        source = (ScriptableObject)GameStateObject.GetObject(sourceLiveID);
                    }
                    else
                    {
                        Console.WriteLine("Damage '" + desc.Name + "' from unknown NetID " + sourceNetID);
                    }
                }

                // Without DamageOrigin the origin stays the zero vector; a recorded 2D origin gets
                // Z = 0.
                Vector3 from = new Vector3();
                if (pbe.HasKey("DamageOrigin"))
                {
                    from = new Vector3(pbe.GetVector2("DamageOrigin"), 0);
                }

                DamageEvent de = new DamageEvent();
                de.Source = source;
                de.AttackID = 0;
                de.DamageDesc = desc;
                de.DamageScale = 1.0f;
                de.Origin = from;

                fighter.TakeDamage(ref de, TheWorld);

                // After the damage is applied, the recorded location, velocity and orientation are
                // written over the fighter, so the recorded values take precedence over whatever
                // TakeDamage changed.
                ApplyDatapointToFighter(playbackSystem, fighter, ref pbe);
            }
            else if (pbe.EventName.StartsWith("Fighter:Die"))
            {
                string name = pbe.EventName.Substring(pbe.EventName.LastIndexOf(':') + 1);

                // The killer stays 0 when the key is missing or the recorded NetID has no live
                // mapping; Source below is then whatever GetObject returns for 0, if it is a
                // ScriptableObject at all.
                short killerNetID = 0;
                if (pbe.HasKey("Killer"))
                {
                    short sourceNetID = (short)pbe.GetInt("Killer");
                    if (playbackSystem.HasPlaybackNetID(sourceNetID))
                    {
                        killerNetID = playbackSystem.GetPlaybackNetID(sourceNetID);
                    }
                    else
                    {
                        Console.WriteLine("Death '" + name + "' from unknown NetID " + sourceNetID);
                    }
                }

                DamageEvent de = new DamageEvent();
                de.Source = GameStateObject.GetObject(killerNetID) as ScriptableObject; // may be null
                de.AttackID = TheWorld.GetNextAttackID();
                de.DamageDesc.Name = name;
                de.DamageScale = 1.0f;
                // The origin is the killer's bounding-sphere centre, or the zero vector when there
                // is no killer.
                de.Origin = de.Source != null ? de.Source.CollisionMesh.WorldSpaceBoundingSphere.Center : new Vector3();

                fighter.ForceDie(TheWorld, ref de, killerNetID);

                ApplyDatapointToFighter(playbackSystem, fighter, ref pbe);
            }
            else
            {
                // Any other event name throws; ApplyPlaybackEvents catches and logs the exception.
                throw new NotImplementedException("Unhandled playback event: " + pbe.EventName);
            }
        }

        /// <summary>
        /// Copies whichever of Location, Velocity and Right the datapoint carries onto the fighter,
        /// then rebuilds gravity from Right in every case. A recorded 2D velocity gets Z = 0.
        /// </summary>
        public void ApplyDatapointToFighter(PlaybackSystem playbackSystem, Fighter fighter, ref PlaybackSystem.PlaybackDatapoint pbe)
        {
            short netID = playbackSystem.GetPlaybackNetID(pbe.NetID);
            GameStateObject.GetObject(netID, pbe.ClassID);

            if (pbe.HasKey("Location"))
            {
                fighter.Location = pbe.GetVector2("Location");
            }
            if (pbe.HasKey("Velocity"))
            {
                fighter.Velocity = new Vector3(pbe.GetVector2("Velocity"), 0.0f);
            }
            if(pbe.HasKey("Right"))
            {
                fighter.Right = pbe.GetVector2("Right");
            }
            // Right is normalized even when the datapoint did not supply it. Gravity is Right
            // rotated by -90 degrees: Right (1,0) gives gravity (0,-1), and Right (0,1) gives
            // (1,0).
            fighter.Right.Normalize();
            fighter.GravityDirection = new Vector2(fighter.Right.Y, -fighter.Right.X);
        }

        /// <summary>
        /// Samples at most once per ten seconds of total game time. With the last sample at 30 s,
        /// calls at 35 s return early, and the first call at 40 s or later records and moves the
        /// mark. Only living fighters are sent, players first and then AI.
        /// </summary>
        void RecordFighterPhysics(GameTime currentGameTime)
        {
            TimeSpan accuracyCheckTimeStep = new TimeSpan(0, 0, 10);
            if (currentGameTime.TotalGameTime - LastPhysicsRecordTime.TotalGameTime < accuracyCheckTimeStep)
            {
                return;
            }
            LastPhysicsRecordTime = currentGameTime;

            for (int playerIdx = 0; playerIdx < Players.Count; ++playerIdx)
            {
                Player player = Players[playerIdx];
                if (null != player)
                {
                    Fighter fighter = Players[playerIdx].Fighter;
                    if (null != fighter && fighter.IsAlive())
                    {
                        AnalyticsSystem.RecordFighterPhysics(fighter);
                    }
                }
            }
            var aiFighters = TheWorld.TheArena.AIFighters;
            for (int aiIdx = 0; aiIdx < aiFighters.Count; ++aiIdx)
            {
                var fighter = aiFighters[aiIdx];
                if (fighter.IsAlive())
                {
                    AnalyticsSystem.RecordFighterPhysics(fighter);
                }
            }
        }

        /// <summary>
        /// Block, fighter and projectile state are written in that order on every completed step.
        /// </summary>
        void RecordState()
        {
            RecordMovingBlockStates();
            RecordFighterStates();
            RecordProjectileStates();
        }

        /// <summary>
        /// Every fighter in the collision world is written, whether alive or not.
        /// </summary>
        void RecordFighterStates()
        {
            for (int fighterIndex = 0; fighterIndex < TheWorld.CollisionWorld.Fighters.Count; ++fighterIndex)
            {
                Fighter fighter = TheWorld.CollisionWorld.Fighters[fighterIndex];
                TheWorld.TheReplaySystem.WriteFighterState(fighter);
            }
        }

        /// <summary>
        /// Only projectiles that are active and not pending deactivation are written.
        /// </summary>
        void RecordProjectileStates()
        {
            for (int projectileIndex = 0; projectileIndex < TheWorld.Projectiles.Count; ++projectileIndex)
            {
                Projectile projectile = TheWorld.Projectiles[projectileIndex];
                if (projectile.IsActive() && ! projectile.IsPendingDeactivation())
                {
                    TheWorld.TheReplaySystem.WriteProjectileState(projectile);
                }
            }
        }

        /// <summary>
        /// Only blocks that are active and have bActiveMovement set are written.
        /// </summary>
        void RecordMovingBlockStates()
        {
            var blocks = TheWorld.TheArena.Blocks;
            for (int blockIndex = 0; blockIndex < blocks.Count; ++blockIndex)
            {
                var block = blocks[blockIndex];
                if (block.IsActive() && block.bActiveMovement)
                    TheWorld.TheReplaySystem.WriteBlockMotionState(block);
            }
        }


        // Returns the number of seconds to advance the simulation by, clamped to the fixed or maximum step
        public float GetDeltaTime(GameTime currentGameTime, bool bApplyTimeBubbles = true)
        {
            // The unrestricted value is already rounded and at least 0.001, so it is never zero on
            // entry.
            float deltaTime = GetUnrestrictedDeltaTime(currentGameTime, bApplyTimeBubbles);

            // A positive fixed step bypasses the MaxTimeStep cap entirely. Without one, a measured
            // 0.2 s becomes 0.05, while 0.012 passes through unchanged.
            if (0 < FixedTimeStep)
            {
                deltaTime = FixedTimeStep;
            }
            else if (deltaTime > MaxTimeStep)
            {
                deltaTime = MaxTimeStep;
            }

            // Rounding to three decimals keeps the step a whole number of milliseconds: a fixed
            // step of 1/60 (0.016667) becomes 0.017.
            deltaTime = (float)Math.Round(deltaTime, 3);
            return deltaTime;
        }

        // Computes the elapsed time in seconds, scaled by game speed
        public float GetUnrestrictedDeltaTime(GameTime currentGameTime, bool bApplyTimeBubbles = true)
        {
            // ElapsedGameTime is in 100-nanosecond ticks, 10,000,000 per second, scaled by the
            // cheat game speed: 166,667 ticks at speed 1 give 0.0166667 s.
            float deltaTime = CheatManager.GetManager().GetGameSpeed() * (float)currentGameTime.ElapsedGameTime.Ticks / 10000000.0f;

            // Time bubbles apply only once a game type exists; a global factor of 0.5 turns
            // 0.0166667 into about 0.00833.
            if (bApplyTimeBubbles && (TheWorld.TheGameType != null))
            {
                deltaTime *= GameSpeedMgr.GetTimeFactorGlobal();
            }

            // Clamped to at least 0.001 and rounded to three decimals: 0.00833 becomes 0.008, and
            // a zero elapsed time becomes 0.001, so a step never has zero length.
            deltaTime = (float)Math.Round(Math.Max(deltaTime, 0.001f), 3);

            return deltaTime;
        }

        /// <summary>
        /// Replaces the world's game type according to launchParams.GameType. A type without a case
        /// throws NotImplementedException and leaves the previous game type in place.
        /// </summary>
        public void SetGameLogic(GameLaunchParameters launchParams)
        {
            switch (launchParams.GameType)
            {
                case EGameType.OldCampaign:
                    TheWorld.TheGameType = new CampaignGameType(launchParams);
                    break;
                case EGameType.Deathmatch:
                    TheWorld.TheGameType = new DeathmatchGameType(launchParams);
                    break;
                case EGameType.TeamDeathmatch:
                    TheWorld.TheGameType = new TeamDeathmatchGameType(launchParams);
                    break;
                case EGameType.CaptureTheFlag:
                    TheWorld.TheGameType = new CaptureTheFlagGameType(launchParams);
                    break;
                case EGameType.Soccer:
                    TheWorld.TheGameType = new SoccerGameType(launchParams);
                    break;
                case EGameType.PreventEscape:
                    // The count is the number of PlayerTeams entries equal to 0, plus one: teams
                    // {0, 0, 1} give 2, so 3 is passed.
                    int numPlayers = CountPlayersOnTeam(0);
                    TheWorld.TheGameType = new PreventEscapeGameType(launchParams, 1.5f, numPlayers+1, true);
                    break;
                case EGameType.NoneShallPass:
                    CountPlayersOnTeam(0);
                    TheWorld.TheGameType = new NoneShallPassGameType(launchParams, 2.0f);
                    break;
                default:
                    throw new NotImplementedException("GameType '" + launchParams.GameType + "' not implemented");
            }
        }

        /// <summary>
        /// Counts entries of PlayerTeams equal to team across every index, whether or not a player
        /// occupies that slot.
        /// </summary>
        private int CountPlayersOnTeam(int team)
        {
            int sum = 0;
            for (int team_index = 0; team_index < PlayerTeams.Length; team_index++)
            {
                if (team == PlayerTeams[team_index])
                {
                    sum++;
                }
            }
            return sum;
        }

        void RustleFoliage(Fighter fighter)
        {
            // The normalising speed is five fighter heights: with PhysicalSize.Y of 2 and a speed
            // of 5, normVal is 5 / 10 = 0.5.
            float oneOverSpeed = 1.0f / (5.0f * fighter.PhysicalSize.Y);
            Vector2 velocity = fighter.Velocity2D;

            Vector2 gravDir = fighter.Right;
            // gravNorm is Right rotated by +90 degrees, the opposite of the direction
            // ApplyDatapointToFighter sets as gravity, so localVelocity.Y is the speed away from
            // gravity.
            Vector2 gravNorm = new Vector2(-fighter.Right.Y, fighter.Right.X);

            // Convert velocity into up-local space
            Vector2 localVelocity = new Vector2( Vector2.Dot( velocity, gravDir ), Vector2.Dot( velocity, gravNorm ) );

            // If we're grounded, do not count downward velocity
            if (fighter.GroundState == Fighter.EGroundInteractionState.Running)
                localVelocity.Y = Math.Max(localVelocity.Y, 0.0f);

            // Rotating into this frame keeps the length, so the grounded clamp is the only thing
            // the conversion changes. A running fighter with local velocity (3,-4) counts as
            // (3,0), giving strength 3 instead of 5.
            float strength = localVelocity.Length();
            float normVal = strength * oneOverSpeed;

            // The shared cache is emptied first, so only this fighter's overlapping foliage is
            // rustled.
            FoliageCache.Count = 0;
            BoundingBox fgtrBounds = MeshHelpers.CreateBoundingBox(fighter.CollisionMesh.Points, fighter.CollisionMesh.Points.Length, fighter.CollisionMesh.TransformMatrix);
            // Foliage is collected using the bounding box of the collision mesh's points in world
            // space. Each result is cast to FoliageInstance and rustled with the world-space
            // velocity and the normalised strength.
            TheWorld.TheArena.FoliageTree.Collect(fgtrBounds, FoliageCache);
            for (int foliageIdx = 0; foliageIdx < FoliageCache.Count; ++foliageIdx)
            {
                FoliageInstance instance = (FoliageInstance)FoliageCache[foliageIdx];
                instance.Rustle(velocity, normVal);
            }
        }

        /// <summary>
        /// Disables the controller of each player's fighter, whatever kind of player owns it.
        /// Unpause re-enables only enabled human players, so other players' controllers stay
        /// disabled afterwards.
        /// </summary>
        public void Pause()
        {
            for (int playerIdx = 0; playerIdx < Players.Count; ++playerIdx)
            {
                Player player = Players[playerIdx];
                if (null != player && null != player.Fighter)
                    player.Fighter.Controller.Disable();
            }
        }
        public void Unpause()
        {
            for (int playerIdx = 0; playerIdx < Players.Count; ++playerIdx)
            {
                Player player = Players[playerIdx];
                if (null != player && player.IsEnabledHuman() && null != player.Fighter)
                    player.Fighter.Controller.Enable();
            }
        }

        /// <summary>
        /// The slot must be free and the simulation not in Intermission; both are asserted. A
        /// command-line argument named after the player ID, such as "-player1" for ID 1, replaces
        /// the character definition with the preset asset under "Presets/Char/".
        /// </summary>
        public Player AddPlayer(NetworkClient client, NetworkGamer gamer, short playerID, CharacterDefinition charDef, AICharacter aiChar, GameLaunchParameters gameParams)
        {
            Logger.Assert(Players.Count <= playerID || null == Players[playerID], "Trying to add Player that already exists!" );
            Logger.Assert(EGameStatus.Intermission != GameStatus, "Tried to add a player during intermission. Not supported.");

            var playerCharacterOverride = EngineGlobalSettings.GetCommandLineArgValue("-player" + playerID);
            if(!string.IsNullOrWhiteSpace(playerCharacterOverride))
            {
                charDef = (CharacterDefinition)AssetDatabase.GetAsset("Presets/Char/" + playerCharacterOverride);
            }

            Player player = new Player( client, gamer, playerID, charDef );
            player.AIChar = aiChar;
            if( aiChar != null )
            {
                aiChar.Enable();
            }

            // Players grows to cover the ID and leaves null slots below it: adding ID 2 to an
            // empty list sets Count to 3, with slots 0 and 1 null.
            if (Players.Count <= playerID)
                Players.Count = playerID + 1;
            Players[playerID] = player;

            // A fighter is created now only while Fighting or Loading, and only with a character
            // definition. Otherwise CreatePlayerFighters or playback creation has to make it
            // later.
            if (EGameStatus.Fighting == GameStatus || EGameStatus.Loading == GameStatus)
            {
                if (null != charDef)
                    CreatePlayerFighter(player, gameParams);
            }

            if (null != TheWorld.TheGameType)
            {
                // The game type is notified after the player is stored, with the ID cast to
                // PlayerIndex.
                TheWorld.TheGameType.OnPlayerAdded(TheWorld, (Microsoft.Xna.Framework.PlayerIndex)playerID);
            }

            return player;
        }

        /// <summary>
        /// Searches by PlayerID instead of using it as an index, and returns the first match or
        /// null.
        /// </summary>
        public Player GetPlayer(short playerID)
        {
            for (int i = 0; i < Players.Count; ++i)
            {
                Player player = Players[i];
                if (null != player && player.PlayerID == playerID)
                {
                    return player;
                }
            }
            return null;
        }

        /// <summary>
        /// Only the first matching player is considered. While a game type exists and its round is
        /// not active, the player is left in its slot and the call returns without removing it.
        /// </summary>
        public void RemovePlayer(short playerID)
        {
            for (int i = 0; i < Players.Count; ++i)
            {
                Player player = Players[i];
                if (null != player && player.PlayerID == playerID)
                {
                    if (null == TheWorld.TheGameType || TheWorld.TheGameType.IsRoundActive())
                    {
                        Players[i].Destroy(TheWorld);
                        Players[i] = null;
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// The player is always disabled. Its fighter vanishes only when there is no game type or
        /// the round is active.
        /// </summary>
        public void DisablePlayer(short playerID)
        {
            for (int i = 0; i < Players.Count; ++i)
            {
                Player player = Players[i];
                if (null != player && player.PlayerID == playerID)
                {
                    player.Disable();
                    if (null == TheWorld.TheGameType || TheWorld.TheGameType.IsRoundActive())
                    {
                        if (null != player.Fighter)
                        {
                            player.Fighter.Vanish(TheWorld);
                        }
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Creates fighters only for players that have none and whose character definition resolves
        /// to an asset.
        /// </summary>
        public void CreatePlayerFighters(GameLaunchParameters gameParams)
        {
            foreach (Player player in Players)
            {
                if( null != player && null == player.Fighter && null != player.CharacterDef.Asset )
                {
                    CreatePlayerFighter(player, gameParams);
                }
            }
        }

        /// <summary>
        /// Asserts that the world renders into this simulation's scene. The team passed in is
        /// PlayerTeams at the player's ID, and after creation the fighter's actual team is written
        /// back to the same entry.
        /// </summary>
        void CreatePlayerFighter(Player playa, GameLaunchParameters gameParams)
        {
            Logger.Assert(TheWorld.Scene == GameScene, "Scenes do not match!");

            playa.CreateAndAssignFighter(TheWorld, PlayerTeams[playa.PlayerID], CustomControls);

            // NOTE: This is needed because the Team property is only set on a fighter if it gets assigned a new team, and Team is private to Fighter and it's setter not accessible from the profile.
            if (null != PlayerTeams)
                PlayerTeams[playa.PlayerID] = playa.Fighter.GetTeam();

            Microsoft.Xna.Framework.Color[] playerColors = null;
            string[] teamNames = null;
            // Team modes get the player colours and two fixed team names. Other modes except
            // OldCampaign get colours and one team name per player. OldCampaign leaves both null,
            // and those nulls are still assigned to the game type below.
            if (GameLaunchParameters.IsTeamGameType(gameParams.GameType))
            {
                DeathmatchGameType.InitFighterForMultiplayer(playa.Fighter);
                playerColors = GetPlayerColors();
                string[] defaultTeamNames = new string[2] { "Cool Team", "Hot Team" };
                teamNames = defaultTeamNames;
            }
            // some kinda swarm game...
            else if (gameParams.GameType != EGameType.OldCampaign)
            {
                DeathmatchGameType.InitFighterForMultiplayer(playa.Fighter);
                playerColors = GetPlayerColors();
                teamNames = GetTeamNamesFromPlayerNames();
            }

            if (null != TheWorld.TheGameType)
            {
                TheWorld.TheGameType.PlayerColors = playerColors;
                TheWorld.TheGameType.TeamNames = teamNames;
            }
        }
        /// <summary>
        /// Builds four team slots. Each player's character name goes into its team's slot, a later
        /// player on the same team overwrites an earlier one, and team indices of 4 or more are
        /// ignored. For example, player 0 on team 1 and player 1 on team 3 fill slots 1 and 3.
        /// </summary>
        public string[] GetTeamNamesFromPlayerNames()
        {
            string[] teamNames = new string[] { "", "", "", "" };
            for (int playerIndex = 0; playerIndex < Players.Count; ++playerIndex)
            {
                Player player = Players[playerIndex];
                if (null != player)
                {
                    int teamIndex = PlayerTeams[playerIndex];
                    if (teamIndex < teamNames.Length)
                    {
                        teamNames[teamIndex] = player.CharacterDef.Asset.Name;
                    }
                }
            }

            return teamNames;
        }
        /// <summary>
        /// Returns one colour per player slot in a four-entry array. Occupied slots take their
        /// character's visual colour, empty slots within Count get white, and entries past Count
        /// keep the default Color. The array has room for at most four player slots.
        /// </summary>
        public Microsoft.Xna.Framework.Color[] GetPlayerColors()
        {
            Microsoft.Xna.Framework.Color[] playerColors = new Microsoft.Xna.Framework.Color[4];
            for (int playerIndex = 0; playerIndex < Players.Count; playerIndex++)
            {
                Player player = Players[playerIndex];
                if (null != player)
                {
                    playerColors[playerIndex] = player.CharacterDef.Asset.Visuals.Asset.Color;
                }
                else
                {
                    playerColors[playerIndex] = Microsoft.Xna.Framework.Color.White;
                }
            }
            return playerColors;
        }

        public void BeginPlaying()
        {
            SetGameStatus(EGameStatus.Fighting);
            LoadStatus = ELoadStatus.Inactive;
        }

        public Arena GetArena()
        {
            return TheWorld.TheArena;
        }

        /// <summary>
        /// Moves the arena into this simulation's scene if it is attached elsewhere, then hands it
        /// to the world. For a non-null arena, it also registers the world with the cheat manager.
        /// Player fighters rebuild their dust modifiers either way, and a null arena, as Exit
        /// passes, stops right after that.
        /// </summary>
        public void SetArena(Arena arena, string filename)
        {
            if (null != arena && arena.GetScene() != GameScene)
                arena.SetScene(GameScene);

            ArenaFilename = filename;
            TheWorld.SetArena(arena);
            CheatManager cheatManager = CheatManager.GetManager();
            if (null != arena)
                cheatManager.SetWorld(TheWorld);

            for( int i = 0; i < Players.Count; ++i )
            {
                if( Players[i] != null && Players[i].Fighter != null )
                {
                    Players[i].Fighter.SetupDustModifier( TheWorld );
                }
            }

            if (null == arena)
                return;

            // With the SimClock redone we only actually need a dt of 0
            // but to be safe go lower than the threshold required, It should be noted that the clock only has second resolution
            TotalSimulationTime = 0.001;
            RoundSimulationTime = 0.001;
            TheWorld.CurrentTime = 0.001;

            TheWorld.TheArena.SetBlockRenderingMode(Arena.CollisionBlock.ERenderingMode.Solid);

            AnalyticsSystem.SetArenaName(TheWorld.TheArena.Name);

            // The arena's own dust count, when zero or above, caps the global setting: global 200
            // with arena 50 gives 50, and an arena value of -1 leaves 200.
            int d = ((GameGraphicsSettings)EngineGlobalSettings.GraphicsSettings).DustParticleCount;
            if (TheWorld.TheArena.Properties.DustParticleCount >= 0)
            {
                d = Math.Min(d, TheWorld.TheArena.Properties.DustParticleCount);
            }
            // When the global setting is 0, no count is pushed to the arena, whatever the arena
            // asks for.
            if (((GameGraphicsSettings)EngineGlobalSettings.GraphicsSettings).DustParticleCount != 0) // Explicitly allow turning off Dust
            {
                TheWorld.TheArena.SetDustParticleCount(TheWorld, d);
            }

            // The ink renderer starts last, after the clocks, block rendering mode and dust are
            // set.
            TheWorld.TheArena.StartInkRenderer(TheWorld);
        }

        /// <summary>
        /// Kills the player's fighter if it is alive, with killer ID 0. If TryDie refuses, the
        /// method returns without respawning or restarting anything. Otherwise it optionally clears
        /// the remembered respawn point and restarts the world, then queues a spawn with no spawn
        /// point. The index is used directly as a slot, which must hold a player.
        /// </summary>
        public void KillPlayer(PlayerIndex playerIndex, bool bRestartArena)
        {
            Player player = Players[(int)playerIndex];
            if (null != player.Fighter)
            {
                if (player.Fighter.IsAlive())
                {
                    DamageEvent de = new DamageEvent();
                    de.AttackID = TheWorld.GetNextAttackID();
                    de.DamageDesc.Name = "Simulation.KillPlayer";
                    de.DamageScale = 1.0f;
                    if (!player.Fighter.TryDie(TheWorld, ref de, 0))
                    {
                        return;
                    }
                }

                if (bRestartArena)
                {
                    player.Fighter.RespawnPoint = null;
                    TheWorld.Start();
                }
                player.Fighter.Controller.EnqueueSpawn(null);
            }

            // Campaign dust visuals restart even when the player had no fighter.
            if (null != TheWorld && null != TheWorld.TheGameType && TheWorld.TheGameType.GameMode == EGameType.OldCampaign)
                TheWorld.TheArena.RestartDustVisual(TheWorld);
        }

        /// <summary>
        /// Dispatches one recorded datapoint by event name and returns whether the caller may still
        /// apply its values to state directly. It returns false for the events it fully handles or
        /// queues: spawns, jumps, deaths, damage, fighter creation and block events. It returns
        /// true for the simpler fighter events. An unrecognised name throws
        /// NotImplementedException.
        /// </summary>
        public bool HandlePlaybackEvent(Inversion2D.MainLoop.InversionGameCode gameCode, PlaybackSystem playbackSystem, ref PlaybackSystem.PlaybackDatapoint datapoint)
        {
            bool canApplyDatapointDirectlyToState = true;

            if (datapoint.EventName.StartsWith("Fighter:"))
            {
                // Spawn events carry the fighter's NetID in their int value and do their own
                // lookup, so they are handled before the generic NetID lookup below.
                if (datapoint.EventName.Equals("Fighter:Spawn"))
                {
                    HandleSpawnFighterPlaybackEvent(playbackSystem, ref datapoint);
                    return false;
                }
                if (datapoint.EventName.Equals("Fighter:EnqueueSpawn"))
                {
                    HandleEnqueueSpawnFighterPlaybackEvent(playbackSystem, ref datapoint);
                    return false;
                }

                // Translate NetID from recording into live NetID
                short netID = datapoint.NetID;
                // Other fighter events identify the fighter by the datapoint's NetID, mapped to
                // the live one. The cast throws if the live object is not a Fighter.
                short translatedNetID = playbackSystem.GetPlaybackNetID(netID);
                Fighter fighter = (Fighter)GameStateObject.GetObject(translatedNetID);
                // Equals branches match exact names, StartsWith branches match prefixes, and
                // earlier branches take precedence. "Fighter:Die:Simulation.KillPlayer" is applied
                // immediately, while other deaths and all damage go to TheWorld.PlaybackEvents for
                // the next Simulate.
                if (datapoint.EventName.Equals("Fighter:Input:Move"))
                {
                    HandleFighterMoveEvent(fighter, ref datapoint);
                }
                else if (datapoint.EventName.StartsWith("Fighter:Jump:"))
                {
                    HandleFighterJumpEvent(playbackSystem, ref datapoint, fighter);
                    return false;
                }

                else if (datapoint.EventName.Equals("Fighter:GroundState"))
                {
                    // Recorded only; nothing to apply
                }
                else if (datapoint.EventName.Equals("Fighter:Invert"))
                {
                    fighter.InvertGravity(TheWorld.CollisionWorld);
                }
                else if (datapoint.EventName.StartsWith("Fighter:Die"))
                {
                    // Deaths caused by KillPlayer are replayed right away, with a fresh attack ID
                    // and the same damage name KillPlayer uses.
                    if (datapoint.EventName.StartsWith("Fighter:Die:" + "Simulation.KillPlayer"))
                    {
                        short killerNetID = (short)datapoint.GetInt("Killer");

                        DamageEvent de = new DamageEvent();
                        de.Source = GameStateObject.GetObject(killerNetID) as ScriptableObject; // may be null
                        de.AttackID = TheWorld.GetNextAttackID();
                        de.DamageDesc.Name = "Simulation.KillPlayer";
                        de.DamageScale = 1.0f;
                        de.Origin = de.Source != null ? de.Source.CollisionMesh.WorldSpaceBoundingSphere.Center : new Vector3();

                        fighter.ForceDie(TheWorld, ref de, killerNetID);
                        return false;
                    }
                    else
                    {
                        // Queued; ApplyPlaybackEvents applies it after the fighter phases of the
                        // next Simulate.
                        TheWorld.PlaybackEvents.Add(datapoint);
                        return false;
                    }
                }
                else if (datapoint.EventName.StartsWith("Fighter:TakeDamage"))
                {
                    TheWorld.PlaybackEvents.Add(datapoint);
                    return false;
                }
                else if(datapoint.EventName.StartsWith("Fighter:Shoot:"))
                {
                    HandleFighterShootEvent(fighter, playbackSystem, ref datapoint);
                }
                else if (datapoint.EventName.StartsWith("Fighter:StartShoot") || datapoint.EventName.StartsWith("Fighter:StopShoot"))
                {
                    // No longer significant; skipping
                }
                else if (datapoint.EventName.StartsWith("Fighter:Charge:"))
                {
                    HandleFighterChargeWeaponEvent(fighter, playbackSystem, ref datapoint);
                }
                else if (datapoint.EventName.StartsWith("Fighter:Melee"))
                {
                    HandleFighterMeleeEvent(fighter, playbackSystem, ref datapoint);
                }
                else if(datapoint.EventName.StartsWith("Fighter:Equip:Shoot"))
                {
                    // The equipped index is stored as the float value and truncated: 2.0 selects
                    // weapon 2.
                    int idx = (int)datapoint.GetTheFloatVal();
                    fighter.Inventory.EquippedShootingWeaponIndex = idx;
                }
                else if(datapoint.EventName.StartsWith("Fighter:AddHealth"))
                {
                    float health = datapoint.GetTheFloatVal();
                    fighter.AddHealth(health);
                }
                else if(datapoint.EventName.StartsWith("Fighter:SetTeam"))
                {
                    // When the controller belongs to a player, the owner's PlayerTeams entry is
                    // updated as well as the fighter, so later team lookups by player ID match.
                    int teamIndex = (int)datapoint.GetTheFloatVal();
                    fighter.SetTeam(teamIndex);
                    var PFC = fighter.Controller as PlayerFighterController;
                    if (null != PFC && null != PFC.Owner && null != PlayerTeams)
                    {
                        PlayerTeams[PFC.Owner.PlayerID] = teamIndex;
                    }
                }
                else if (datapoint.EventName.StartsWith("Fighter:Bug"))
                {
                    // Recorded bug marker; nothing to apply
                }
                else
                {
                    throw new NotImplementedException();
                }
                // Reached by the fighter events that did not return above, all of which report
                // true.
                return canApplyDatapointDirectlyToState;
            }
            else if (datapoint.EventName.Equals("Player:CreateFighter"))
            {
                HandlePlayerFighterCreationPlaybackEvent(gameCode, playbackSystem, ref datapoint);
                return false;
            }
            else if (datapoint.EventName.Equals("AI:CreateFighter"))
            {
                HandleAIFighterCreationPlaybackEvent(playbackSystem, ref datapoint);
                return false;
            }
            else if (datapoint.EventName.StartsWith("Block:"))
            {
                return HandleBlockEvent(playbackSystem, ref datapoint);
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Replays a movement input as a Move event on the fighter's controller and keeps it as the
        /// persistent movement input. The controller must be a PlayerFighterController or the cast
        /// throws.
        /// </summary>
        private void HandleFighterMoveEvent(Fighter fighter, ref PlaybackSystem.PlaybackDatapoint datapoint)
        {
            InputReceiverEvent ire = new InputReceiverEvent();
            ire.Name = "Move";
            ire.Parameters = datapoint.GetVector2("Input");

            PlayerFighterController controller = (PlayerFighterController)fighter.Controller;
            controller.HandleEvent(ire);
            controller.PersistentMovementInput = ire.Parameters;
        }

        /// <summary>
        /// The int value carries the player ID and the float value the recorded fighter NetID. The
        /// fighter is created or reused with team -1, which keeps its current team. The recorded
        /// NetID is then mapped to the live fighter's NetID so that later events find it.
        /// </summary>
        private void HandlePlayerFighterCreationPlaybackEvent(Inversion2D.MainLoop.InversionGameCode gameCode, PlaybackSystem playbackSystem, ref PlaybackSystem.PlaybackDatapoint datapoint)
        {
            int playerID = datapoint.GetTheIntVal();
            short fighterNetID = (short)datapoint.GetTheFloatVal();
            string charDef = datapoint.GetString("CharacterDef");
            PlaybackPlayerFighterCreation( gameCode, null, playerID, fighterNetID, charDef, -1 );
            
            playbackSystem.MapNetID(fighterNetID, Players[playerID].Fighter.NetID);
        }

        /// <summary>
        /// A character asset found at the given path wins; when none is found, the launch
        /// parameters supply the player's definition.
        /// </summary>
        public Fighter PlaybackPlayerFighterCreation( Inversion2D.MainLoop.InversionGameCode gameCode, ReplaySystem replaySystem, int playerID, short fighterNetID, string charDefPath, int team )
        {
            NetworkClient localClient = Inversion2D.MainLoop.InversionGameCode.TheGameLoop.GetLocalClient();
            CharacterDefinition charDef = (CharacterDefinition)AssetDatabase.GetAsset(charDefPath);
            if (null == charDef)
                charDef = gameCode.GetPlayerCharacterDefinition_Old(TheWorld.TheGameType.LaunchParams, (PlayerIndex)playerID);

            // Player IDs of zero or more take the player path. The slot list grows to cover the
            // ID, and an empty slot gets a new player, a fighter if AddPlayer did not make one,
            // camera proxy 0 and the cheat camera behaviours. A team of zero or more then
            // overrides both PlayerTeams and the fighter's team.
            if (playerID >= 0)
            {
                Players.Count = Math.Max(Players.Count, playerID + 1);
                if (playerID < 0 || null == Players[playerID])
                {
                    LocalNetworkGamer gamer = LocalNetworkGamer.FindOrCreateGamer((PlayerIndex)playerID);
                    Player player = AddPlayer(localClient, gamer, (short)playerID, charDef, null, TheWorld.TheGameType.LaunchParams);

                    if (null == player.Fighter)
                        CreatePlayerFighter(player, TheWorld.TheGameType.LaunchParams);
                    player.Cam = TheWorld.Scene.GetCameraControlProxy(0);
                    CheatManager.GetManager().SetCameraBehaviors(player, false);
                }
                if (team >= 0)
                {
                    PlayerTeams[playerID] = team;
                    Players[playerID].Fighter.SetTeam(team);
                }
                return Players[playerID].Fighter;
            }

            // Fighters without a player: reuse an existing one, or create an AI-driven fighter
            Fighter fighter = null;
            // Without a player, a recorded NetID whose live mapping is above 0 is looked up. A
            // live object that is not a Fighter is logged as a failure, and a new fighter is
            // created instead.
            short liveNetID = replaySystem.HasPlaybackNetID(fighterNetID) ? replaySystem.GetPlaybackNetID(fighterNetID) : (short)-1;
            GameStateObject existingObject = liveNetID > 0 ? GameStateObject.GetObject(liveNetID) : null;
            if (null != existingObject)
            {
                fighter = existingObject as Fighter;
                if (null == fighter)
                {
                    Logger.LogFailure("Fighter net id is used by object of type " + existingObject.GetType(), false);
                }
            }
            if (null != fighter)
            {
                Logger.Assert(StringHelpers.AreStringsEqualIgnoreCase(fighter.CharacterDef.Asset.AssetPath, charDefPath, int.MaxValue), "Fighter character definition does not match");
                fighter.SetTeam(team);
                return fighter;
            }

            GameWorld world = gameCode.Simulation.TheWorld;
            FighterControllerSettings controllerSettings = charDef.ControllerSettings.Asset;
            AICharacter aiChar = gameCode.GetPredefinedAICharacter(charDef);
            if (null == aiChar)
            {
                aiChar = new AICharacter();
                // The personality values come from the deterministic random source. The square
                // root pulls Aggressiveness and Vindictiveness upward: a draw of 0.25 gives 0.5.
                aiChar.Aggressiveness = (float)Math.Sqrt(MiscMath.DeterministicRandDouble());
                aiChar.ScissorsFavoritism = (float)MiscMath.DeterministicRandDouble();
                aiChar.InkFavoritism = (float)MiscMath.DeterministicRandDouble();
                aiChar.Vindictiveness = (float)Math.Sqrt(MiscMath.DeterministicRandDouble());
            }
            aiChar.CharDef = charDef;

            // The new fighter is driven by a HordeFighterController built from the character's
            // controller settings, the AI character and the requested team. It joins the horde
            // list only when the game type is HordeWavesGameType.
            fighter = Fighter.Create(0, world, new HordeFighterController(0, world, controllerSettings, aiChar, team, gameCode.LaunchParams.GameOptions.FriendlyTeam), aiChar, charDef, team);
            HordeWavesGameType hordeGameType = world.TheGameType as HordeWavesGameType;
            if (null != hordeGameType)
            {
                hordeGameType.HordeMembers.Add(fighter.Controller);
            }
            return fighter;
        }

        private void HandleAIFighterCreationPlaybackEvent(PlaybackSystem playbackSystem, ref PlaybackSystem.PlaybackDatapoint datapoint)
        {
        }

        /// <summary>
        /// Resolves the recorded fighter through the NetID mapping, checking player fighters first
        /// and then any live object. A resolved fighter is queued at the spawn point when that
        /// point lies within a very small squared distance of the recorded location. Otherwise it
        /// is force-spawned at the recorded location facing along Right: Right (0,1) gives about
        /// 1.571 radians.
        /// </summary>
        private void HandleSpawnFighterPlaybackEvent(PlaybackSystem playbackSystem, ref PlaybackSystem.PlaybackDatapoint datapoint)
        {
            Fighter fighter = null;
            short fighterNetID = (short)datapoint.GetTheIntVal();
            Vector2 location = datapoint.GetVector2("Location");
            Vector2 right = datapoint.GetVector2("Right");
            string charDef = datapoint.GetString("CharacterDef");
            SpawnPoint spn = GetSpawnEventSpawnpoint(ref datapoint);

            if (playbackSystem.HasPlaybackNetID(fighterNetID))
            {
                short liveFighterNetID = playbackSystem.GetPlaybackNetID(fighterNetID);
                for (int playerIndex = 0; playerIndex < Players.Count; ++playerIndex)
                {
                    Player player = Players[playerIndex];
                    if (null != player && null != player.Fighter && liveFighterNetID == player.Fighter.NetID)
                    {
                        fighter = player.Fighter;
                        break;
                    }
                }
                if (null == fighter)
                    fighter = GameStateObject.GetObject(liveFighterNetID) as Fighter;
                if (null != fighter && spn != null && Vector2.DistanceSquared(spn.Location, location) < 2.3841858e-07f)
                {
                    // A fighter that could not be resolved skips both branches and is spawned
                    // as a new fighter below.
                    fighter.Controller.EnqueueSpawn(spn, true);
                }
                else if (null != fighter)
                {
                    fighter.Controller.ForceSpawn(location, (float)Math.Atan2(right.Y, right.X));
                }
            }

            // Spawning a new fighter
            if (null == fighter)
            {
                // A new AI fighter takes its character and controller from the AI spawn point's
                // template when there is one. Otherwise it falls back to the recorded CharacterDef
                // asset and that asset's controller.
                CharacterDefinition charDefAsset = null;
                AIFighterController ctrlr = null;
                var aisp = spn as AISpawnPoint;
                if (aisp != null)
                {
                    charDefAsset = (CharacterDefinition)aisp.FighterTemplate.CharacterDef;
                    ctrlr = aisp.CreateFighterController();
                }
                if (charDefAsset == null)
                {
                    charDefAsset = (CharacterDefinition)AssetDatabase.GetAsset(charDef);
                }
                if (ctrlr == null)
                {
                    ctrlr = (AIFighterController)charDefAsset.ControllerSettings.Asset.CreateController();
                }

                if (aisp != null)
                    ctrlr.Spawn(TheWorld, spn, charDefAsset);
                else
                    ctrlr.Spawn(TheWorld, charDefAsset);

                fighter = ctrlr.Fighter;
                if (fighter != null)
                {
                    // The recorded NetID is mapped only if it has no mapping yet. The datapoint is
                    // then applied to the new fighter through the global playback system.
                    if (!playbackSystem.HasPlaybackNetID(fighterNetID))
                    {
                        playbackSystem.MapNetID(fighterNetID, fighter.NetID);
                    }

                    PlaybackSystem.ThePlaybackSystem.ApplyDatapoint(ref datapoint);
                }
            }

            // Make sure the fighter's respawn point is the point we used
            if (spn != null && null != fighter && TheWorld.TheGameType.Rules.bRememberSpawnPoint)
            {
                fighter.RespawnPoint = spn;
            }
        }

        /// <summary>
        /// Resolves the fighter the same way the spawn handler does. It first moves the spawn point
        /// to the recorded SpawnpointLocation when they differ by more than the small threshold,
        /// then queues the spawn there. With no resolvable fighter, a controller is built from the
        /// AI spawn point or the recorded character and queued on that AI spawn point. Both are
        /// asserted, and nothing is queued if either is missing.
        /// </summary>
        private void HandleEnqueueSpawnFighterPlaybackEvent(PlaybackSystem playbackSystem, ref PlaybackSystem.PlaybackDatapoint datapoint)
        {
            Fighter fighter = null;
            short fighterNetID = (short)datapoint.GetTheIntVal();
            Vector2 location = datapoint.GetVector2("Location");
            Vector2 right = datapoint.GetVector2("Right");
            string charDef = datapoint.GetString("CharacterDef");
            SpawnPoint spn = GetSpawnEventSpawnpoint(ref datapoint);

            if (playbackSystem.HasPlaybackNetID(fighterNetID))
            {
                short liveFighterNetID = playbackSystem.GetPlaybackNetID(fighterNetID);
                for (int playerIndex = 0; playerIndex < Players.Count; ++playerIndex)
                {
                    Player player = Players[playerIndex];
                    if (null != player && null != player.Fighter && liveFighterNetID == player.Fighter.NetID)
                    {
                        fighter = player.Fighter;
                        break;
                    }
                }
                if (null == fighter)
                    fighter = GameStateObject.GetObject(liveFighterNetID) as Fighter;
                Vector2 spawnPointLocation = datapoint.GetVector2("SpawnpointLocation");
                if(spn != null)
                {
                    if(Vector2.DistanceSquared(spn.Location, spawnPointLocation) > 2.3841858e-07f)
                    {
                        spn.SetLocation(spawnPointLocation);
                    }
                    if (null != fighter)
                        fighter.Controller.EnqueueSpawn(spn, true);
                }
            }
            if (fighter == null)
            {
                CharacterDefinition charDefAsset = null;
                AIFighterController ctrlr = null;
                var aisp = spn as AISpawnPoint;
                if (aisp != null)
                {
                    charDefAsset = (CharacterDefinition)aisp.FighterTemplate.CharacterDef;
                    ctrlr = aisp.CreateFighterController();
                }
                if (charDefAsset == null)
                {
                    charDefAsset = (CharacterDefinition)AssetDatabase.GetAsset(charDef);
                }
                if (ctrlr == null && charDefAsset != null)
                {
                    ctrlr = (AIFighterController)charDefAsset.ControllerSettings.Asset.CreateController();
                }
                Logger.Assert(null != aisp, "EnqueueSpawn event has no fighter, and no matching AI spawnpoint was found. Cannot enqueue spawn.");
                Logger.Assert(null != ctrlr, "EnqueueSpawn event could not find or create a FighterController. Cannot enqueue spawn.");

                if(aisp != null && ctrlr != null)
                {
                    ctrlr.EnqueueSpawn(aisp);
                }
            }
        }

        /// <summary>
        /// Looks the recorded GUID up among regular spawn points first, then AI spawn points. It
        /// returns null when the key is absent or nothing matches, and Guid.Parse throws
        /// FormatException on a malformed string.
        /// </summary>
        private SpawnPoint GetSpawnEventSpawnpoint(ref PlaybackSystem.PlaybackDatapoint datapoint)
        {
            if (datapoint.HasKey("SpawnPoint"))
            {
                string strGuid = datapoint.GetString("SpawnPoint");
                Guid spawnGuid = Guid.Parse(strGuid);
                for (int spnIdx = 0; spnIdx < TheWorld.TheArena.SpawnPoints.Count; ++spnIdx)
                {
                    SpawnPoint spn = TheWorld.TheArena.SpawnPoints[spnIdx];
                    Guid spnGuid = spn.GetGuid();
                    if (spnGuid.Equals(spawnGuid))
                    {
                        return spn;
                    }
                }

                for (int spnIdx = 0; spnIdx < TheWorld.TheArena.AISpawnPoints.Count; ++spnIdx)
                {
                    SpawnPoint spn = TheWorld.TheArena.AISpawnPoints[spnIdx];
                    Guid spnGuid = spn.GetGuid();
                    if (spnGuid.Equals(spawnGuid))
                    {
                        return spn;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The recorded position, velocity and orientation are applied first, so the jump starts
        /// from the recorded state. Ground and slide jumps use the value as target height with zero
        /// impulse. Any other jump uses it as impulse with zero height and forces the fighter
        /// airborne. State mismatches are only logged.
        /// </summary>
        private void HandleFighterJumpEvent(PlaybackSystem playbackSystem, ref PlaybackSystem.PlaybackDatapoint datapoint, Fighter fighter)
        {
            ApplyDatapointToFighter( playbackSystem, fighter, ref datapoint );


            float targetJumpHeight = 0.0f, impulse = 0.0f;
            if (datapoint.EventName.Equals("Fighter:Jump:Ground"))
            {
                if( fighter.GroundState != Fighter.EGroundInteractionState.Running )
                {
                    Logger.LogDebug("PlaybackSystem: fighter GroundState mismatch. State != Running.");
                }
                targetJumpHeight = datapoint.GetTheFloatVal();
            }
            else if (datapoint.EventName.Equals("Fighter:Jump:Slide"))
            {
                if (Fighter.EGroundInteractionState.Sliding != fighter.GroundState)
                {
                    Logger.LogDebug("PlaybackSystem: fighter GroundState mismatch. State != Sliding");
                }
                targetJumpHeight = datapoint.GetTheFloatVal();
            }
            else
            {
                if (Fighter.EGroundInteractionState.Airbourne != fighter.GroundState)
                {
                    Logger.LogDebug("PlaybackSystem: fighter GroundState mismatch. State != Airbourne");
                    fighter.GroundState = Fighter.EGroundInteractionState.Airbourne;
                }
                impulse = datapoint.GetTheFloatVal();
            }
            fighter.Jump(targetJumpHeight, impulse, fighter.Controller.Settings.JumpAccelerationTime);
        }

        /// <summary>
        /// Grenade throws restore the aim angle and, when present, the charge, parsed with the
        /// invariant culture so that "0.5" reads the same under any locale. Other shots set the aim
        /// angle and start shooting. The aim angle is cast to byte, keeping only the low eight
        /// bits, so 300 becomes 44.
        /// </summary>
        void HandleFighterShootEvent(Fighter fighter, PlaybackSystem playbackSystem, ref PlaybackSystem.PlaybackDatapoint datapoint)
        {
            if (datapoint.EventName.Equals("Fighter:Shoot:Grenade"))
            {
                // Fighter must do this or it'll be throwing in the wrong direction
                if (datapoint.HasKey("AimAngle"))
                {
                    fighter.AimAngle = (byte)datapoint.GetInt("AimAngle");
                }
                string charge = datapoint.HasKey("Charge") ? datapoint.GetString("Charge") : null;
                if (charge != null)
                {
                    fighter.AccumulatedGrenadeCharge = float.Parse(charge, CultureInfo.InvariantCulture);
                    fighter.ApplyGrenadeCharge();
                }
                fighter.ThrowGrenade(TheWorld);
            }
            else
            {
                datapoint.GetTheFloatVal();
                if (datapoint.HasKey("AimAngle"))
                {
                    fighter.AimAngle = (byte)datapoint.GetInt("AimAngle");
                }
                fighter.StartShooting(TheWorld);
            }
        }
        /// <summary>
        /// Only starts grenade charging; the charge amount itself is restored from the
        /// Shoot:Grenade datapoint when the throw is replayed.
        /// </summary>
        void HandleFighterChargeWeaponEvent(Fighter fighter, PlaybackSystem playbackSystem, ref PlaybackSystem.PlaybackDatapoint datapoint)
        {
            datapoint.GetTheFloatVal();
            fighter.BeginChargingGrenade(TheWorld);
        }
        /// <summary>
        /// Replays a melee as a Slash input event; nothing in the datapoint is read.
        /// </summary>
        void HandleFighterMeleeEvent(Fighter fighter, PlaybackSystem playbackSystem, ref PlaybackSystem.PlaybackDatapoint datapoint)
        {
            InputReceiverEvent ire = new InputReceiverEvent();
            ire.Name = "Slash";
            fighter.Controller.HandleEvent(ire);
        }

        /// <summary>
        /// Returns false for an empty GUID or a block the arena cannot find. Block:Spawn maps the
        /// recorded NetID to the block's live NetID only the first time, and any other block event
        /// throws.
        /// </summary>
        bool HandleBlockEvent(PlaybackSystem playbackSystem, ref PlaybackSystem.PlaybackDatapoint datapoint)
        {
            Guid guid = datapoint.GetGuid("GUID");
            if (guid == Guid.Empty)
                return false;

            Arena.CollisionBlock cb = TheWorld.TheArena.FindBlockByGuid(guid);
            if (cb == null)
                return false;
            if (datapoint.EventName.Equals("Block:Spawn"))
            {
                short netID = (short)datapoint.GetTheIntVal();
                if (!playbackSystem.HasPlaybackNetID(netID))
                {
                    playbackSystem.MapNetID(netID, cb.NetID);
                }
                return false;
            }
            else
            {
                throw new NotImplementedException();
            }

        }

        /// <summary>
        /// Returns the player in the lowest occupied slot, or null when every slot is empty.
        /// </summary>
        public Player GetFirstPlayer()
        {
            for (int playerIndex = 0; playerIndex < Players.Count; ++playerIndex)
            {
                Player player = Players[playerIndex];
                if (null != player)
                {
                    return player;
                }
            }
            return null;
        }

        public void Exit()
        {
            Log(string.Format("Exiting '{0}' after {1} seconds", DescribeArena(), TotalSimulationTime));

            // The arena filename is captured before SetArena(null) below clears the arena, so it
            // is still available for KeepContextAlive at the end.
            string arenaName = TheWorld.TheArena.Filename;
            DateTime now = DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Local);
            // The replay name is the arena name without its extension, a space, the formatted
            // local time and ".rpl".
            TheWorld.TheReplaySystem.ConditionallySaveReplayAsync(Path.GetFileNameWithoutExtension(TheWorld.TheArena.Name) + " " + StringHelpers.FormatDateForFilename(now) + ".rpl");
  
            // Players are destroyed while the arena and world still exist, and the list is then
            // emptied.
            for (int playerIndex = 0; playerIndex < Players.Count; ++playerIndex)
            {
                Player player = Players[playerIndex];
                if( null != player )
                {
                    player.Destroy( TheWorld );
                }
            }
            Players.Count = 0;
            TotalSimulationTime = 0;
            RoundSimulationTime = 0;
            SetArena(null, null);

            // The game type is destroyed before the world it is handed.
            if (null != TheWorld.TheGameType)
            {
                TheWorld.TheGameType.Destroy(TheWorld);
            }

            TheWorld.Destroy();
            CheatManager cheatManager = CheatManager.GetManager();
            // The cheat manager is cleared only if it still points at this world, so a world
            // registered by another simulation stays registered.
            if (cheatManager.GetWorld() == TheWorld)
                cheatManager.SetWorld(null);
            TheWorld = null;

            MainCamera = null;

            GameScene.ScheduleDestruction(true);
            GameScene = null;

            if (!string.IsNullOrWhiteSpace(arenaName))
            {
                ContentStreamer.KeepContextAlive(arenaName);
            }

            // Marks teardown as complete so the finalizer's assertion passes; the log is flushed
            // last.
            bDestroyed = true;
            Logger.Flush();
        }

        public EGameStatus GetGameStatus()
        {
            return GameStatus;
        }

        /// <summary>
        /// Human input is enabled exactly when the new status is Fighting and disabled for every
        /// other status. This is applied on each call, even when the status is unchanged.
        /// </summary>
        public void SetGameStatus( EGameStatus status )
        {
            GameStatus = status;
            if (EGameStatus.Fighting == GameStatus)
            {
                SetPlayerInputEnabled(true);
            }
            else
            {
                SetPlayerInputEnabled(false);
            }
        }

        /// <summary>
        /// Affects only enabled human players that have a fighter, iterating the world's player
        /// list.
        /// </summary>
        public void SetPlayerInputEnabled(bool bEnabled)
        {
            for (int i = 0; i < TheWorld.Players.Count; ++i)
            {
                Player player = TheWorld.Players[i];
                if (null != player && player.IsEnabledHuman())
                {
                    Fighter fighter = player.Fighter;
                    if (null != fighter)
                        fighter.Controller.SetEnabled(bEnabled);
                }
            }
        }

        /// <summary>
        /// Stored for fighters created later, since CreatePlayerFighter passes CustomControls on.
        /// It is also applied right away to existing players that have both a fighter and a
        /// controller.
        /// </summary>
        public void SetCustomControls(InputStateMachineArchetype customControls)
        {
            CustomControls = customControls;

            if( null != Players )
            {
                for (int i = 0; i < Players.Count; ++i)
                {
                    Player player = Players[i];
                    if (null != player && player.Fighter != null && player.Controller != null)
                    {
                        player.Controller.ChangeInputStateMachineArchetype( customControls );
                    }
                }
            }
        }

        public void Log(object obj)
        {
            TheWorld.Log(obj);
        }

        /// <summary>
        /// Returns the literal text "null" when the world has no arena.
        /// </summary>
        public string DescribeArena()
        {
            if (null == TheWorld.TheArena)
                return "null";
            return TheWorld.TheArena.Name;
        }
    }
}
