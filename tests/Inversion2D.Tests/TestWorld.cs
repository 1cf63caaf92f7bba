using GameWork;
using GameWork.Graphics;
using GameWork.Input;
using Inversion2D;
using Inversion2D.GameLaunching;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

// The game keeps its options and engine set-up in statics, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Inversion2D.Tests
{
    /// <summary>
    /// Builds a game world the way Inversion2DGameSimulation does (players, world, replay system,
    /// scene, arena), with player fighters driven by a PlayerFighterController.
    /// </summary>
    public class TestWorld
    {
        class DeviceService : IGraphicsDeviceService
        {
            public GraphicsDevice GraphicsDevice { get; set; }
            public event System.EventHandler<System.EventArgs> DeviceCreated;
            public event System.EventHandler<System.EventArgs> DeviceDisposing;
            public event System.EventHandler<System.EventArgs> DeviceReset;
            public event System.EventHandler<System.EventArgs> DeviceResetting;
        }

        public GameWorld World;
        public Scene Scene;
        public Arena Arena;
        public CharacterDefinition CharDef;

        static bool bStaticInitDone;

        public TestWorld()
        {
            if (!bStaticInitDone)
            {
                // The static set-up InversionGameCode.Init does for the game code.
                // GameWork finds Data/ under the current directory; the test data sits next to the tests.
                System.IO.Directory.SetCurrentDirectory(System.AppDomain.CurrentDomain.BaseDirectory);
                GameWork.Localization.LocalizationDatabase.Init();
                Scene.SpritePoolElementType = typeof(GameSprite);
                GameWork.Performance.EventTimings.Init();
                // What GameLoop sets up: the game-code assembly for type lookups, and the content streamer.
                TypeHelpers.SetGame(null, "Inversion2D");
                try
                {
                    TypeHelpers.SetGameCodeAssembly("Inversion2D");
                }
                catch (System.IO.FileNotFoundException)
                {
                    // Inversion2DCode is loaded first; the test host process has no game assembly.
                }
                var device = new GraphicsDevice(GraphicsAdapter.DefaultAdapter, GraphicsProfile.HiDef, new PresentationParameters());
                var services = new GameServiceContainer();
                services.AddService(typeof(IGraphicsDeviceService), new DeviceService { GraphicsDevice = device });
                GraphicsResourceManager<Texture2D>.Initialize(device, null);
                GameWork.Streaming.ContentStreamer.Init(device, new GameWork.Streaming.CompiledContentLoaderCreator(services, "CompiledContent"), false);
                ExitPoint.StaticInit();
                Portal.StaticInit();
                Pickup.StaticInit();
                Mutators.StaticInit();
                Projectile.Init();
                Grenade.Init();
                // The game loads its default font at start-up; HUD text needs one.
                var fontFile = new global::BmFont.FontFile { Info = new global::BmFont.FontInfo(), Common = new global::BmFont.FontCommon(), Chars = new System.Collections.Generic.List<global::BmFont.FontChar>() };
                Fonts.AddFont("Amaranth", new BitmapFont("Amaranth", fontFile, null));
                bStaticInitDone = true;
            }
            GameWork.Threading.ThreadHelpers.SetThreadID((int)GameWork.Threading.EThreadID.Simulation);
            GameGlobalSettings.GameOptions = new GameLogicOptions(true);
            if (EngineGlobalSettings.GraphicsSettings == null)
                EngineGlobalSettings.GraphicsSettings = new GameGraphicsSettings();
            World = new GameWorld(new DynamicArray<Player>(4));
            World.GameSpeedMgr = new GameSpeedManager();
            DeathManager.Init(World.GameSpeedMgr);
            World.TheReplaySystem = new ReplaySystem(EReplayMode.None);
            World.TheReplaySystem.SetWorld(World);
            Scene = new Scene("TestScene");
            Scene.AddCamera(new CameraControlProxy(null, "TestCam", 0, 0, 0, false, RenderCamera.ERenderPass.Regular, 1));
            Arena = new Arena(-1, Scene);
            Arena.Script = new ArenaScript(); // what AttachScript picks for an arena without its own script
            World.SetArena(Arena);
            CharDef = new CharacterDefinition();
            CharDef.Height = 2.0f;
            CharDef.ControllerSettings = new AssetReference<FighterControllerSettings>(new PlayerFighterControllerSettings());
            var visuals = new StickmanFighterVisualProperties();
            visuals.SpriteSet = new FighterSpriteSet();
            CharDef.Visuals = new AssetReference<FighterVisualProperties>(visuals);
        }

        public double Time;

        /// <summary>
        /// One simulation frame in the order Inversion2DGameSimulation.Simulate runs it.
        /// </summary>
        public void Step(float deltaTime)
        {
            Time += deltaTime;
            World.CurrentTime = Time;
            // Player fighters, then the arena's AI fighters, as the simulation walks them.
            var fighters = new DynamicArray<Fighter>();
            for (int i = 0; i < World.Players.Count; ++i)
                fighters.Add(World.Players[i].Fighter);
            fighters.Add(Arena.AIFighters);
            for (int i = 0; i < fighters.Count; ++i)
            {
                Fighter fighter = fighters[i];
                if (!fighter.IsAlive())
                {
                    fighter.Controller.Update(World, deltaTime);
                    continue;
                }
                fighter.ProcessPhysics(World, deltaTime);
                World.ProcessTouchEvents(fighter);
                fighter.Controller.Update(World, deltaTime);
            }
            World.UpdateProjectiles(deltaTime);
            Arena.Update(World, deltaTime);
            for (int i = 0; i < fighters.Count; ++i)
            {
                if (fighters[i].IsAlive())
                    fighters[i].ProcessDamage(World, deltaTime);
                if (fighters[i].IsActive())
                    fighters[i].Update(World, deltaTime);
            }
            if (World.TheGameType != null)
            {
                World.TheGameType.Update(World, null, Time, deltaTime);
                // InversionGameCode updates the HUD after each simulation step (here with the HUD hidden).
                World.TheGameType.UpdateHUD(World, false, Time, Time, deltaTime);
            }
        }

        /// <summary>
        /// Steps frames until every player's fighter has spawned (at most 10 s).
        /// </summary>
        public void StepUntilSpawned()
        {
            for (int frame = 0; frame < 600; ++frame)
            {
                bool bAllAlive = true;
                for (int i = 0; i < World.Players.Count; ++i)
                    bAllAlive &= World.Players[i].Fighter.IsAlive();
                if (bAllAlive)
                    return;
                Step(1.0f / 60.0f);
            }
            throw new System.Exception("Fighters did not spawn");
        }

        public SpawnPoint AddSpawnPoint(Vector2 location, ESpawnPointTeam teams, ESpawnPointSupportedType types)
        {
            SpawnPoint sp = new SpawnPoint(location, 0.0f, teams, types, Scene, System.Guid.NewGuid(), true);
            Arena.AddSpawnPoint(sp);
            return sp;
        }

        public Fighter AddPlayer(int team, Vector2 location)
        {
            short id = (short)World.Players.Count;
            Player player = new Player(null, null, id, CharDef);
            World.Players.Add(player);
            // The states PlayerFighterController moves between (no buttons: tests drive it directly).
            var archetype = new InputStateMachineArchetype { Name = "PlayerFighterController", States = new InputStateMachineState[5] };
            string[] states = { "DeadState", "AliveState", "StandingState", "AirbourneState", "JumpingState" };
            for (int i = 0; i < states.Length; ++i)
                archetype.States[i] = new InputStateMachineState { Name = states[i] };
            player.CreateAndAssignFighter(World, team, archetype);
            Fighter fighter = player.Fighter;
            World.AddFighter(fighter);
            fighter.Location = location;
            return fighter;
        }
    }
}
