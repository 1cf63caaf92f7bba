/*
 * Drives the game from the simulation thread. Init loads configuration, fonts, assets and arena
 * lists and sets up the UI screens. Each SimulateGame call then drains messages from the UI thread
 * and advances a program-state machine from the splash screen through the front end, lobby and
 * launching to an active match. A match starts when LaunchLobby creates a network session,
 * LaunchIntoGame loads the arena on a pool thread or in place, and TryBeginGame builds an
 * Inversion2DGameSimulation and adds a player for each occupied slot, human or AI. State the UI
 * needs goes back as GenericMessage and screen push or pop messages. Replays and recorded
 * playbacks reuse the same launch path, and two player bitmasks track disconnects during a match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BradaNo;
using GameWork;
using GameWork.Audio;
using GameWork.GameLoop;
using GameWork.Graphics;
using GameWork.Input;
using GameWork.NetWork;
using GameWork.Performance;
using GameWork.Serialization;
using GameWork.Streaming;
using GameWork.Threading;
using GameWork.Threading.Messages;
using GameWork.Types;
using GameWork.UI;
using Inversion2D.GameLaunching;
using Inversion2D.Multiplayer;
using Inversion2D.ThreadMessages;
using Inversion2D.UI;

namespace Inversion2D.MainLoop
{
    /// <summary>
    /// The game loop calls Init once, then SimulateGame each tick, ProcessInput for each local
    /// user, and the sign-in and network-session callbacks. The constructor registers this object
    /// with the ThreadMessageManager so that ProcessThreadMessages can route incoming messages to
    /// ProcessMessage.
    /// </summary>
    public class InversionGameCode : GameCode
    {
        /// <summary>
        /// Factory for the selection rule used when a character is picked for slot player on team
        /// team. In team modes the team is an EFighterTeam value; otherwise it is the slot index,
        /// as ChoosePlayerTeam supplies.
        /// </summary>
        public delegate CharacterSelectionPredicate CharacterSelectionPredicateGetter(int player, int team);

        /// <summary>
        /// Filled by InitGameTypes during Init and read through the indexer by GetRandomAICharacter
        /// and the addplayer handler, so a game type with no entry throws KeyNotFoundException
        /// there. Because the map is static, Dictionary.Add would throw ArgumentException if
        /// InitGameTypes ran a second time in the same process.
        /// </summary>
        public static Dictionary<EGameType, CharacterSelectionPredicateGetter> CharacterSelectionPredicates =
            new Dictionary<EGameType, CharacterSelectionPredicateGetter>();

        /// <summary>
        /// Content key of the splash texture. RunGameSimulation polls it with GetContent(...,
        /// false) and pushes the splash screen only once that returns non-null.
        /// </summary>
        private const string SplashScreenImageFilename = "UI/PaperboundCharactersLogo_Black_1080p";

        /// <summary>
        /// Seconds the splash must stay visible, compared with SplashScreenVisibleTime. If loading
        /// finishes at 2.5 s, the front end still waits until the splash has been shown for more
        /// than 4 s.
        /// </summary>
        private const float MinSplashScreenVisibleTime = 4.0f;

        /// <summary>
        /// When set, ActiveGame frames add their elapsed milliseconds to DebugTickTimeElapsed. On
        /// each frame where the total reaches DebugTickDuration, the simulation tick gets a fixed
        /// span of DebugTickSimulationTime milliseconds instead of the frame's elapsed time; other
        /// frames pass the real frame time.
        /// </summary>
        private bool bDebugTicking;
        /// <summary>
        /// Milliseconds of real time per debug tick. The accumulator keeps its remainder, so with
        /// 500 and 16 ms frames the 32nd frame (512 ms) fires and carries 12 ms into the next
        /// period.
        /// </summary>
        private int DebugTickDuration = 500;
        private int DebugTickTimeElapsed;
        /// <summary>
        /// Milliseconds given to a debug tick; 33 becomes a TimeSpan of 33 ×
        /// TimeSpan.TicksPerMillisecond = 330000 ticks.
        /// </summary>
        private int DebugTickSimulationTime = 33;

        /// <summary>
        /// Seconds spent since the last arenaloaded notice. Once above 10, the arena is announced
        /// even if analytics is still processing, and sending the notice resets it to 0.
        /// </summary>
        private float ArenaLaunchWaitTime;

        /// <summary>
        /// Static; only the first loop passed to Init is stored, and a later Init call leaves it
        /// unchanged. It is used for session creation, multithreading queries and reaching the
        /// InversionGame through TheGame.
        /// </summary>
        public static GameLoop TheGameLoop;

        /// <summary>
        /// The running match, or null outside a match. CreateSimulation replaces it only after
        /// ExitSimulation has called Exit on the previous one, and most handlers test it for null
        /// before use.
        /// </summary>
        public Inversion2DGameSimulation Simulation;

        // The parameters the current Game was started with. Every time the game is started, new values are filled in
        public GameLaunchParameters LaunchParams;

        /// <summary>
        /// Current stage of the state machine in RunGameSimulation. It is changed through
        /// SetProgramState so the UI thread receives every transition as a ProgramState message.
        /// </summary>
        private EProgramState ProgramState;
        /// <summary>
        /// Backing field of Paused. ExitGame clears it directly, so the setter's Simulation.Unpause
        /// and HUD calls are skipped there, after the simulation has already been released.
        /// </summary>
        private bool bPaused;
        /// <summary>
        /// Records a pause transition for one frame. The Paused setter sets JustPaused or
        /// JustUnpaused, and RunGameSimulation resets it to NoChange at its end, so input is
        /// skipped on the unpause frame.
        /// </summary>
        private EPauseChangeStatus PauseChangeStatus;
        /// <summary>
        /// A non-empty value makes the FrontEnd state launch a local one-player lobby
        /// automatically. It is set from GetCommandLineMap in Init or by a MapToLoad key message,
        /// copied from LaunchParams.LevelName on the way out of Lobby, and emptied by
        /// LaunchIntoGame.
        /// </summary>
        private string MapToLoad;
        /// <summary>
        /// Replay recorder or player for the current match. CreateSimulation makes a Record-mode
        /// one when none exists, StartReplay makes a Replay-mode one and
        /// HandleLaunchGamePlaybackEvent a None-mode one; ExitGame drops it so the next match
        /// starts with a fresh recorder.
        /// </summary>
        public ReplaySystem TheReplaySystem;
        /// <summary>
        /// Created once by LoadNonLevelSpecificAssets and shared with each new world and game type
        /// in CreateSimulation. PerformNonSimulationUpdate ticks it every frame, paused or not.
        /// </summary>
        public CommentaryManager CommentaryMgr;
        /// <summary>
        /// Settings from the game's ini under the settings path. LoadConfigFiles guarantees a
        /// non-null value, which GetCommandLineMap relies on when it reads LaunchLevel.
        /// </summary>
        private InversionGameConfig GameConfig;

        /// <summary>
        /// Holds ProcessMessage as a single delegate instance, so each ProcessThreadMessages call
        /// passes the same object instead of converting the method group again.
        /// </summary>
        private ThreadMessage.MsgProc ProcessMessageDelegate;

        /// <summary>
        /// Holds the playable character sheets and each slot's chosen character.
        /// InitPlayableCharacters loads the sheets, and UI messages and AddPlayer set the choices.
        /// StartSimulation and InformUIOfPlayingCharacters work on copies, so random AI picks do
        /// not overwrite the human selections kept here.
        /// </summary>
        public CharacterSelectionDatabase CharacterDB = new CharacterSelectionDatabase();
        // List of characters with pre-selected AI attributes like aggressiveness
        public DynamicArray<AICharacter> AICharacters = new DynamicArray<AICharacter>(20);
        // Array of the active AI character chosen for each slot, matching the player index.
        // Slots which have non-AI players assigned are null.
        private AICharacter[] AssignedAICharacters = new AICharacter[4];
        /// <summary>
        /// Indexed by PlayerIndex value 0 to 3. GamerSignedIn creates a slot's controller and
        /// GamerSignedOut nulls it, so a null entry means no signed-in user on that controller.
        /// </summary>
        private UserHUDController[] HUDControllers = new UserHUDController[4];
        /// <summary>
        /// Same indexing and lifetime as HUDControllers. Each controller is created disabled and
        /// registered as an input receiver of its user, and ProcessInput drains its event queue on
        /// every call.
        /// </summary>
        private ReplayController[] ReplayControllers = new ReplayController[4];
        // bits of ConnectedActivePlayersMask are set for players at EProgramState.ActiveGame when
        // their user is connected
        private uint ConnectedActivePlayersMask;
        // bits of RelevantPlayersMask are set for non-AI players at EProgramState.ActiveGame that have ever been
        // observed to be alive/connected.  An alive player is enough to produce a valid evaluation,
        // the reason to also consider disconnected players is to handle the case of one
        // of two players quitting in a two player match.  If a 3rd player disconnects, it would
        // not pass the evaluation since the 2nd is still alive
        private uint RelevantPlayersMask;

        /// <summary>
        /// False until DisplaySplashScreen has pushed the splash screen; while it is false, the
        /// SplashScreen state only polls for the texture.
        /// </summary>
        private bool bSplashScreenDisplayed;
        /// <summary>
        /// Seconds accumulated from the frame delta after the splash screen is pushed; compared
        /// with MinSplashScreenVisibleTime.
        /// </summary>
        private float SplashScreenVisibleTime;
        /// <summary>
        /// Character used for OldCampaign players. LoadCharacters loads it first and synchronously;
        /// GamerJoined, StartSimulation and the character-definition lookups read it.
        /// </summary>
        private AssetReference<CharacterDefinition> DefaultSinglePlayerCharDef;
        /// <summary>
        /// Each of these holds the character definition array that LoadCharacters loads from one
        /// CharDef XML. InitPlayableCharacters passes their asset paths, in this order, as the
        /// sheets of CharacterDB, and GetPlayerCharacterDefinition_Old indexes several of them by
        /// slot.
        /// </summary>
        private AssetReference<GameAssetArray<CharacterDefinition>> StickmanMultiplayerCharDefs;
        private AssetReference<GameAssetArray<CharacterDefinition>> StickwomanMultiplayerCharDefs;
        private AssetReference<GameAssetArray<CharacterDefinition>> MastodonCharDefs;
        private AssetReference<GameAssetArray<CharacterDefinition>> NinjaCharDefs;
        private AssetReference<GameAssetArray<CharacterDefinition>> SamuraiEddyCharDefs;
        private AssetReference<GameAssetArray<CharacterDefinition>> RaidenCharDefs;
        private AssetReference<GameAssetArray<CharacterDefinition>> SkullKidCharDefs;
        private AssetReference<GameAssetArray<CharacterDefinition>> HorusCharDefs;
        private AssetReference<GameAssetArray<CharacterDefinition>> GuardianCharDefs;
        private AssetReference<GameAssetArray<CharacterDefinition>> ScarabCharDefs;
        private AssetReference<GameAssetArray<CharacterDefinition>> MummyCharDefs;
        private AssetReference<GameAssetArray<CharacterDefinition>> MinionCharDefs;
        private AssetReference<GameAssetArray<CharacterDefinition>> CaptainViridianCharDefs;
        private AssetReference<GameAssetArray<CharacterDefinition>> GoblinKingCharDefs;
        private AssetReference<GameAssetArray<CharacterDefinition>> JonvievCharDefs;
        private AssetReference<GameAssetArray<CharacterDefinition>> JuanCharDefs;
        private AssetReference<GameAssetArray<CharacterDefinition>> LocksmithCharDefs;
        private AssetReference<GameAssetArray<CharacterDefinition>> GentlemanCharDefs;
        /// <summary>
        /// Weapon and projectile sound libraries, loaded by LoadCharacters from the preset weapon
        /// XML files after the character definitions.
        /// </summary>
        private AssetReference<SoundLibrary> DefaultShurikenWeaponSounds;
        private AssetReference<SoundLibrary> DefaultShurikenProjectileSounds;
        private AssetReference<SoundLibrary> DefaultGrenadeWeaponSounds;
        private AssetReference<SoundLibrary> DefaultGrenadeProjectileSounds;

        // List of arenas corresponding to the Single Player progression
        public static DynamicArray<ArenaDesc> SPArenaProgressionList;
        // Complete list of all arenas
        public static DynamicArray<ArenaDesc> MasterArenaList;
        // Arenas appropriate for Death Match games
        public static DynamicArray<ArenaDesc> DeathmatchArenaList;
        // Arenas appropriate for Soccer games
        public static DynamicArray<ArenaDesc> SoccerArenaList;
        // Arenas appropriate for CTF (Capture the Flag) games
        public static DynamicArray<ArenaDesc> CTFArenaList;
        // Arenas appropriate for Escape games
        public static DynamicArray<ArenaDesc> EscapeArenaList;
        // Arenas appropriate for Stalwart games
        public static DynamicArray<ArenaDesc> StalwartArenaList;

        /// <summary>
        /// Set once RequestCharacterFiles has queued the files, so later UpdateCharacterLoading
        /// calls wait instead of queuing them again.
        /// </summary>
        private bool bCharacterFileStreamsRequested;
        /// <summary>
        /// Set by OnCharactersLoadedCallback when the last queued character file is fulfilled;
        /// until then UpdateCharacterLoading returns false.
        /// </summary>
        private bool bCharacterFileStreamsLoaded = false;
        /// <summary>
        /// Set at the end of LoadCharacters, after a memory barrier. It guards against a second
        /// load and gates the front end, multithreading and the character-list replies to the UI.
        /// </summary>
        private bool bCharactersLoaded = false;

        /// <summary>
        /// Player ID for the next gamer added by GamerJoined on the local host; the code only ever
        /// increments it.
        /// </summary>
        private short NextPlayerIDToAssign;

        /// <summary>
        /// Set by the UIDoneLoading message; one of three conditions for turning on multithreading
        /// in the FrontEnd state.
        /// </summary>
        private bool bUIDoneLoading = false;

        /// <summary>
        /// Keeps the FrontEnd state from calling EnableMultithreading more than once.
        /// </summary>
        private bool bMultithreadingEnabled = false;
        /// <summary>
        /// One team per slot, four entries. Filled by the PlayerTeams message, which rejects any
        /// other length, or defaulted by GetPlayerTeams. ChoosePlayerTeam overwrites single
        /// entries, and setting it to null makes GetPlayerTeams rebuild the defaults.
        /// </summary>
        private int[] PlayerTeams;

        /// <summary>
        /// Bot count requested by the UI. UpdateBotCount lowers it when humans take over bot
        /// fighters and caps it at 4 minus the human count; IsAICharacter uses it to decide which
        /// empty slots get bots.
        /// </summary>
        private int AIBotCount;
        /// <summary>
        /// Copied into each new world by CreateSimulation, so a change that arrives mid-match
        /// applies from the next simulation.
        /// </summary>
        private EBotDifficulty AIBotDifficulty;

        /// <summary>
        /// Campaign metagame data from the MetagameData message. When non-null, it supplies AI
        /// characters to GetPlayerCharacter, sets up the simulation in SetGameLogic, and suppresses
        /// the random mutators screen in LaunchLobby.
        /// </summary>
        private MetagameSimData MetagameData;

        /// <summary>
        /// Latest status from the TwitchStatus message; IsTwitchVotingEnabled needs it to equal
        /// JoinedChannel.
        /// </summary>
        private ETwitchConnectionStatus TwitchStatus;

        /// <summary>
        /// Seconds left before ExitGame runs, counted down in SimulateGame. A value of 0 means no
        /// exit is pending, and ExitGame resets it to 0.
        /// </summary>
        private float ExitGameCountdownTimer;

        /// <summary>
        /// Session from the last LaunchLobby. Pausing stops the game only when this is null or of
        /// type Local; otherwise a pause only shows the screen and disables HUD input.
        /// </summary>
        private NetworkSession Session;

        /// <summary>
        /// Seconds left before UI input is re-enabled during a pause. The value -100 marks the
        /// timer as idle; PeformPauseAction sets 0.3 on a pause, and PerformNonSimulationUpdate
        /// resets it to -100 whenever the game is not paused.
        /// </summary>
        private float UIInputEnableCountdownTimer = -100.0f;

        // Used by playback system
        private PerformanceWarningTimer WarningTimer = new PerformanceWarningTimer(0.1f);

        /// <summary>
        /// Registration happens before Init runs, so the manager knows this object's sender ID and
        /// can deliver messages to it from the start.
        /// </summary>
        public InversionGameCode()
        {
            ProcessMessageDelegate = ProcessMessage;
            ThreadMessageManager manager = ThreadMessageManager.GetManager();
            manager.RegisterSender(GetSenderID());
            manager.RegisterReceiver(this);
        }

        ~InversionGameCode()
        {
            
        }

        /// <summary>
        /// Order matters here. LoadConfigFiles must come before GetCommandLineMap, which reads
        /// GameConfig. Fonts load before the UI static initialisers, InitGameTypes fills the
        /// predicate map before anything picks characters, and the arena lists load through
        /// LoadNonLevelSpecificAssets before any launch can need them.
        /// </summary>
        public override void Init(GameLoop loop)
        {
            // Only the first loop is kept; a later Init with a different loop leaves TheGameLoop
            // as it was.
            if(TheGameLoop == null)
                TheGameLoop = loop;

            PrintMemoryStatistics("InversionGameCode.Init() - start");
            LoadConfigFiles();	// load the ini files

            // first load the fonts
            ContentStreamer.LoadContent("Paperbound", EContentType.Font);
            ContentStreamer.LoadContent("Lindsey", EContentType.Font);

            Fonts.LoadFont("Paperbound");
            Fonts.LoadFont("Lindsey");

            LoadSplashScreenAssets();

            // Must run before any character selection, because GetRandomAICharacter and the
            // addplayer handler look up predicates by game type.
            InitGameTypes();

            // Static setup of the UI screens and gameplay classes, done before the
            // InversionUserInterface instance below is created.
            InversionUserInterface.StaticInit();
            UIAskAnalyticsScreen.StaticInit();
            UIFrontEndMainScreen.StaticInit();
            UIControlsScreen.StaticInitControlsScreen();
            UILoadingScreen.StaticInit();
            UIMutatorsScreen.StaticInit();
            UIMutatorVotingScreen.StaticInit();
            UIPauseScreen.StaticInit();
            UILevelSelectScreen.StaticInit();
            UIOptionsScreen.StaticInit();
            UIPlaybacksScreen.StaticInit();
            UILaunchGameScreen.StaticInit();
            UIMultiplayerGameCompleteScreen.StaticInit();
            UICheatsScreen.StaticInit();
            UITwitchOptionsScreen.StaticInit();
            UIUtilityFunctions.StaticInit();

            CampaignMetagame.StaticInit();
            ExitPoint.StaticInit();

            Portal.StaticInit();
            Pickup.StaticInit();

            Mutators.StaticInit();

            // The projectile and grenade setup, the playback manager and the UI construction run
            // with the thread ID set to the UI thread. The saved ID is restored afterwards, so the
            // remaining Init steps run under the caller's ID.
            int savedThreadID = ThreadHelpers.GetThreadID();
            ThreadHelpers.SetThreadID((int)EThreadID.UI);
            Projectile.Init();
            Grenade.Init();

            // The playback manager reads its list from UI/PlaybacksList.txt under the game data
            // path and is stored in the static ThePlaybackManager used throughout this class.
            DemoPlaybackManager.ThePlaybackManager = new DemoPlaybackManager(this, Path.Combine(FileHelpers.GetGameDataPath(), "UI/PlaybacksList.txt"));

            // The command-line +map takes precedence over the ini LaunchLevel; a non-empty result
            // makes the FrontEnd state launch straight into that level.
            MapToLoad = GetCommandLineMap();

            InversionUserInterface UI = new InversionUserInterface(new Vector2(0, 0), new Vector2(1, 1));
            // Added to the manager's UserInterfaces list, which Exit walks to destroy each UI.
            UIManager.GetManager().UserInterfaces.Add(UI);

            ThreadHelpers.SetThreadID(savedThreadID);
            InformUIOfCustomControls();

            LoadFrontEndAssets();
            // Loads the sounds archive, the common and gameplay assets and the arena lists; that
            // method does not read the null argument.
            LoadNonLevelSpecificAssets(null);
            // Sends the current Twitch settings object to the UI thread as a TwitchSettings
            // message.
            ThreadMessageManager.GetManager().SendMessage(new GenericMessage("TwitchSettings", InversionGame.TheGame.TwitchSettings, EThreadID.Simulation, EThreadID.UI, false));
            // Picks fresh random seeds at startup; BeginMatch picks them again for each live
            // match.
            MiscMath.ChooseRandomSeeds();

            PrintMemoryStatistics("InversionGameCode.Init() - end");

            // Create system stat renderers now that we can guarantee the UI game loop finished creating the system stat manager.
            CheatManager.GetManager().RecreateSystemStatRenderers();
        }

        // Non-Asynchronous loading of frontend assets required for splash screen
        private static void LoadSplashScreenAssets()
        {
            // Game splash screen
            AsyncLoadPakFile("Shaders.pak");
            // Loaded in order: the shader archive if present, the sprite effect, then the splash
            // texture. The final GetContent call passes true, while RunGameSimulation polls the
            // same key with false until the texture is available.
            ContentStreamer.LoadContent("SpriteBatcher.fx", EContentType.Effect);
            ContentStreamer.LoadContent(SplashScreenImageFilename, EContentType.Texture);
            ContentStreamer.GetContent<Texture2D>(SplashScreenImageFilename, EContentType.Texture, true);
        }

        // Async load pak file - skipped if not found
        private static void AsyncLoadPakFile(string filename)
        {
            // With -nopak on the command line, this returns before looking for the archive.
            if (EngineGlobalSettings.HasCommandLineArg("-nopak"))
                return;  // skipping pak files in content streamer

            string filepath = Path.Combine(FileHelpers.GetCompiledContentPath(), filename);

            // An absent archive is skipped without an error.
            if (!File.Exists(filepath))
                return;

            ContentStreamer.LoadContent(filename, EContentType.Archive);
        }

        private static void LoadFrontEndAssets()
        {
            // shaders required by all pages
            ContentStreamer.LoadContent("StaticModel.fx", EContentType.Effect);
            ContentStreamer.LoadContent("SkinnedModel.fx", EContentType.Effect);

            // Font generation checkerboard
            ContentStreamer.LoadContent("FX/TestGrid", EContentType.Texture);
            ContentStreamer.LoadContent("FX/white", EContentType.Texture);
            ContentStreamer.LoadContent("FX/black", EContentType.Texture);
            ContentStreamer.LoadContent("FX/FlatNormalMap", EContentType.Texture);

            // Loading screen texture - loaded already as part of loading image screen, but in case it wasn't
            ContentStreamer.LoadContent("Noise01", EContentType.Texture);
            ContentStreamer.LoadContent("FX/CloudTiling01", EContentType.Texture);
            ContentStreamer.LoadContent("FX/RandomText", EContentType.Texture);

            // Shared character-select setup; Exit calls the matching
            // UICharacterSelectScreen.ShutDownCommon.
            UICharacterSelectScreen.InitCommon();
        }

        /// <summary>
        /// Queues effects, menu and gameplay textures, flag textures and the page-turn sound;
        /// called only from LoadNonLevelSpecificAssets.
        /// </summary>
        private static void LoadCommonAssets()
        {
            // Common classes of assets loaded everywhere after splash screen: game textures, models, effects
            ContentStreamer.LoadContent("OverlayPostProcess.fx", EContentType.Effect);
            ContentStreamer.LoadContent("PaperboundPostProcess.fx", EContentType.Effect);

            // shaders for menus
            ContentStreamer.LoadContent("PaperDistortion.fx", EContentType.Effect);
            ContentStreamer.LoadContent("PageTear.fx", EContentType.Effect);
            ContentStreamer.LoadContent("TearGlow.fx", EContentType.Effect);
            ContentStreamer.LoadContent("ColorPalette.fx", EContentType.Effect);

            ContentStreamer.LoadContent("UI/PaperboundCharsGroupPhoto", EContentType.Texture);
            ContentStreamer.LoadContent("UI/SelectionArrowHorizontal", EContentType.Texture);
            ContentStreamer.LoadContent("UI/SelectionArrowVertical", EContentType.Texture);
            ContentStreamer.LoadContent("UI/Arenas/DefaultArenaPreview", EContentType.Texture);
            ContentStreamer.LoadContent("PaperOverlay", EContentType.Texture);

            // Gameplay textures
            ContentStreamer.LoadContent("DefaultExplosion", EContentType.Texture);
            ContentStreamer.LoadContent("DefaultGun", EContentType.Texture);
            ContentStreamer.LoadContent("Shuriken", EContentType.Texture);
            ContentStreamer.LoadContent("Shuriken_stuck", EContentType.Texture);
            ContentStreamer.LoadContent("DefaultSword", EContentType.Texture);

            ContentStreamer.LoadContent("UI/AimingReticle", EContentType.Texture);
            ContentStreamer.LoadContent("FX/Sparkle01", EContentType.Texture);
            ContentStreamer.LoadContent("FX/SpawnGlow01", EContentType.Texture);
            ContentStreamer.LoadContent("FX/DefaultTrail", EContentType.Texture);
            ContentStreamer.LoadContent("FX/MeleeSwoosh3", EContentType.Texture);
            ContentStreamer.LoadContent("FX/MeleeTrail5", EContentType.Texture);

            ContentStreamer.LoadContent("FX/PaperTear01", EContentType.Texture);
            ContentStreamer.LoadContent("FX/PaperTear01_Outline", EContentType.Texture);
            ContentStreamer.LoadContent("FX/PaperTear01_Mask", EContentType.Texture);

            ContentStreamer.LoadContent("FX/Portals_2a_White", EContentType.Texture);

            ContentStreamer.LoadContent("FX/PaperCrinkle", EContentType.Texture);

            // paperbound comic effects
            ContentStreamer.LoadContent("DustParticleInit.fx", EContentType.Effect);
            ContentStreamer.LoadContent("DustParticleSim.fx", EContentType.Effect);
            ContentStreamer.LoadContent("DustParticleRender.fx", EContentType.Effect);

            // Ink Particle FX
            ContentStreamer.LoadContent("InkParticleInit.fx", EContentType.Effect);
            ContentStreamer.LoadContent("InkParticleSim.fx", EContentType.Effect);
            ContentStreamer.LoadContent("InkParticleRender.fx", EContentType.Effect);

            // Inversion Zone FX
            ContentStreamer.LoadContent("InversionZone.fx", EContentType.Effect);

            // Vector Field FX
            ContentStreamer.LoadContent("VectorField.fx", EContentType.Effect);

            // Flag loading
            foreach (string flagTexName in CapturableFlag.FlagTextureNames)
            {
                // Loads one texture per name in CapturableFlag.FlagTextureNames, so adding a flag
                // name there loads its texture here.
                ContentStreamer.LoadContent(flagTexName, EContentType.Texture);
            }

            // Audio
            // Page turn sounds
            ContentStreamer.LoadContent("PaperMisc/Page Turn", EContentType.Sound);
        }

        /// <summary>
        /// Match sounds, textures and music. LoadNonLevelSpecificAssets calls this during Init, so
        /// they load once at startup rather than per level.
        /// </summary>
        private void LoadGameplayAssets()
        {
            // Victory music sound
            ContentStreamer.LoadContent("Victory", EContentType.Sound);

            // Sound effects
            ContentStreamer.LoadContent("shotgun_single_click", EContentType.Sound);

            ContentStreamer.LoadContent("FX/DefaultDeathIcon", EContentType.Texture);
            ContentStreamer.LoadContent("FX/InkDeathIcon", EContentType.Texture);
            ContentStreamer.LoadContent("FX/InkDeathIcon2", EContentType.Texture);
            ContentStreamer.LoadContent("FX/lava_sprite01", EContentType.Texture);
            ContentStreamer.LoadContent("FX/lava_short1", EContentType.Texture);
            ContentStreamer.LoadContent("FX/lava_short2", EContentType.Texture);

            // pickup textures
            ContentStreamer.LoadContent("DefaultKey", EContentType.Texture);

            // Props
            ContentStreamer.LoadContent("Props/InkBomb_Red", EContentType.Texture);
            ContentStreamer.LoadContent("Props/InkPot_Blue", EContentType.Texture);
            ContentStreamer.LoadContent("Props/InkPot_Red", EContentType.Texture);
            ContentStreamer.LoadContent("SkullKingdom_door_01", EContentType.Texture);

            // Music
            AudioSystem.LoadMusic("Origami Soul.wav");
        }

        // Load things that only need to be loaded once
        private void LoadNonLevelSpecificAssets(object dummy)
        {
            // Runs from Init. Loads the sounds archive, the common and gameplay assets and the
            // arena lists, bracketed by memory statistics.
            PrintMemoryStatistics("LoadNonLevelSpecificAssets() - start");

            AsyncLoadPakFile("Sounds.pak");

            LoadCommonAssets();
            LoadGameplayAssets();

            // load these in at once so we don't need to think about it later
            LoadMapLists();
            
            // Created only when absent, so a repeated call keeps the manager already shared with
            // worlds.
            if (CommentaryMgr == null)
            {
                CommentaryMgr = new CommentaryManager(false,true);
            }

            PrintMemoryStatistics("LoadNonLevelSpecificAssets() - end");
        }

        protected void LoadConfigFiles()
        {
            // The ini is read from the settings path, not from the game data path used for content
            // and map lists.
            string gameConfigFilename = FileHelpers.GetGameSettingsPath() + "/PaperboundGame.ini";
            GameConfig = ConfigSettings.LoadConfig<InversionGameConfig>(gameConfigFilename);

            // ConfigSettings.LoadConfig can yield null; the default config keeps GameConfig usable
            // by GetCommandLineMap.
            if (GameConfig == null)
                GameConfig = new InversionGameConfig();
        }

        private static void LoadMapLists()
        {
            // Campaign progression uses the comma-separated text format; every other list derives
            // from the XML master list.
            SPArenaProgressionList = LoadArenaList_Old("ArenaProgression.txt");
            MasterArenaList = LoadArenaList_XML("MasterArenaList.xml");

            // Each mode list is the subset of the master list whose file names match a text list
            // of names, in the text list's order. A list whose files fail to read ends up empty
            // rather than null, because each loader catches its own exceptions.
            DynamicArray<string> mpMapList = LoadArenaNames_TXT("MP_Maps.txt");
            DeathmatchArenaList = FindNamedMapsForGametype(MasterArenaList, mpMapList);

            DynamicArray<string> ctfMapList = LoadArenaNames_TXT("CTF_Maps.txt");
            CTFArenaList = FindNamedMapsForGametype(MasterArenaList, ctfMapList);

            DynamicArray<string> soccerMapList = LoadArenaNames_TXT("Soccer_Maps.txt");
            SoccerArenaList = FindNamedMapsForGametype(MasterArenaList, soccerMapList);

            DynamicArray<string> escapeMapList = LoadArenaNames_TXT("Escape_Maps.txt");
            EscapeArenaList = FindNamedMapsForGametype(MasterArenaList, escapeMapList);

            DynamicArray<string> stalwartMapList = LoadArenaNames_TXT("Stalwart_Maps.txt");
            StalwartArenaList = FindNamedMapsForGametype(MasterArenaList, stalwartMapList);
        }

        protected void RequestCharacterFiles(DiskReadThread readThread)
        {
            // Paths are relative to the game data path. The final entry's request carries the
            // completion callback, so whichever file is listed last decides when streaming counts
            // as finished.
            string[] FilesToRead =
            {
                "Presets/Char/DefaultPlayerFighterCharDef.xml",
                "Presets/Char/Eddy/EddyCharDef.xml",
                "Presets/Char/Eddy/EddyVisuals.xml",
                "Presets/Char/Jasmine/JasmineCharDef.xml",
                "Presets/Char/Jasmine/Jasmine_WhiteBlue_Visuals.xml",
                "Presets/Char/Mastodon/MastodonCharDef.xml",
                "Presets/Char/Mastodon/MastodonVisuals.xml",
                "Presets/Char/SkullKid/SkullSoldier01CharDef.xml",
                "Presets/Char/SkullKid/SkullSoldier_TealRed_Visuals.xml",
                "Presets/Char/Ninja/NinjaCharDef.xml",
                "Presets/Char/Ninja/Ninja_Blue_Visuals.xml",
                "Presets/Char/SamuraiEddy/SamuraiEddyCharDef.xml",
                "Presets/Char/SamuraiEddy/SamuraiEddyVisuals.xml",
                "Presets/Char/Raiden/RaidenCharDef.xml",
                "Presets/Char/Raiden/Raiden_TealOrange_Visuals.xml",
                "Presets/Char/Horus/Horus01CharDef.xml",
                "Presets/Char/Horus/Horus01Visuals.xml",
                "Presets/Char/Guardian/GuardianCharDef.xml",
                "Presets/Char/Guardian/GuardianVisuals.xml",
                "Presets/Char/Scarab/Scarab01CharDef.xml",
                "Presets/Char/Scarab/Scarab_TealGreen_Visuals.xml",
                "Presets/Char/Mummy/Mummy01CharDef.xml",
                "Presets/Char/Mummy/Mummy_Brown_Visuals.xml",
                "Presets/Char/Minion/MinionCharDef.xml",
                "Presets/Char/Minion/MinionVisuals.xml",
                "Presets/Char/CaptainViridian/CaptainViridianCharDef.xml",
                "Presets/Char/CaptainViridian/CaptainViridian_Teal_Visuals.xml",
                "Presets/Char/GoblinKing/GoblinKingCharDef.xml",
                "Presets/Char/GoblinKing/GoblinKingVisuals.xml",
                "Presets/Char/Jonviev/JonvievCharDef.xml",
                "Presets/Char/Jonviev/JonvievVisuals.xml",
                "Presets/Char/Juan/JuanCharDef.xml",
                "Presets/Char/Juan/JuanVisuals.xml",
                "Presets/Char/Locksmith/LocksmithCharDef.xml",
                "Presets/Char/Locksmith/Locksmith_Blue_Visuals.xml",
                "Presets/Char/Gentleman/GentlemanCharDef.xml",
                "Presets/Char/Gentleman/Gentleman_Blue_Visuals.xml",
                "Config/PlayerFighterControllerSettings.ini",
                "Config/MultiplayerFighterControllerSettings.ini",
                "Presets/Char/DefaultPlayerFighterSounds.xml",
                "Presets/Weapons/ShurikenWeaponSounds.xml",
                "Presets/Weapons/ShurikenProjectileSounds.xml",
                "Presets/Weapons/GrenadeWeaponSounds.xml",
                "Presets/Weapons/GrenadeProjectileSounds.xml"
            };

            string filepath;
            for (int i = 0; i < FilesToRead.Length; ++i)
            {
                filepath = FilesToRead[i];
                filepath = Path.Combine(FileHelpers.GetGameDataPath(), filepath);
                // Path.Combine inserts the platform separator. On Windows, a data path of C:\Data
                // joined with Presets/Char/A.xml gives C:\Data\Presets/Char/A.xml, and the
                // replacement turns it into C:/Data/Presets/Char/A.xml.
                if (filepath.Contains("\\"))
                {
                    filepath = filepath.Replace('\\', '/');
                }

                DiskReadThread.FinishedDelegate finishedCallback = null;
                // Only the last request carries a callback, so bCharacterFileStreamsLoaded becomes
                // true when the read thread fulfils that final file.
                if (i == FilesToRead.Length - 1)
                {
                    finishedCallback = OnCharactersLoadedCallback;
                }

                readThread.RequestFile(filepath, finishedCallback);
            }
        }

        protected void OnCharactersLoadedCallback(DiskReadThread.Fulfillment fulfillment)
        {
            // Only sets the flag; UpdateCharacterLoading sees it on a later frame and then calls
            // LoadCharacters.
            bCharacterFileStreamsLoaded = true;
        }

        protected void LoadCharacters()
        {
            // LoadCharacters is meant to run once. Callers check bCharactersLoaded first, and
            // InitPlayableCharacters separately returns early if the database is already loaded.
            Logger.Assert(!bCharactersLoaded, "Tried to load characters more than once", false);

            PrintMemoryStatistics("LoadCharacters() - start");

            // The characters archive loads before the definitions below, when present and not
            // disabled by -nopak.
            AsyncLoadPakFile("Characters.pak");

            // We need to load this in (synchronously), because objects like Fighter implement PostLoad and use the DefaultPlayerFighterCharDef
            SerializableAssetInfo defaultCharInfo = LoadCharacterDefinition("Presets/Char/DefaultPlayerFighterCharDef.xml");
            // Each load fills a SerializableAssetInfo whose Asset is cast to the field's type; if
            // the file content does not match the cast, InvalidCastException is thrown.
            DefaultSinglePlayerCharDef = new AssetReference<CharacterDefinition>((CharacterDefinition)defaultCharInfo.Asset);

            SerializableAssetInfo stickInfo = LoadCharacterDefinitionArray("Presets/Char/Eddy/EddyCharDef.xml");
            StickmanMultiplayerCharDefs = new AssetReference<GameAssetArray<CharacterDefinition>>((GameAssetArray<CharacterDefinition>)stickInfo.Asset);

            SerializableAssetInfo stickWomanInfo = LoadCharacterDefinitionArray("Presets/Char/Jasmine/JasmineCharDef.xml");
            StickwomanMultiplayerCharDefs = new AssetReference<GameAssetArray<CharacterDefinition>>((GameAssetArray<CharacterDefinition>)stickWomanInfo.Asset);

            SerializableAssetInfo mastodonInfo = LoadCharacterDefinition("Presets/Char/Mastodon/MastodonCharDef.xml");
            MastodonCharDefs = new AssetReference<GameAssetArray<CharacterDefinition>>((GameAssetArray<CharacterDefinition>)mastodonInfo.Asset);

            SerializableAssetInfo skullSoldierInfo = LoadCharacterDefinitionArray("Presets/Char/SkullKid/SkullSoldier01CharDef.xml");
            SkullKidCharDefs = new AssetReference<GameAssetArray<CharacterDefinition>>((GameAssetArray<CharacterDefinition>)skullSoldierInfo.Asset);

            SerializableAssetInfo ninjaCharInfo = LoadCharacterDefinition("Presets/Char/Ninja/NinjaCharDef.xml");
            NinjaCharDefs = new AssetReference<GameAssetArray<CharacterDefinition>>((GameAssetArray<CharacterDefinition>)ninjaCharInfo.Asset);

            SerializableAssetInfo samuraiEddyInfo = LoadCharacterDefinitionArray("Presets/Char/SamuraiEddy/SamuraiEddyCharDef.xml");
            SamuraiEddyCharDefs = new AssetReference<GameAssetArray<CharacterDefinition>>((GameAssetArray<CharacterDefinition>)samuraiEddyInfo.Asset);

            SerializableAssetInfo raidenInfo = LoadCharacterDefinition("Presets/Char/Raiden/RaidenCharDef.xml");
            RaidenCharDefs = new AssetReference<GameAssetArray<CharacterDefinition>>((GameAssetArray<CharacterDefinition>)raidenInfo.Asset);

            SerializableAssetInfo horusInfo = LoadCharacterDefinition("Presets/Char/Horus/Horus01CharDef.xml");
            HorusCharDefs = new AssetReference<GameAssetArray<CharacterDefinition>>((GameAssetArray<CharacterDefinition>)horusInfo.Asset);

            SerializableAssetInfo guardianInfo = LoadCharacterDefinition("Presets/Char/Guardian/GuardianCharDef.xml");
            GuardianCharDefs = new AssetReference<GameAssetArray<CharacterDefinition>>((GameAssetArray<CharacterDefinition>)guardianInfo.Asset);

            SerializableAssetInfo scarabInfo = LoadCharacterDefinition("Presets/Char/Scarab/Scarab01CharDef.xml");
            ScarabCharDefs = new AssetReference<GameAssetArray<CharacterDefinition>>((GameAssetArray<CharacterDefinition>)scarabInfo.Asset);

            SerializableAssetInfo mummyInfo = LoadCharacterDefinition("Presets/Char/Mummy/Mummy01CharDef.xml");
            MummyCharDefs = new AssetReference<GameAssetArray<CharacterDefinition>>((GameAssetArray<CharacterDefinition>)mummyInfo.Asset);

            SerializableAssetInfo minionInfo = LoadCharacterDefinition("Presets/Char/Minion/MinionCharDef.xml");
            MinionCharDefs = new AssetReference<GameAssetArray<CharacterDefinition>>((GameAssetArray<CharacterDefinition>)minionInfo.Asset);

            SerializableAssetInfo captainViridianInfo = LoadCharacterDefinitionArray("Presets/Char/CaptainViridian/CaptainViridianCharDef.xml");
            CaptainViridianCharDefs = new AssetReference<GameAssetArray<CharacterDefinition>>((GameAssetArray<CharacterDefinition>)captainViridianInfo.Asset);

            SerializableAssetInfo goblinKingInfo = LoadCharacterDefinitionArray("Presets/Char/GoblinKing/GoblinKingCharDef.xml");
            GoblinKingCharDefs = new AssetReference<GameAssetArray<CharacterDefinition>>((GameAssetArray<CharacterDefinition>)goblinKingInfo.Asset);

            SerializableAssetInfo jonvievInfo = LoadCharacterDefinitionArray("Presets/Char/Jonviev/JonvievCharDef.xml");
            JonvievCharDefs = new AssetReference<GameAssetArray<CharacterDefinition>>((GameAssetArray<CharacterDefinition>)jonvievInfo.Asset);

            SerializableAssetInfo juanInfo = LoadCharacterDefinitionArray("Presets/Char/Juan/JuanCharDef.xml");
            JuanCharDefs = new AssetReference<GameAssetArray<CharacterDefinition>>((GameAssetArray<CharacterDefinition>)juanInfo.Asset);

            SerializableAssetInfo locksmithInfo = LoadCharacterDefinitionArray("Presets/Char/Locksmith/LocksmithCharDef.xml");
            LocksmithCharDefs = new AssetReference<GameAssetArray<CharacterDefinition>>((GameAssetArray<CharacterDefinition>)locksmithInfo.Asset);

            SerializableAssetInfo gentlemanInfo = LoadCharacterDefinitionArray("Presets/Char/Gentleman/GentlemanCharDef.xml");
            GentlemanCharDefs = new AssetReference<GameAssetArray<CharacterDefinition>>((GameAssetArray<CharacterDefinition>)gentlemanInfo.Asset);

            // Sound libraries are tagged with the short type name, while character files use
            // CharacterDefinition's full name.
            SerializableAssetInfo shurikenWeaponSoundInfo = LoadAsset<SoundLibrary>("Presets/Weapons/ShurikenWeaponSounds.xml", typeof(SoundLibrary).Name);
            DefaultShurikenWeaponSounds = new AssetReference<SoundLibrary>((SoundLibrary)shurikenWeaponSoundInfo.Asset);

            SerializableAssetInfo shurikenProjSoundInfo = LoadAsset<SoundLibrary>("Presets/Weapons/ShurikenProjectileSounds.xml", typeof(SoundLibrary).Name);
            DefaultShurikenProjectileSounds = new AssetReference<SoundLibrary>((SoundLibrary)shurikenProjSoundInfo.Asset);

            SerializableAssetInfo grenadeWeaponSoundInfo = LoadAsset<SoundLibrary>("Presets/Weapons/GrenadeWeaponSounds.xml", typeof(SoundLibrary).Name);
            DefaultGrenadeWeaponSounds = new AssetReference<SoundLibrary>((SoundLibrary)grenadeWeaponSoundInfo.Asset);

            SerializableAssetInfo grenadeProjSoundInfo = LoadAsset<SoundLibrary>("Presets/Weapons/GrenadeProjectileSounds.xml", typeof(SoundLibrary).Name);
            DefaultGrenadeProjectileSounds = new AssetReference<SoundLibrary>((SoundLibrary)grenadeProjSoundInfo.Asset);

            // Wait till everything is loaded to set the characters loaded flag so that we don't get crashes on characters
            // that haven't been loaded yet.
            Thread.MemoryBarrier();
            // The barrier orders the writes to the definition fields before this flag's write;
            // readers use the flag to decide whether characters can be used.
            bCharactersLoaded = true;

            PrintMemoryStatistics("LoadCharacters() - end");
        }

        private static SerializableAssetInfo LoadCharacterDefinition(string filepath)
        {
            // Tags the asset with CharacterDefinition's full type name and loads it as XML through
            // LoadAsset; the caller casts the result.
            string CharacterDefMetaDataString = typeof(CharacterDefinition).FullName;

            SerializableAssetInfo CharacterDefAssetInfo = LoadAsset<CharacterDefinition>(filepath, CharacterDefMetaDataString);

            return CharacterDefAssetInfo;
        }

        private static SerializableAssetInfo LoadCharacterDefinitionArray(string filepath)
        {
            // Same load path as LoadCharacterDefinition; the caller casts the Asset to
            // GameAssetArray<CharacterDefinition>.
            string CharacterDefMetaDataString = typeof(CharacterDefinition).FullName;

            SerializableAssetInfo CharacterDefAssetInfo = LoadAsset<CharacterDefinition>(filepath, CharacterDefMetaDataString);

            return CharacterDefAssetInfo;
        }

        private static SerializableAssetInfo LoadAsset<T>(string filepath, string assetTypeName) where T : GameAsset
        {
            // Builds the asset description by hand from the path, type name and XML format.
            // LoadAssetReference_Recursive receives it by ref and sets Asset, which callers then
            // cast.
            SerializableAssetInfo info = new SerializableAssetInfo();

            info.AssetPath = filepath;
            info.AssetType = assetTypeName;
            info.Format = SerializableAssetInfo.EFileFormat.Xml;

            AssetLoader.LoadAssetReference_Recursive<T>(ref info, null);

            return info;
        }

        /// <summary>
        /// Each line is split on commas into name, file, book, preview image and description; a
        /// line with a single token uses it as both name and file. For example, "Temple,Temple"
        /// gives FriendlyName Temple and Filename ../Temple.inv, while a second token that already
        /// ends in .inv is kept as written. Fields whose tokens are absent keep their defaults. A
        /// read error is printed to the console, and the entries read so far are returned.
        /// </summary>
        public static DynamicArray<ArenaDesc> LoadArenaList_Old(string mapListName)
        {
            DynamicArray<ArenaDesc> arenas = new DynamicArray<ArenaDesc>();

            char[] delimiters = { ',' };
            string filename = Path.Combine(Path.Combine(FileHelpers.GetGameDataPath(), "Config"), mapListName);

            try
            {
                using (Stream stream = FileHelpers.OpenDataFile(filename))
                {
                    using(StreamReader reader = new StreamReader(stream))
                    {
                        string mapLine;
                        while ((mapLine = reader.ReadLine()) != null)
                        {
                            string[] tokens = mapLine.Split(delimiters);

                            // The file is the second token when present, otherwise the first.
                            String mapFilename = (tokens.Length > 1) ? tokens[1] : tokens[0];
                            if (!mapFilename.EndsWith(".inv"))
                            {
                                // This should not normally happen, but we'll protect against errors in the file
                                mapFilename = "../" + mapFilename + ".inv";
                            }

                            string mapName = tokens[0];

                            if (mapFilename == null || mapFilename.Length == 0)
                                break;

                            ArenaDesc desc = new ArenaDesc();
                            desc.FriendlyName = mapName;
                            desc.Filename = mapFilename;
                            if (tokens.Length > 2)
                            {
                                desc.BookName = tokens[2];
                            }
                            if (tokens.Length > 3)
                            {
                                desc.PreviewImageName = tokens[3];
                            }
                            if (tokens.Length > 4)
                            {
                                desc.Description = tokens[4];
                            }
                            arenas.Add(desc);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error reading file '" + filename + "'");
                Console.WriteLine(e);
            }

            return arenas;
        }

        /// <summary>
        /// Deserializes the whole file as an ArenaDesc array with the engine's XmlSerializer and
        /// appends every element. On any exception the error is printed and an empty list is
        /// returned.
        /// </summary>
        public static DynamicArray<ArenaDesc> LoadArenaList_XML(string mapListName)
        {
            DynamicArray<ArenaDesc> arenas = new DynamicArray<ArenaDesc>();

            // First load the whole map list
            string fullname = Path.Combine(Path.Combine(FileHelpers.GetGameDataPath(), "Config"), mapListName);

            try
            {
                using (Stream stream = FileHelpers.OpenDataFile(fullname))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(stream, true);
                    ArenaDesc[] descs = (ArenaDesc[])xmlSerializer.Serialize(null, true);

                    xmlSerializer.Close();

                    arenas.Add(descs);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error reading file '" + fullname + "'");
                Console.WriteLine(e);
            }

            return arenas;
        }


        /// <summary>
        /// Each line is trimmed and kept, blank lines included as empty strings. Read errors are
        /// printed, and whatever was read before the error is returned.
        /// </summary>
        public static DynamicArray<String> LoadArenaNames_TXT(String mapListName)
        {
            DynamicArray<String> names = new DynamicArray<string>();

            // First load the whole map list
            string filename = Path.Combine(Path.Combine(FileHelpers.GetGameDataPath(), "Config"), mapListName);

            try
            {
                using (Stream stream = FileHelpers.OpenDataFile(filename))
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        String mapLine;
                        while ((mapLine = reader.ReadLine()) != null)
                        {
                            String mapName = mapLine.Trim();
                            names.Add(mapName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error reading file '" + filename + "'");
                Console.WriteLine(e);
            }

            names.Trim();
            return names;
        }


        /// <summary>
        /// For each name in order, every master entry whose file name without extension equals it,
        /// ignoring case, is appended; "../Arenas/Temple.inv" matches "temple". The result follows
        /// the name list's order, a name listed twice adds its arena twice, and names with no match
        /// are dropped. Capacity starts at the master count.
        /// </summary>
        private static DynamicArray<ArenaDesc> FindNamedMapsForGametype(DynamicArray<ArenaDesc> masterList, DynamicArray<String> gameTypeList)
        {
            DynamicArray<ArenaDesc> sublist = new DynamicArray<ArenaDesc>(masterList.Count);

            for (int i = 0; i < gameTypeList.Count; ++i)
            {
                String mapName = gameTypeList[i];
                for (int j = 0; j < masterList.Count; ++j)
                {
                    if (StringHelpers.AreStringsEqualIgnoreCase(Path.GetFileNameWithoutExtension(masterList[j].Filename), mapName))
                    {
                        sublist.Add(masterList[j]);
                    }
                }
            }

            sublist.Trim();
            return sublist;
        }

        /// <summary>
        /// Predicate factories with the CharacterSelectionPredicateGetter signature; each ignores
        /// whichever of player and team its predicate does not take.
        /// </summary>
        private static CharacterSelectionPredicate AnythingGoesPredicateGetter(int player, int team)
        {
            return new AnythingGoesCharPredicate();
        }

        private static CharacterSelectionPredicate NoDupsPredicateGetter(int player, int team)
        {
            return new NoDupsCharPredicate(player, false);
        }

        private static CharacterSelectionPredicate UniqueColorsPredicateGetter(int player, int team)
        {
            return new UniqueColorsCharPredicate(player);
        }

        /// <summary>
        /// The team integer is cast to EFighterTeam, so in team modes it must hold one of that
        /// enum's values, as ChoosePlayerTeam gives.
        /// </summary>
        private static CharacterSelectionPredicate TeamPredicateGetter(int player, int team)
        {
            return new TeamCharPredicate(player, (EFighterTeam)team);
        }

        /// <summary>
        /// Free-for-all modes use UniqueColorsPredicateGetter, team modes use TeamPredicateGetter,
        /// and OldCampaign uses AnythingGoesPredicateGetter.
        /// </summary>
        private void InitGameTypes()
        {
            CharacterSelectionPredicates.Add(EGameType.OldCampaign, AnythingGoesPredicateGetter);
            CharacterSelectionPredicates.Add(EGameType.Deathmatch, UniqueColorsPredicateGetter);
            CharacterSelectionPredicates.Add(EGameType.TeamDeathmatch, TeamPredicateGetter);
            CharacterSelectionPredicates.Add(EGameType.CaptureTheFlag, TeamPredicateGetter);
            CharacterSelectionPredicates.Add(EGameType.Soccer, TeamPredicateGetter);
            CharacterSelectionPredicates.Add(EGameType.PreventEscape, UniqueColorsPredicateGetter);
            CharacterSelectionPredicates.Add(EGameType.NoneShallPass, UniqueColorsPredicateGetter);
        }

        // Returns false if it wants the engine to wait for the next simulation tick
        public override bool SimulateGame(GameTime currentGameTime)
        {
            // Disconnect detection, AI HUD correction and rumble state run before the simulation
            // step, so this frame's step already sees any pause or HUD state they set.
            CheckDisconnectedActivePlayerCount();
            CorrectAIHUDControllerState();
            UpdateRumbleEnabling();

            RunGameSimulation(currentGameTime);

            // Don't exit until countdown time is up, checked by game simulation since it'll
            // run instantly when playing back recorded games
            if (ExitGameCountdownTimer > 0.0f)
            {
                // ElapsedGameTime.Milliseconds is the millisecond component of the span, which
                // equals the whole frame only for frames under one second. At 16 ms per frame, a
                // 1.0 s countdown ends on the 63rd frame (63 × 0.016 = 1.008).
                ExitGameCountdownTimer -= (float)(currentGameTime.ElapsedGameTime.Milliseconds / 1000.0);
                if (ExitGameCountdownTimer <= 0.0f)
                {
                    ExitGame();
                }
            }
            
            // Always true: this game code never asks the engine to wait for the next simulation
            // tick.
            return true;
        }

        private void PostLoadObjects()
        {
            // Runs the deferred PostLoad step for objects the serializer queued while the arena
            // loaded; TryBeginGame calls it right after the simulation is built.
            DiskSerializer.ProcessObjectsToPostLoad();
        }

        private bool UpdateCharacterLoading()
        {
            // With a disk read thread, the character files are streamed first and this returns
            // false each frame until the callback fires. With no read thread, loading happens
            // synchronously at once.
            DiskReadThread readThread = DiskReadThread.GetActiveThread();
            if (readThread != null)
            {
                if (!bCharacterFileStreamsLoaded)
                {
                    if (!bCharacterFileStreamsRequested)
                    {
                        bCharacterFileStreamsRequested = true;
                        RequestCharacterFiles(readThread);
                    }

                    // early out and wait until this task is done
                    return false;
                }
            }

            // Now load characters till they're all done
            LoadCharacters();
            // Reached on every call once streaming is complete, so callers must stop calling after
            // bCharactersLoaded is true, because LoadCharacters asserts on a second run.
            InitPlayableCharacters();
            return true;
        }

        private bool IsContentStreamerMultithreaded()
        {
            // When content streaming runs as its own task, the splash screen does not wait on
            // character loading; the FrontEnd state loads the characters instead.
            return TheGameLoop.IsTaskMultithreaded(GameLoop.EAsyncTask.ContentStreamingTask);
        }

        private void RunGameSimulation(GameTime currentGameTime)
        {
            // The playback manager advances by the frame's seconds before messages are processed,
            // in every program state.
            DemoPlaybackManager.ThePlaybackManager.Update(this, currentGameTime.ElapsedGameTime.Milliseconds / 1000.0f);

            PerformanceWarningTimer swEmptyTimer = new PerformanceWarningTimer("SimulateGame", 0.020f);
            swEmptyTimer.Start();

            // Frame seconds taken from the millisecond component. Used for splash timing,
            // arena-load waiting and UI input; the simulation gets its own deltas from
            // Simulation.GetDeltaTime.
            float deltaTimeUIInput = (float)(currentGameTime.ElapsedGameTime.Milliseconds / 1000.0);

            // Messages are drained before the state machine runs, so a launch, pause or begin
            // request from the UI takes effect in this same frame.
            ProcessThreadMessages();
            // Reapplies the dust particle limit every frame while an arena exists.
            CheckOptionsUpdate();

            EventTimings.MasterTimings.UpdatePlaybackSystemTimes.RecordStartTime();
            // update sim with delta time on non-sim frame
            if (TheReplaySystem != null && TheReplaySystem.IsPlayingBack())
            {
                // Without simulating, playback and replays only apply their match launch here;
                // their time advances with the active game below.
                TheReplaySystem.Update(this, 1.0f / 60.0f, false, false);
            }
            else
            {
                // Other recorded playbacks advance here with a fixed 1/60 s step and bSimulate
                // false, in every state; UpdatePlaybackSystem returns at once when a replay is
                // playing.
                UpdatePlaybackSystem(1.0f / 60.0f, false);
            }
            EventTimings.MasterTimings.UpdatePlaybackSystemTimes.RecordEndTime();

            // Transitions between these states go through SetProgramState, from here, from the
            // launch methods and from ExitGame.
            switch (ProgramState)
            {
                case EProgramState.SplashScreen:
                    if (bSplashScreenDisplayed == false)
                    {
                        // Wait for the splash screen texture to be available
                        if (null != ContentStreamer.GetContent<Texture2D>(SplashScreenImageFilename, EContentType.Texture, false))
                        {
                            // The splash screen is pushed only once its texture is available;
                            // SplashScreenVisibleTime starts counting after that.
                            DisplaySplashScreen();
                        }
                    }
                    else
                    {
                        // The delay is important so that the splash screen appears, while we do all the loading! 
                        SplashScreenVisibleTime += deltaTimeUIInput;

                        // needs to be checked till everything is loaded since further stuff is loaded on a per state basis
                        if (IsContentStreamerMultithreaded() || bCharactersLoaded || UpdateCharacterLoading())
                        {
                            // wait for load time to be done AND the splash screen to have been on for long enough so that the player actually "sees" it. 
                            if (!ContentStreamer.IsLoading() && SplashScreenVisibleTime > MinSplashScreenVisibleTime)
                            {
                                // Reached once characters are loaded (or streaming is
                                // multithreaded), the streamer is idle and the splash has shown
                                // for more than MinSplashScreenVisibleTime. The short-circuit
                                // check stops UpdateCharacterLoading from being called again once
                                // bCharactersLoaded is true.
                                LaunchFrontEnd();

                                SetProgramState(EProgramState.FrontEnd);

                                // If the stored progress already has InfernoUnlocked, the UI is
                                // told now; ExitSimulation also tells it after each match.
                                if (DeathmatchGameType.GameProgress.InfernoUnlocked)
                                {
                                    UnlockInfernoBook();
                                }

                                // Open Book for first time players
                                if (DeathmatchGameType.GameProgress.MatchesPlayed == 0)
                                {
                                    // Sent only when the stored progress shows no matches played.
                                    ThreadMessageManager.GetManager().SendMessage(new GenericMessage("FirstTimeUI", null, EThreadID.Simulation, EThreadID.UI, false));
                                }
                            }
                        }
                    }
                    break;

                case EProgramState.FrontEnd:

                    // Nothing below runs until character loading completes, so a pending MapToLoad
                    // also waits.
                    if (!bCharactersLoaded)
                    {
                        if (!UpdateCharacterLoading())
                        {
                            // Wait till characters are loaded since they're displayed in the UI
                            break;
                        }
                    }
                    else if (bUIDoneLoading && !bMultithreadingEnabled && !ContentStreamer.IsLoading())
                    {
                        // Multithreading is turned on once, after characters are loaded, the UI
                        // has reported UIDoneLoading and the streamer is idle. The
                        // EnableMultithreading message can also turn it on directly.
                        TheGameLoop.EnableMultithreading();
                        bMultithreadingEnabled = true;
                    }

                    // A command-line, ini or message-set map skips the menus and launches a local
                    // one-player lobby. EnterLobby moves the state to Lobby, so this branch does
                    // not repeat.
                    if (MapToLoad != null && MapToLoad != "")
                    {
                        GameLaunchParameters gameLaunchParams = new GameLaunchParameters();

                        gameLaunchParams.SessionType = ESessionType.Local;
                        gameLaunchParams.MaxPlayers = ENumPlayers.One;
                        gameLaunchParams.LevelName = MapToLoad;

                        LaunchLobby(gameLaunchParams);
                    }

                    break;

                case EProgramState.Lobby:
                    // Recorded playback and replays skip the lobby UI and load the launch
                    // parameters' level at once; otherwise the lobby waits for a loadarena
                    // message.
                    if (PlaybackSystem.ThePlaybackSystem.IsActive() || (TheReplaySystem != null && TheReplaySystem.IsPlayingBack()))
                    {
                        MapToLoad = LaunchParams.LevelName;
                        LaunchIntoGame(MapToLoad);
                    }
                    
                    break;


                case EProgramState.Launching:
                    // During playback, the match begins as soon as LoadLevel has produced an
                    // arena. TryBeginGame does nothing until then, so this retries every frame.
                    if (PlaybackSystem.ThePlaybackSystem.IsActive() || (TheReplaySystem != null && TheReplaySystem.IsPlayingBack()))
                    {
                        // We must call BeginMatch before the first call to UpdatePlaybackSystem below, this
                        // impacts the playback system's notion of how many frames have been skipped by the time
                        // the first frame is played.
                        TryBeginGame();
                    }
                    else
                    {
                        // if not playing back, wait for control of content streamer
                        ConditionallyNotifyUIOfArenaLoad(deltaTimeUIInput);
                    }

                    break;

                case EProgramState.ActiveGame:
                    // While paused, nothing below runs, but PerformNonSimulationUpdate still does.
                    if (!Paused)
                    {
                        // Debug ticking slows the simulation down a lot while the controller input plays back to simulate a player.
                        GameTime simTickGameTime = currentGameTime;

                        if (bDebugTicking)
                        {
                            DebugTickTimeElapsed += currentGameTime.ElapsedGameTime.Milliseconds;

                            // At most one debug tick per frame; the surplus stays in
                            // DebugTickTimeElapsed.
                            if (DebugTickTimeElapsed >= DebugTickDuration)
                            {
                                DebugTickTimeElapsed -= DebugTickDuration;
                                TimeSpan tickTime = new TimeSpan(DebugTickSimulationTime * TimeSpan.TicksPerMillisecond);
                                GameTime debugTickTime = new GameTime(currentGameTime.TotalGameTime, tickTime);

                                simTickGameTime = debugTickTime;
                            }
                        }

                        EventTimings.MasterTimings.UpdatePlaybackSystemTimes.RecordStartTime();
                        // need to make sure the delta time from sim and this aren't different since we usually have two threads calling into UpdatePlaybackSystem
                        if (TheReplaySystem.IsPlayingBack())
                        {
                            // Relies on TheReplaySystem being non-null, which CreateSimulation
                            // ensures before ActiveGame is entered. Replay time uses
                            // Simulation.GetDeltaTime, while live play uses
                            // GetUnrestrictedDeltaTime.
                            TheReplaySystem.Update(this, Simulation.GetDeltaTime(simTickGameTime), true, false);
                        }
                        else
                        {
                            UpdatePlaybackSystem(Simulation.GetUnrestrictedDeltaTime(simTickGameTime), true);
                        }
                        EventTimings.MasterTimings.UpdatePlaybackSystemTimes.RecordEndTime();

                        if (Simulation != null)
                        {
                            // Input is skipped on the frame the game was unpaused; the simulation
                            // still steps on that frame.
                            if (EPauseChangeStatus.JustUnpaused != PauseChangeStatus)
                            {
                                // We also want to skip getting input on the frame that we enable the buttons again--or we risk getting stuck in a transition state (meleeing)
                                // if the player holds down the button a few frames longer than we pressed the pause
                                ProcessSimulationInput(deltaTimeUIInput);
                            }

                            Simulation.Simulate(simTickGameTime);
                        }

                        // Replays make a third Update call with zero delta after input and
                        // simulation, this time with both of the last two flags true.
                        if (TheReplaySystem != null && TheReplaySystem.IsPlayingBack())
                        {
                            // apply commands after input and sim have ticked so the main thread can process at same time - important since the new camera is visible
                            TheReplaySystem.Update(this, 0.0f, true, true);
                        }
                    }
                    break;

                case EProgramState.Editor:
                    break;
            }

            // Runs in every state, paused or not: scene update, commentary, HUD, drawing and
            // cheats.
            PerformNonSimulationUpdate(currentGameTime);

            // Each pause transition is visible for exactly one frame.
            if (EPauseChangeStatus.JustUnpaused == PauseChangeStatus || EPauseChangeStatus.JustPaused == PauseChangeStatus)
            {
                PauseChangeStatus = EPauseChangeStatus.NoChange;
            }

            swEmptyTimer.Stop();
        }

        private void ConditionallyNotifyUIOfArenaLoad(float deltaTimeUIInput)
        {
            // Nothing is sent until LoadLevel has published LoadingArena and the streamer is idle.
            // While those conditions hold, the message is sent on every call until TryBeginGame
            // clears LoadingArena. The wait for analytics gives up after 10 s of accumulated frame
            // time.
            if (LoadingArena != null && !ContentStreamer.IsLoading())
            {
                // Wait for analytics to process any previous files
                if (!AnalyticsSystem.Get().IsProcessingItems() || ArenaLaunchWaitTime > 10.0f)
                {
                    GenericMessage msg = new GenericMessage("arenaloaded", null, EThreadID.Simulation, EThreadID.UI, false);
                    ThreadMessageManager.GetManager().SendMessage(msg);
                    ArenaLaunchWaitTime = 0.0f;
                    return;
                }
            }

            // Time accumulates on every call that does not send, including frames that are still
            // loading, so a long load can use up the 10 s before analytics is checked.
            // RequestLoadStatus passes 0 and adds nothing.
            ArenaLaunchWaitTime += deltaTimeUIInput;
        }

        private void PerformNonSimulationUpdate(GameTime currentGameTime)
        {
            // Scene time is 0 while paused, so non-simulation effects freeze but still run.
            if (Simulation != null && Simulation.GameScene != null)
            {
                float deltaTimeUIInput = Paused ? 0.0f : Simulation.GetDeltaTime(currentGameTime);
                Simulation.PerformNonSimulationUpdate(deltaTimeUIInput);
            }

            GameWorld world = Simulation != null ? Simulation.TheWorld : null;

            // Update commentary event queue.  Handled here so that commentary
            // passes continue even while paused.
            if (CommentaryMgr != null)
            {
                // Commentary runs on total game seconds rather than the frame delta.
                CommentaryMgr.Update(world, currentGameTime.TotalGameTime.TotalMilliseconds / 1000.0);
            }

            if (Paused)
            {
                // Update time since last pause occurred, so we can adjust the input delay for unpausing
                if (UIInputEnableCountdownTimer != -100.0f)
                {
                    // For example, pausing sets 0.3 s; after about 0.3 s of paused frames,
                    // ResetUserInputState(true) re-enables UI input and the timer returns to -100.
                    UIInputEnableCountdownTimer -= (float)currentGameTime.ElapsedGameTime.TotalSeconds;

                    if (UIInputEnableCountdownTimer <= 0.0f)
                    {
                        ResetUserInputState(true);
                        UIInputEnableCountdownTimer = -100.0f; // reset to arbitrary large value. Note that this fails if delay is set to <= -100.0f
                    }
                }
            }
            else
            {
                UIInputEnableCountdownTimer = -100.0f;
            }

            // world is non-null only when Simulation is non-null, which this dereference relies
            // on.
            if (world != null && Simulation.TheWorld.TheGameType != null)
            {
                Simulation.TheWorld.TheGameType.UpdateHUD(world, EngineGlobalSettings.GraphicsSettings.bShowHUD, Simulation.RoundSimulationTime, currentGameTime.TotalGameTime.TotalMilliseconds / 1000.0, (float)(currentGameTime.ElapsedGameTime.TotalMilliseconds / 1000.0));
            }

            if (Simulation != null)
            {
                Simulation.Draw(currentGameTime);
            }

            CheatManager.GetManager().TickNonSim(world, ((float)currentGameTime.ElapsedGameTime.Milliseconds) / 1000.0f);
        }

        // Check if any settings have been updated and therefore need to be passed on.
        private void CheckOptionsUpdate()
        {
            // Called every frame; returns early outside a match or before the arena exists.
            if (Simulation == null || Simulation.TheWorld == null || Simulation.TheWorld.TheArena == null)
            {
                return;
            }

            // Check if the number of particles was modified and pass it on to the dust manager
            int numOptionedParticles = ((GameGraphicsSettings)EngineGlobalSettings.GraphicsSettings).DustParticleCount;
            // The arena's own count caps the option when it is non-negative. An option of 2000
            // with an arena value of 500 gives 500, and an arena value of -1 leaves 2000.
            int configIniParticles = Simulation.TheWorld.TheArena.Properties.DustParticleCount;
            if (configIniParticles >= 0)
            {
                numOptionedParticles = Math.Min(numOptionedParticles, configIniParticles);
            }

            Simulation.TheWorld.TheArena.SetDustParticleCount(Simulation.TheWorld, numOptionedParticles);
        }

        private void ProcessSimulationInput(float deltaTime)
        {
            WarningTimer.Start("ProcessSimulationInput", 0.1f);
            Simulation.ProcessInput(deltaTime);
            WarningTimer.Stop();
        }

        public override void ProcessInput(GameTime CurrentGameTime, LocalUser user)
        {
            // A user with no gamer is treated as player one, so HUDControllers and
            // ReplayControllers are read at PlayerIndex.One in that case.
            SignedInGamer gamer = user.GetGamer();
            Microsoft.Xna.Framework.PlayerIndex pi = gamer == null ? PlayerIndex.One : gamer.PlayerIndex;

            UserHUDController hudController = HUDControllers[(int)pi];
            if (hudController != null)
            {
                // The HUD drains its queued input and then updates with frame seconds; the replay
                // controller only drains. Either may be null for a slot without a signed-in user.
                hudController.ProcessInputEventQueue();
                hudController.Update(((float)(CurrentGameTime.ElapsedGameTime.Milliseconds) / 1000.0f));
            }

            ReplayController replayCont = ReplayControllers[(int)pi];
            if (replayCont != null)
            {
                replayCont.ProcessInputEventQueue();
            }
        }

        // Send a message to switch to the GUI for title/splashscreen
        private void DisplaySplashScreen()
        {
            // Display the Splash Screen
            UIPushScreenMessage msg = new UIPushScreenMessage(1, "SplashScreen");
            // bSplashScreenDisplayed is set after sending, so SplashScreenVisibleTime starts
            // counting on the next frame.
            ThreadMessageManager.GetManager().SendMessage(msg);
            bSplashScreenDisplayed = true;
        }

        private static void LaunchFrontEnd()
        {
            // Pushed once when the splash state ends; QueueExitGame pushes the same screen with
            // different flags to return from a match.
            UIPushScreenMessage msg = new UIPushScreenMessage(1, "FrontEndMainScreen");
            ThreadMessageManager.GetManager().SendMessage(msg);
        }

        private void AddPlayer(NetworkClient client, NetworkGamer gamer, short playerIndex, CharacterDefinition charDef, AICharacter aiChar)
        {
            // An AI character whose definition differs from charDef is only logged; the player is
            // still added with charDef.
            if (aiChar != null && aiChar.CharDef != charDef)
            {
                Logger.LogFailure("Inconsistent AI character: " + aiChar.CharDef.Name + " != " + charDef.Name);
            }

            LocalUser user = null;
            // Only local humans activate their user. AI players on local gamers leave user null,
            // and their HUD state is not changed here.
            if (gamer.IsLocal && aiChar == null)
            {
                user = LocalUser.ActivateUser(((LocalNetworkGamer)gamer).SignedInGamer);
            }

            // Simulation.AddPlayer returns the Player used below for camera setup.
            Player player = Simulation.AddPlayer(client, gamer, playerIndex, charDef, aiChar, LaunchParams);

            if (aiChar == null)
            {
                // Humans are recorded in CharacterDB and in RelevantPlayersMask; for slot 2, the
                // mask gains bit 1u << 2 = 4.
                CharacterDB.SetChosenCharacter(playerIndex, charDef);
                RelevantPlayersMask |= 1u << playerIndex;
            }

            if (user != null && aiChar == null)
            {
                UserHUDController hudController = user.GetInputReceiver<UserHUDController>();
                if (hudController != null)
                {
                    hudController.GoToState("PlayingState");
                }
            }

            // Players joining an active game need a camera and to join the running round
            if (EProgramState.ActiveGame == ProgramState && player.Fighter != null)
            {
                // Applies only when ProgramState is ActiveGame and the player already has a
                // Fighter; the round is begun only while the game status is Fighting.
                CreatePlayerCamera(player, playerIndex);
                if (Simulation.GetGameStatus() == EGameStatus.Fighting)
                {
                    player.BeginRound(Simulation.TheWorld);
                }
            }
        }

        private void RemovePlayer(int playerIndex)
        {
            // Removes the player by its short slot index. Unlike DisablePlayer, it leaves
            // RelevantPlayersMask and CharacterDB untouched.
            Simulation.RemovePlayer((short)playerIndex);
        }

        private void DisablePlayer(int playerIndex)
        {
            // Clearing the mask bit stops the slot from counting toward the disconnect evaluation;
            // for slot 1 the mask is ANDed with ~2. The slot's chosen character is cleared as
            // well.
            Simulation.DisablePlayer((short)playerIndex);
            RelevantPlayersMask &= ~(1u << playerIndex);
            CharacterDB.SetChosenCharacter(playerIndex, null);
        }

        /// <summary>
        /// This function exists instead of HandlePlayerJoined_App because it is called directly into by the signed-in callback.
        /// </summary>
        /// <param name="gamerIndex">Index of the player just signed in.</param>
        public override void GamerSignedIn(PlayerIndex gamerIndex)
        {
            LocalUser user = LocalUser.GetUser(gamerIndex);
            user.AddInputReceiver(DemoPlaybackManager.ThePlaybackManager);

            int playerIndex = (int)gamerIndex;

            this.HUDControllers[playerIndex] = new UserHUDController(playerIndex);
            // Created disabled. With no simulation it stays disabled; with one, it is enabled
            // unless the game is paused.
            this.HUDControllers[playerIndex].Disable();

            if (Simulation != null)
            {
                this.HUDControllers[playerIndex].SetEnabled(!Paused);

                // Slots beyond the player list keep the HUD's initial state.
                if (playerIndex < Simulation.Players.Count)
                {
                    Player player = Simulation.Players[playerIndex];
                    if (player != null && player.IsEnabledHuman())
                    {
                        this.HUDControllers[playerIndex].GoToState("PlayingState");
                    }
                    else
                    {
                        this.HUDControllers[playerIndex].GoToState("NotPlayingState");
                    }
                }
            }

            user.AddInputReceiver(this.HUDControllers[playerIndex]);

            ReplayControllers[playerIndex] = new ReplayController(this);
            ReplayControllers[playerIndex].Disable();
            user.AddInputReceiver(ReplayControllers[playerIndex]);
            
            user.VerifyIntegrity();

            // Update UI
            GenericMessage msg2 = new GenericMessage("AddUIUser", user, EThreadID.Simulation, EThreadID.UI, false);
            ThreadMessageManager.GetManager().SendMessage(msg2);

            InformUIOfActivePlayers();
        }

        /// <summary>
        /// This function exists instead of HandlePlayerJoined_App because it is called directly into by the signed-in callback.
        /// </summary>
        /// <param name="gamerIndex">Index of the player just signed out.</param>
        public override void GamerSignedOut(PlayerIndex gamerIndex)
        {
            // Mirrors GamerSignedIn: every HUD and replay receiver of the user is removed and the
            // slots are nulled before the UI is told.
            LocalUser user = LocalUser.GetUser(gamerIndex);
            user.RemoveInputReceiver(DemoPlaybackManager.ThePlaybackManager);

            user.RemoveInputReceivers(typeof(UserHUDController));
            int playerIndex = (int)gamerIndex;
            this.HUDControllers[playerIndex] = null;

            user.RemoveInputReceivers(typeof(ReplayController));
            if (ReplayControllers[playerIndex] != null)
            {
                ReplayControllers[playerIndex].Disable();
                ReplayControllers[playerIndex] = null;
            }

            user.VerifyIntegrity();

            // Update UI
            GenericMessage msg2 = new GenericMessage("RemoveUIUser", user, EThreadID.Simulation, EThreadID.UI, false);
            ThreadMessageManager.GetManager().SendMessage(msg2);

            InformUIOfActivePlayers();
        }

        public override void GamerJoined(NetworkClient client, NetworkGamer gamer)
        {
            // Only the local host's client adds players here. The joiner gets
            // NextPlayerIDToAssign, which is then incremented. LaunchParams must already be set,
            // as LaunchLobby does before CreateSession triggers this callback.
            if (client.IsLocal && client.IsHost)
            {
                if (LaunchParams.GameType == EGameType.OldCampaign)
                {
                    AddPlayer(client, gamer, NextPlayerIDToAssign, DefaultSinglePlayerCharDef.Asset, null);
                }
                else
                {
                    // Non-campaign joiners start with the first definition in
                    // StickmanMultiplayerCharDefs.
                    AddPlayer(client, gamer, NextPlayerIDToAssign, StickmanMultiplayerCharDefs.Asset.Assets[0], null);
                }

                ++NextPlayerIDToAssign;
            }
        }

        /// <summary>
        /// Takes no action; CheckDisconnectedActivePlayerCount notices a departed local user each
        /// tick through OwningUser.IsActive.
        /// </summary>
        public override void GamerLeft(NetworkClient client, NetworkGamer gamer)
        {
        }

        private void CheckDisconnectedActivePlayerCount()
        {
            // Example with humans in slots 0 and 1: RelevantPlayersMask is 3. If slot 1's user
            // drops, the current mask is 1, the evaluation is invalid and the disconnected mask is
            // 3 & ~1 = 2, which is relevant, so the game pauses and the disconnect screen is
            // pushed. On the next tick the previous mask is already 1, so nothing is pushed again.
            // When slot 1 returns, the current mask is 3 again; it equals the relevant mask and
            // differs from the stored 1, so the screen is popped.
            if (Simulation == null)
                return;

            uint prevConnectedActivePlayersMask = ConnectedActivePlayersMask;

            uint currentConnectedActivePlayersMask = 0;
            DynamicArray<Player> players = Simulation.Players;

            for (int i = 0; i < players.Count; ++i)
            {
                Player player = players[i];
                if (player != null && player.Fighter != null)
                {
                    // if the player is active, set that bit
                    if (player.OwningUser.IsActive() && player.IsEnabledHuman())
                    {
                        Fighter pf = player.Fighter;

                        if (pf != null)
                        {
                            // A slot's bit is set only when its player is an enabled human with an
                            // active user and a fighter.
                            currentConnectedActivePlayersMask |= ((uint)1) << i;
                        }
                    }
                }
            }

            // Valid when every slot that has been seen connected is connected now.
            bool isEvaluationValid = (currentConnectedActivePlayersMask == RelevantPlayersMask);

            uint disconnectedActivePlayersMask = prevConnectedActivePlayersMask & ~currentConnectedActivePlayersMask;
            bool isDisconnectOrQuitPlayerEvaluating = 0 != (disconnectedActivePlayersMask & RelevantPlayersMask);
            // Assumes Simulation.TheWorld exists whenever Simulation does.
            ReplaySystem ReplaySystemPtr = Simulation.TheWorld.TheReplaySystem;

            if (isEvaluationValid)
            {
                if (currentConnectedActivePlayersMask != ConnectedActivePlayersMask)
                {
                    UIPopScreenMessage popMsg = new UIPopScreenMessage(1, "ControllerDisconnectedPauseScreen", true, false);
                    ThreadMessageManager.GetManager().SendMessage(popMsg);
                }
            }
            else if (isDisconnectOrQuitPlayerEvaluating)
            {
                // The pause screen appears when recording, when the world has no replay system, or
                // when nobody is connected; a replay with someone still connected plays on.
                if (ReplaySystemPtr == null || EReplayMode.Record == ReplaySystemPtr.InitialMode || currentConnectedActivePlayersMask == 0)
                {
                    GameType gameType = Simulation.TheWorld.TheGameType;

                    if (gameType != null && gameType.IsRoundActive())
                    {
                        // Pauses only while a round is active; the disconnect screen is pushed
                        // either way.
                        PeformPauseAction(EPauseAction.Pause);
                    }

                    UIPushScreenMessage pushMsg = new UIPushScreenMessage(1, "ControllerDisconnectedPauseScreen", false, false, false, true, null);
                    ThreadMessageManager.GetManager().SendMessage(pushMsg);
                }
            }

            // Saved for the next tick's comparison. Bits are then added to RelevantPlayersMask,
            // but never removed here.
            ConnectedActivePlayersMask = currentConnectedActivePlayersMask;

            // Once an user/player index has been connected, it is eligible for the valid evaluation (player alive) check
            // so that disconnect/quit can further disqualify it to allow the games to evaluate.  If players disconnect
            // when there is another 'relevant' player still alive, then that game is not able to be evaluated (pause/wait
            // until a player dies or disconnected)
            RelevantPlayersMask |= currentConnectedActivePlayersMask;
        }

        private void RemovePlayersForInactiveUsers()
        {
            // Handles the RemoveLoggedOutPlayers message. Humans with fighters whose user is no
            // longer active are disabled through DisablePlayer, which also clears their mask bit
            // and chosen character.
            if (Simulation == null)
                return;

            var players = Simulation.Players;

            for (int i = 0; i < players.Count; ++i)
            {
                Player player = players[i];
                if (player != null && player.Fighter != null && !player.OwningUser.IsActive() && !player.IsAI())
                {
                    DisablePlayer(i);
                }
            }
        }

        private void CorrectAIHUDControllerState()
        {
            if (Simulation == null || Simulation.Players == null)
                return;

            // For enabled AI players in slots whose user is active, the slot's HUD is forced to
            // NotPlayingState each tick; the call is skipped when the HUD is already in that
            // state.
            for (int i = 0; i < Simulation.Players.Count; ++i)
            {
                Player player = Simulation.Players[i];
                if (player != null && player.bEnabled && player.OwningUser.IsActive() && player.IsAI())
                {
                    if (HUDControllers.Length > i && HUDControllers[i] != null && !HUDControllers[i].IsInState("NotPlayingState"))
                    {
                        HUDControllers[i].GoToState("NotPlayingState");
                    }
                }
            }
        }

        // Needs to be called since rumble settings are stored statically and need to be based on whether
        // a player is associated with a non-AI character or not.
        private void UpdateRumbleEnabling()
        {
            // Covers four controller slots. With a simulation, rumble follows whether the slot's
            // HUD is in PlayingState; without one, it follows whether the slot has a chosen
            // character. Slots without a HUD controller get rumble off, and SetEnabled is called
            // only when the value changes.
            for (int i = 0; i < 4; ++i)
            {
                bool rumbleEnabled = RumbleManager.IsEnabled(i);

                bool bRumblePlayerIndex = false;
                if (i < HUDControllers.Length && HUDControllers[i] != null)
                {
                    if (Simulation != null)
                        bRumblePlayerIndex = HUDControllers[i].IsInState("PlayingState");
                    else
                        bRumblePlayerIndex = (null != CharacterDB) && (null != CharacterDB.GetChosenCharacter(i));
                }

                if (rumbleEnabled != bRumblePlayerIndex)
                {
                    RumbleManager.SetEnabled(i, bRumblePlayerIndex);
                }
            }
        }

        /// <summary>
        /// This game code starts and waits on no asynchronous tasks of its own; these three
        /// overrides are empty.
        /// </summary>
        public override void BeginAsynchTasks(GameTime CurrentGameTime)
        {
        }

        public override void WaitPreSimulationAsynchTasks()
        {
        }

        public override void WaitSimulationConcurrentAsynchTasks()
        {
        }

        public bool ProcessThreadMessages()
        {
            // Drains the threaded queue through ProcessMessage and returns whatever
            // ProcessMessages reports.
            return ThreadMessage.ProcessMessages(ThreadedMessageQueue.Q, ProcessMessageDelegate);
        }

        private bool ProcessMessage(ThreadMessage msg)
        {
            // Returns true when the message was handled. Unknown SetKeyValue keys return false,
            // and unmatched message types fall through to the base handler.
            switch (msg.MessageType)
            {
                case (int)EThreadMessageClassID.SetKeyValue:
                    SetKeyValueMessage svMsg = (SetKeyValueMessage)msg;
                    return SetKeyValuePair(svMsg.Key, svMsg.Value);
                case (int)EThreadMessageClassID.Pause:
                    // Pause requests are honoured only while the game status is Fighting; at other
                    // times they are consumed and ignored.
                    if (Simulation != null && Simulation.TheWorld.TheGameType != null
                        && (EGameStatus.Fighting == Simulation.TheWorld.TheGameType.GetGameStatus()))
                    {
                        HandlePauseMessage((PauseMessage)msg);
                    }
                    return true;
                // GameLaunch starts the lobby, and GameBegin starts the match once the arena has
                // loaded; both come from the UI.
                case (int)EThreadMessageTypes.GameLaunch:
                    LaunchLobby(((UILaunchGameMessage)msg).LaunchParams);
                    return true;
                case (int)EThreadMessageTypes.GameBegin:
                    TryBeginGame();
                    return true;
                case (int)EThreadMessageClassID.ExitProgram:
                    ExitProgram();
                    return true;
                case (int)EThreadMessageTypes.UIExitGame:
                    QueueExitGame();
                    return true;
                case (int)EThreadMessageTypes.UIKillPlayer:
                    KillPlayer((UIKillPlayerMessage)msg);
                    return true;
                case (int)EThreadMessageTypes.ArenaCompleted:
                    HandleArenaCompletedMessage((ArenaCompletedMessage)msg);
                    return true;
                case (int)EThreadMessageClassID.Generic:
                    return HandleGenericMessage((GenericMessage)msg);
                case (int)EThreadMessageTypes.StartPlayback:
                    return HandleStartPlaybackMessage((StartPlaybackMessage)msg);
            }

            return base.HandleMessage(msg);
        }

        private void KillPlayer(UIKillPlayerMessage msg)
        {
            // Pop all game pause menus
            UIPopScreenMessage msgPopScreens = new UIPopScreenMessage(1, true, false);
            // Pops the game's pause menus first, then kills the player and unpauses through Paused
            // so that the simulation resumes.
            ThreadMessageManager.GetManager().SendMessage(msgPopScreens);

            Simulation.KillPlayer(msg.PlayerToKill, msg.bRestartArena);
            Paused = false;
        }

        private void ExitProgram()
        {
            // Waits 100 ms before asking the game object to exit the program.
            System.Threading.Thread.Sleep(100);
            ((InversionGame)(TheGameLoop.TheGame)).ExitProgram();
        }

        private bool SetKeyValuePair(string key, string value)
        {
            // Only the MapToLoad key is recognised; any other key returns false.
            if (key == "MapToLoad")
            {
                MapToLoad = value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Set on the calling thread before the load and cleared by TryBeginGame; it holds the path
        /// used for the arena name and for SetArena.
        /// </summary>
        string LoadingArenaFilename = null;
        /// <summary>
        /// Written only after the memory barrier, once loading and the score-puck content request
        /// are done. TryBeginGame and ConditionallyNotifyUIOfArenaLoad test it for null.
        /// </summary>
        Arena LoadingArena = null;

        /// <summary>
        /// The object parameter matches ThreadPool's WaitCallback, so the same method runs on a
        /// pool thread from AsyncLoadLevel or directly from LaunchIntoGame.
        /// </summary>
        private void LoadLevel(object levelFilename)
        {
            LoadingArenaFilename = (string)levelFilename;
            Arena arena = ArenaSaveLoad.LoadArena((string)levelFilename, true);
            LoadScorePuckAssets(); 
            
            // Ensure threads sync.            
            Thread.MemoryBarrier();
            LoadingArena = arena;

            // Don't leave any log messages unflushed since the level is going to begin loading.
            Logger.Flush();
        }

        public static void LoadScorePuckAssets()
        {
            ContentStreamer.LoadContent("Characters/CharacterPucks", EContentType.Texture);
        }

        private void AsyncLoadLevel(string levelFilename)
        {
            LoadingArenaFilename = levelFilename;
            // The filename is stored before the work item is queued, so it is set even while the
            // worker is still loading and LoadingArena is null.
            ThreadPool.QueueUserWorkItem(LoadLevel, levelFilename);
        }

        private void SetProgramState(EProgramState state)
        {
            ProgramState = state;
            GenericMessage msg = new GenericMessage("ProgramState", state, EThreadID.Simulation, EThreadID.UI, false);
            ThreadMessageManager.GetManager().SendMessage(msg);
        }

        public void LaunchLobby(GameLaunchParameters launchParams)
        {
            // Stores the parameters as the current launch. GameOptions is a static setting, so the
            // launch's options become global for the match.
            LaunchParams = launchParams;

            GameGlobalSettings.GameOptions = launchParams.GameOptions;  // add options from menu into this option structure

            // Unpausing through the property also resumes any leftover simulation.
            Paused = false;

            if (!PlaybackSystem.ThePlaybackSystem.IsActive())
            {
                if (null == TheReplaySystem || !TheReplaySystem.IsPlayingBack())
                {
                    // Demo mode is turned off only for live launches, not for playback or replays.
                    DemoPlaybackManager.ThePlaybackManager.DisableDemoMode();
                }                
            }

            var sessionParams = new SessionCreationParameters();
            // Converted by name between the two enums, so every ESessionType name must also exist
            // in NetworkSessionType or Enum.Parse throws ArgumentException.
            sessionParams.SessionType = (NetworkSessionType)Enum.Parse(typeof(NetworkSessionType), launchParams.SessionType.ToString());
            // MaxLocalGamers is the enum value plus one, and MaxGamers is at least 4.
            // HandleLaunchGamePlaybackEvent stores a recorded count minus one, so a count of 2 is
            // stored as 1, giving MaxLocalGamers 2 and MaxGamers 4.
            sessionParams.MaxGamers = Math.Max((int)launchParams.MaxPlayers + 1, 4);
            sessionParams.MaxLocalGamers = (int)launchParams.MaxPlayers + 1;
            sessionParams.PrivateGamerSlots = 0;
            sessionParams.SessionProperties = null;

            SignedInGamer gamer = null;
            LocalUser user = LocalUser.GetUser(PlayerIndex.One);
            if (user != null)
            {
                gamer = user.GetGamer();
            }

            bool bIsSignedIn = null != gamer;
            // Host Online Game - Verify user is signed in.
            if (!bIsSignedIn && sessionParams.SessionType != NetworkSessionType.Local)
            {
                // Non-local sessions need a gamer signed in on player one; otherwise the sign-in
                // screen is pushed and neither a session nor the lobby is entered.
                UIPushScreenMessage pushMsg = new UIPushScreenMessage(1, "MustBeSignedInForNetworkScreen");
                ThreadMessageManager.GetManager().SendMessage(pushMsg);
                return;
            }

            // Networking session calls player's GamerJoined callback, which adds the gamer to the simulation.
            WarningTimer.Start("CreateSession;", 0.100f);
            Session = TheGameLoop.CreateSession(sessionParams);
            WarningTimer.Stop();

            if (!PlaybackSystem.ThePlaybackSystem.IsActive() && !(TheReplaySystem != null && TheReplaySystem.IsPlayingBack()))
            {
                // Display the controls loading screen.
                string controlsScreenStr = EGameType.CaptureTheFlag == launchParams.GameType ? "CTFLoadingScreen" : "ControlsLoadingScreen";

                // Screen choice for live launches: the voting screen when voting is enabled;
                // otherwise the CTF or general controls loading screen. That is replaced by the
                // mutators screen for a non-campaign launch with no metagame, after more than 10
                // matches, when NonDeterministicRand(100) returns less than 20.
                if (IsTwitchVotingEnabled())
                {
                    controlsScreenStr = "MutatorVotingScreen";
                }
                else if (!launchParams.bCampaign && MetagameData == null && DeathmatchGameType.GameProgress.MatchesPlayed > 10 && MiscMath.NonDeterministicRand(100) < 20)
                {
                    controlsScreenStr = "MutatorsScreen";
                }


                UIPushScreenMessage pushMsg = new UIPushScreenMessage(1, controlsScreenStr, false, false, false, true, true);
                ThreadMessageManager.GetManager().SendMessage(pushMsg);
                GameUtils.SetUIInputEnable(true);

                // A new GameLaunchParameters built from LaunchParams is sent, so the UI does not
                // receive the instance this class keeps using.
                GameLaunchParameters copyLaunchParams = new GameLaunchParameters(LaunchParams);

                GenericMessage launchParamMsg = new GenericMessage("GameLaunchParameters", copyLaunchParams, EThreadID.Simulation, EThreadID.UI, false);
                ThreadMessageManager.GetManager().SendMessage(launchParamMsg);
            }

            // Entered for live and recorded launches alike; playback then moves on from Lobby on
            // the next frame.
            EnterLobby();
        }

        private void EnterLobby()
        {
            // Reset here in case the last thing that was connected didn't disconnect the players cleanly--
            // in theory we shouldn't need to do this 
            AssignedAICharacters = new AICharacter[4];

            // The UI gets the player list before the Lobby state change is sent.
            InformUIOfActivePlayers();

            SetProgramState(EProgramState.Lobby);

            // UI input is enabled, and any HUD whose slot has no player in the current simulation
            // goes to NotPlayingState.
            ResetUserInputState(true);
        }

        private void LaunchIntoGame(string levelName)
        {
            PrintMemoryStatistics("LaunchIntoGame() - begin: " + levelName);

            // Launching is set first, so from the next frame the state machine waits for the
            // arena, even when loading happens in place below.
            SetProgramState(EProgramState.Launching);

            if (levelName == null || "" == levelName)
            {
                // An empty name falls back to the command-line or ini map, then to the first arena
                // for the game type.
                levelName = GetDefaultMap();
            }

            if (TheGameLoop.IsTaskMultithreaded(GameLoop.EAsyncTask.UpdateGameStateTask))
            {
                // The pool thread is used only when the update task is multithreaded; otherwise
                // the load blocks this frame.
                AsyncLoadLevel(levelName);
            }
            else
            {
                LoadLevel(levelName);
            }
            // Clearing it stops the FrontEnd state from launching the same map again after the
            // match.
            MapToLoad = "";

            PrintMemoryStatistics("LaunchIntoGame() - end: " + levelName);
        }

        private void TryBeginGame()
        {
            // Called from the GameBegin message and on each Launching frame of a playback; it does
            // nothing until LoadLevel has published an arena.
            if (LoadingArena != null)
            {
                PrintMemoryStatistics("TryBeginGame() - start");

                CreateSimulation(LoadingArena, LoadingArenaFilename); 
                // Cleared straight after use, so later calls do not build a second simulation from
                // the same arena.
                LoadingArenaFilename = null;
                LoadingArena = null; 

                // The game simulation will post-load loaded game
                PostLoadObjects();

                ContentStreamer.FlushAllThreads();

                PrintMemoryStatistics("TryBeginGame() - after content streaming flush");

                // Don't leave any log messages unflushed since the game is going active.
                Logger.Flush();

                // Force garbage collection so that we do not suffer hitch during simulation!
                GC.Collect();

                // Logs are flushed and garbage is collected before the match starts;
                // StartSimulation then moves to ActiveGame.
                StartSimulation();
            }
        }

        private void CreateSimulation(Arena arena, string arenaFilename)
        {
            WarningTimer.Start("new Inversion2DGameSimulation();", 0.100f);
            // Any earlier simulation is exited first. A replay system is kept if one exists, for
            // example from StartReplay or a playback launch event.
            ExitSimulation();
            if (TheReplaySystem == null)
                TheReplaySystem = new InversionGameReplaySystem(EReplayMode.Record);

            // The arena name is the file name without its extension, so ../Arenas/Temple.inv gives
            // Temple; it is used for the simulation and for analytics.
            string arenaName = Path.GetFileNameWithoutExtension(arenaFilename);
            // GetPlayerTeams fills in default teams if none were sent.
            Simulation = new Inversion2DGameSimulation(1, arenaName, TheReplaySystem, GetPlayerTeams(), arena.Name + " Simulation");
            Simulation.TheWorld.AIBotDifficulty = AIBotDifficulty;
            SetCustomControls(Simulation);
            if (AnalyticsSystem.IsRecordingEnabled())
            {
                AnalyticsSystem.OnGameplayStart(arenaName);
            }
            GameAnalytics.BeginNewRound();
            // SetGameLogic and the commentary hookup follow SetArena, and the commentary manager
            // is given to the game type that SetGameLogic created.
            Simulation.SetArena(arena, arenaFilename);
            WarningTimer.Stop();

            SetGameLogic();

            Simulation.TheWorld.TheCommentaryMgr = CommentaryMgr;
            Simulation.TheWorld.TheGameType.SetCommentaryManager(CommentaryMgr);
        }

        private void SetCustomControls(Inversion2DGameSimulation sim)
        {
            sim.SetCustomControls(((InversionGame)(TheGameLoop.TheGame)).CustomControlsStateMachineArchetype);
        }

        private bool GetPlayerCharacter(PlayerIndex playerIndex, CharacterSelectionDatabase matchCharDB, out CharacterDefinition charDef, out AICharacter aiChar)
        {
            // Both outputs start null. The result is true when the slot should get a player, and
            // false for an empty slot or a human slot whose user is not active.
            charDef = null;
            aiChar = null;

            // AI selection is skipped while a replay plays back, so replay slots use the recorded
            // selections through GetPlayerCharacterDefinition.
            if (Simulation == null || !Simulation.TheWorld.TheReplaySystem.IsPlayingBack())
            {
                // Metagame data decides AI first. If it declines, a slot counted as AI reuses the
                // AI already chosen for it, or picks a random one and caches it in
                // AssignedAICharacters until EnterLobby or ExitGame resets the array.
                if (MetagameData != null && MetagameData.GetAICharacter((int)playerIndex, AICharacters, out aiChar))
                {
                    if (aiChar != null)
                    {
                        charDef = aiChar.CharDef;
                    }
                }
                else if (IsAICharacter((int)playerIndex))
                {
                    aiChar = AssignedAICharacters[(int)playerIndex];
                    if (aiChar == null)
                    {
                        aiChar = GetRandomAICharacter((int)playerIndex, matchCharDB);
                        AssignedAICharacters[(int)playerIndex] = aiChar;
                    }
                    charDef = aiChar.CharDef;
                }
            }

            // Use default character definition it if hasn't been selected
            if (charDef == null)
            {
                // Human slots, and AI slots with no definition, take the chosen or default
                // definition for the slot.
                charDef = GetPlayerCharacterDefinition(LaunchParams, (int)playerIndex);
            }

            // The choice, null included, is written into matchCharDB, so the predicates used for
            // later slots see it.
            matchCharDB.SetChosenCharacter((int)playerIndex, charDef);

            if (charDef == null)
            {
                // No player/character for this index, skip
                return false;
            }

            // check that the user is signed in, unless this is an AI character
            LocalUser user = LocalUser.GetUser(playerIndex);
            // AI characters are added regardless of sign-in; human slots need an active user.
            if (user == null || !user.IsActive())
            {
                if (aiChar == null)
                {
                    return false;
                }
            }
            return true;
        }

        private void StartSimulation()
        {
            // Cleared before players are added, so only this match's humans become relevant.
            RelevantPlayersMask = 0;
            SetProgramState(EProgramState.ActiveGame);

            // Create player with selected characters - need to ensure one exists
            for (int i = 0; i < Simulation.Players.Count; ++i)
            {
                // Players that already exist, such as one added by GamerJoined, get the campaign
                // default or the first multiplayer definition.
                if (Simulation.Players[i] != null)
                {
                    if (LaunchParams.GameType == EGameType.OldCampaign)
                    {
                        Simulation.Players[i].CharacterDef = DefaultSinglePlayerCharDef;
                    }
                    else if (LaunchParams.GameType != EGameType.OldCampaign)
                    {
                        Simulation.Players[i].CharacterDef = StickmanMultiplayerCharDefs.Asset.Assets[0];
                    }
                }
            }

            // make a copy of the current state of the character database.  over the course
            //  of this method we will unilaterally decide on character choices and for the purposes
            //   of ensuring no dups and unique colors we need to update the copy below
            CharacterSelectionDatabase tempDB = new CharacterSelectionDatabase(CharacterDB.PlayableCharacters);
            // The copy starts from the human selections. GetPlayerCharacter writes AI picks into
            // it, so CharacterDB keeps only what the players chose.
            tempDB.ChosenCharacters = CharacterDB.CopyChosenCharacters();

            // for each player:
            for (PlayerIndex playerIndex = PlayerIndex.One; playerIndex <= PlayerIndex.Four; ++playerIndex)
            {
                // Slots are visited in order from One to Four, so picks for lower slots constrain
                // the random AI choices for later ones.
                CharacterDefinition charDef;
                AICharacter aiChar;
                if (!GetPlayerCharacter(playerIndex, tempDB, out charDef, out aiChar))
                {
                    continue;
                }

                LocalNetworkGamer gamer = LocalNetworkGamer.FindOrCreateGamer(playerIndex);

                // The slot index also serves as the player ID passed to the simulation.
                AddPlayer(TheGameLoop.GetLocalClient(), gamer, (short)playerIndex, charDef, aiChar);
            }

            // If no slot produced a player, a keyboard player is still created so the match has
            // one.
            if (Simulation.Players.Count == 0)
            {
                // Creating keyboard player on player four so if someone signs in to the controller for player one, we don't press all the keys as if we're playing
                PlayerIndex keyBoardPlayerIndex = EngineGlobalSettings.HasCommandLineArg("-keyboardPlayerOne") ? PlayerIndex.One : PlayerIndex.Four;
                // Uses the fixed per-slot mapping; for example, slot Four in a free-for-all gets
                // the first entry of HorusCharDefs.
                CharacterDefinition charDef = GetPlayerCharacterDefinition_Old(LaunchParams, keyBoardPlayerIndex);
                LocalNetworkGamer gamer = LocalNetworkGamer.FindOrCreateGamer(keyBoardPlayerIndex);

                AddPlayer(TheGameLoop.GetLocalClient(), gamer, (short)keyBoardPlayerIndex, charDef, null);
            }

            // UI input is disabled for the match, and the HUDs of slots without a player go to
            // NotPlayingState.
            ResetUserInputState(false);

            // The HUD takes no input in a playback that input ends: a demo playback of a replay (.rpl)
            // as well, or its pause would take the key that ends it.
            bool bReplayHUD = (PlaybackSystem.ThePlaybackSystem.IsActive() && PlaybackSystem.ThePlaybackSystem.ShouldExitOnInput()) ||
                (TheReplaySystem.IsPlayingBack() && DemoPlaybackManager.ThePlaybackManager.IsPlayingDemoModePlayback());
            // HUD input is off in playback that exits on input and in demo-mode replays, and on in
            // every other case.
            foreach (UserHUDController hud in this.HUDControllers)
            {
                if (hud != null)
                {
                    hud.SetEnabled(!bReplayHUD);
                }
            }

            // Fighters, cameras and the simulation's match start happen in BeginMatch, after all
            // players exist.
            BeginMatch();

            // The UI learns the final players, AI included, before GameStarted is sent.
            InformUIOfActivePlayers();
            StringHelpers.InitializeStringBuilders();

            GenericMessage msg = new GenericMessage("GameStarted", null, EThreadID.Simulation, EThreadID.UI, false);
            ThreadMessageManager.GetManager().SendMessage(msg);
        }

        private void BeginMatch()
        {
            // The launch record is written before seeds are chosen, so it carries the seed value
            // current at that moment.
            WriteGameLaunchToRecord();
            // make sure that we sync if replaying - the random will sync up after the recording's first random call
            //  can't use static calls on this since replaying the first one will skip a random number
            if (!TheReplaySystem.IsPlayingBack() &&
                (PlaybackSystem.ThePlaybackSystem == null || !PlaybackSystem.ThePlaybackSystem.IsActive()))
            {
                // Live matches get new seeds. Recorded playback and replays skip ChooseRandomSeeds
                // and reinitialise the generators instead, keeping any seed a playback launch
                // event has set.
                MiscMath.ChooseRandomSeeds();
            }
            else
            {
                // the random seed might be changing - we just rechose it, but many components
                //  got initialized with the previous seed. since the system random will reset 
                //  to 0, we need to reinit those too
                MiscMath.InitRandomNumberGenerators();
            }

            Simulation.CreatePlayerFighters(LaunchParams);

            // We have to do this after CreateFighters because the new Action RPG Fighter components need to find a useful character def
            CreatePlayerCameras();

            Simulation.BeginMatch();
        }

        private void WriteGameLaunchToRecord()
        {
            // Builds the metric in the format HandleLaunchGamePlaybackEvent parses back, for
            // example
            // GameType:Deathmatch,Level:../Temple.inv,DeterministicRandomSeed:42,Characters:a.xml;;c.xml;
            // Entries follow slot order, and an empty slot leaves an empty entry between
            // semicolons.
            var metricStr = StringHelpers.BorrowStringBuilder("Game:Match:Launch");

            var fullmetricStr = StringHelpers.BorrowStringBuilder();
            fullmetricStr.AppendFormat("GameType:{0},Level:{1},DeterministicRandomSeed:{2}", LaunchParams.GameType, Simulation.ArenaFilename, MiscMath.DeterministicRandomSeed);
            fullmetricStr.AppendFormat(",Characters:");
            for (int i = 0; i < CharacterDB.ChosenCharacters.Count; ++i)
            {
                CharacterDefinition charDef = CharacterDB.GetChosenCharacter(i);
                String charDefPath = charDef != null ? charDef.AssetPath : "";
                fullmetricStr.Append(charDefPath);
                if (i < CharacterDB.ChosenCharacters.Count - 1)
                {
                    fullmetricStr.Append(';');
                }
            }
            AnalyticsSystem.RecordMetrics(metricStr, (int)LaunchParams.GameType, 0.0f, fullmetricStr);
        }

        private void ResetUserInputState(bool bUIInputEnabled)
        {
            // Each of the four slots that has a user is visited. The UI input handler follows
            // bUIInputEnabled, and the HUD goes to NotPlayingState when the current simulation has
            // no player at that index.
            for (PlayerIndex playerIndex = PlayerIndex.One; playerIndex <= PlayerIndex.Four; ++playerIndex)
            {
                LocalUser user = LocalUser.GetUser(playerIndex);
                if (user != null)
                {
                    UserInterfaceInputHandler uiInputHandler = user.GetInputReceiver<UserInterfaceInputHandler>();
                    if (uiInputHandler != null)
                    {
                        uiInputHandler.SetEnabled(bUIInputEnabled);
                    }

                    UserHUDController hudController = user.GetInputReceiver<UserHUDController>();
                    if (hudController != null)
                    {
                        bool bHasPlayer = false;
                        if (Simulation != null && Simulation.Players.Count > (int)playerIndex)
                        {
                            Player player = Simulation.Players[(int)playerIndex];
                            if (player != null)
                            {
                                bHasPlayer = true;
                            }
                        }

                        if (!bHasPlayer)
                        {
                            hudController.GoToState("NotPlayingState");
                        }
                    }
                }
            }
        }

        public void QueueExitGame()
        {
            // UpdateBotCount runs while the simulation still exists and sends the recounted
            // AIBotCount to the UI.
            UpdateBotCount();

            InformUIOfActivePlayers();

            // Clear any lingering screens, so we don't get sucked back into the same match again.
            UIPushScreenMessage pushMsg = new UIPushScreenMessage(1, "FrontEndMainScreen", true, true, true, true, null);
            ThreadMessageManager.GetManager().SendMessage(pushMsg);

            // Then push the appropriate final screen to return to the user
            if (EReplayMode.Replay == TheReplaySystem.InitialMode)
            {
                // Replays return to the opened book. Other launches push their host or campaign
                // menu and a level preview, and OldCampaign has no menu.
                GenericMessage openMsg = new GenericMessage("OpenBook", "paperbound", EThreadID.Simulation, EThreadID.UI, false);
                ThreadMessageManager.GetManager().SendMessage(openMsg);
            }
            else
            {
                // GetLaunchGameMenuName throws for any game type it does not list.
                string menuName = GetLaunchGameMenuName(LaunchParams);
                if (menuName != null)
                {
                    pushMsg = new UIPushScreenMessage(1, menuName, false, false, true, true, null);
                    ThreadMessageManager.GetManager().SendMessage(pushMsg);

                    GenericMessage previewMsg = new GenericMessage("PushLevelPreviewScreen", null, EThreadID.Simulation, EThreadID.UI, false);
                    ThreadMessageManager.GetManager().SendMessage(previewMsg);
                }
            }

            GenericMessage msg = new GenericMessage("GameExiting", null, EThreadID.Simulation, EThreadID.UI, false);
            ThreadMessageManager.GetManager().SendMessage(msg);


            // Starts a 1 s countdown unless a shorter one is already running: 0 becomes 1, 0.4
            // stays 0.4, and 3 becomes 1.
            if (0.0f == ExitGameCountdownTimer || ExitGameCountdownTimer > 1.0f)
            {
                ExitGameCountdownTimer = 1.0f;
            }

            // Don't pause replays, they proceed without any input until the exit
            if (!TheReplaySystem.IsPlayingBack())
            {
                // Live matches pause while the countdown runs; replays keep playing until
                // ExitGame. TheReplaySystem is expected to be non-null here, as during any match.
                Paused = true;
            }
        }

        public void ExitGame()
        {
            // Also called directly when the countdown ends. The steps run in order: front-end
            // state, HUDs disabled, session ended, simulation exited, then input and playback
            // reset.
            ExitGameCountdownTimer = 0.0f;
            SetProgramState(EProgramState.FrontEnd);

            // Disable the HUD controllers until we have an active simulation
            foreach(UserHUDController hudController in this.HUDControllers)
            {
                if (hudController != null)
                {
                    hudController.Disable();
                }
            }

            TheGameLoop.EndSession();
            ExitSimulation();
            bPaused = false;
            RelevantPlayersMask = 0;

            GameUtils.SetUIInputEnable(true);
            GameUtils.SetReplayControllerEnable(null, 0);

            // With -demomode, the playback manager re-enters demo mode after each match.
            if (EngineGlobalSettings.HasCommandLineArg("-demomode"))
            {
                DemoPlaybackManager.ThePlaybackManager.EnableDemoMode();
            }

            PlaybackSystem.ThePlaybackSystem.Deactivate();

            ResetUserInputState(true);

            // Dropped so that CreateSimulation makes a fresh Record-mode system for the next
            // match.
            TheReplaySystem = null;
            // Cached AI picks are cleared so the next match chooses its AI characters again.
            AssignedAICharacters = new AICharacter[4];

            GenericMessage msg = new GenericMessage("GameExited", null, EThreadID.Simulation, EThreadID.UI, false);
            ThreadMessageManager.GetManager().SendMessage(msg);

        }

        private void ExitSimulation()
        {
            // Returns at once without a simulation, so CreateSimulation, ExitGame and Exit can all
            // call it.
            if (Simulation == null)
                return;

            // The bot count and the UI player list are taken before Exit clears the simulation's
            // players.
            UpdateBotCount();

            // Must be before Exit is called since Exit nulls out this.Players.
            InformUIOfActivePlayers();

            Simulation.Exit();
            Simulation = null;

            if (AnalyticsSystem.IsRecordingEnabled())
            {
                AnalyticsSystem.RecordMetrics("Game:Match:Exit", 0, 0.0f, null);
                AnalyticsSystem.OnGameplayEnd();
            }

            // Instead of saving when our analytics flush interval hits, save when the 
            // match ends.
            GenericMessage msg = new GenericMessage("SaveMpProgress", null, EThreadID.Simulation, EThreadID.Simulation, false);
            // Sent to the simulation thread itself, so the SaveMpProgress handler saves progress
            // on a later drain of the queue.
            ThreadMessageManager.GetManager().SendMessage(msg);
            
            if (DeathmatchGameType.GameProgress.InfernoUnlocked)
            {
                UnlockInfernoBook();
            }
        }

        private void UpdateBotCount()
        {
            // Stop trying to count the number of remaining bots if we no longer need it, and especially do not
            // clear the answer.
            if (Simulation == null || Simulation.Players == null || (LaunchParams != null && LaunchParams.bCampaign))
            {
                // Returns without changes outside a match or in campaign launches, so the last
                // count stands.
                return;
            }

            // Update our bot count to reflect number of remaining bots.  bot indices
            // are filled first with additional ai players being assigned characters
            // after.
            int humanCount = 0;
            // Humans are written back into CharacterDB. A human whose fighter still has a brain
            // took over a bot, so the brain is removed and the bot count drops by one, never below
            // 0.
            for (int playerIndex = 0; playerIndex < Simulation.Players.Count; ++playerIndex)
            {
                Player player = Simulation.Players[playerIndex];
                if (null != player && player.bEnabled && !player.IsAI())
                {
                    CharacterDB.SetChosenCharacter(playerIndex, player.CharacterDef.Asset);
                    ++humanCount;
                    if (player.Fighter != null && player.Controller.Brain != null)
                    {
                        player.Controller.Brain = null;
                        AIBotCount = Math.Max(AIBotCount - 1, 0);
                    }
                }
            }

            // We assume that all ai bots are added first.  So we need to clip the bot count by the max allowable minus the number of humans.
            AIBotCount = Math.Min(AIBotCount, 4 - humanCount);

            // Example: 3 bots with one human who replaced a bot gives 2, then min(2, 4 - 1) = 2; 3
            // bots with two humans who replaced none gives min(3, 2) = 2.
            GenericMessage msg = new GenericMessage("AIBotCount", AIBotCount, EThreadID.Simulation, EThreadID.UI, false);
            ThreadMessageManager.GetManager().SendMessage(msg);
        }

        public static void UnlockInfernoBook()
        {
            GenericMessage infMsg = new GenericMessage("UnlockInferno", null, EThreadID.Simulation, EThreadID.UI, false);
            ThreadMessageManager.GetManager().SendMessage(infMsg);
        }

        public static string GetLaunchGameMenuName(GameLaunchParameters launchParams)
        {
            // Campaign launches return to difficulty selection, whatever their game type.
            if (launchParams.bCampaign)
            {
                return "CampaignDifficultySelectionScreen";
            }

            // Deathmatch, TeamDeathmatch, CaptureTheFlag and Soccer map to their host screens, and
            // OldCampaign maps to null; any other type throws, so callers may pass only these.
            switch (launchParams.GameType)
            {
                case EGameType.Deathmatch:
                    return "HostGameScreen";
                case EGameType.TeamDeathmatch:
                    return "HostTeamDMGameScreen";
                case EGameType.CaptureTheFlag:
                    return "HostCTFGameScreen";
                case EGameType.Soccer:
                    return "HostSoccerGameScreen";
                case EGameType.OldCampaign:
                    return null;
                default:
                    throw new Exception("Unsupported game type: " + launchParams.GameType);
            }
        }

        public CharacterDefinition GetPlayerCharacterDefinition(GameLaunchParameters launchParams, int playerIndex)
        {
            // When IsPlayingOldRecording(0.109f) is true, the fixed per-slot mapping of
            // GetPlayerCharacterDefinition_Old is used.
            if (PlaybackSystem.ThePlaybackSystem.IsPlayingOldRecording(0.109f))
            {
                return GetPlayerCharacterDefinition_Old(launchParams, (PlayerIndex)playerIndex);
            }

            // OldCampaign has only slot 0, with the default character; other slots return null and
            // count as empty.
            if (launchParams.GameType == EGameType.OldCampaign)
            {
                return playerIndex == 0 ? DefaultSinglePlayerCharDef.Asset : null;
            }

            CharacterDefinition chosenCharDef = CharacterDB.GetChosenCharacter(playerIndex);
            // When nothing was chosen, a command-line or ini map launch fills slot 0 with the
            // fixed mapping, so such a launch has a player without going through the menus.
            if (null == chosenCharDef && null != GetCommandLineMap() && playerIndex == 0)
            {
                return GetPlayerCharacterDefinition_Old(launchParams, (PlayerIndex)playerIndex);
            }

            return chosenCharDef;
        }

        public CharacterDefinition GetPlayerCharacterDefinition_Old(GameLaunchParameters launchParams, PlayerIndex playerIndex)
        {
            // Fixed defaults: the campaign gets the single-player character. Team modes pick by
            // team at index slot / 2, so slot 3 on Red gets SkullKidCharDefs entry 1 and slot 0 on
            // Blue gets NinjaCharDefs entry 0. Free-for-all maps each slot to a fixed character.
            if (launchParams.GameType == EGameType.OldCampaign)
            {
                return DefaultSinglePlayerCharDef.Asset;
            }
            else if (GameLaunchParameters.IsTeamGameType(launchParams.GameType))
            {
                CharacterDefinition charDef;
                int teamIndex = GetPlayerTeam(playerIndex);

                if (teamIndex == (int)EFighterTeam.Blue)
                {
                    charDef = NinjaCharDefs.Asset.Assets[(int)playerIndex / 2];
                }
                else
                {
                    charDef = SkullKidCharDefs.Asset.Assets[(int)playerIndex / 2];
                }

                return charDef;
            }
            else
            {
                switch (playerIndex)
                {
                    case PlayerIndex.One:
                        return StickmanMultiplayerCharDefs.Asset.Assets[0];
                    case PlayerIndex.Two:
                        return NinjaCharDefs.Asset.Assets[0];
                    case PlayerIndex.Three:
                        return SkullKidCharDefs.Asset.Assets[0];
                    case PlayerIndex.Four:
                        return HorusCharDefs.Asset.Assets[0];
                    default:
                        return StickmanMultiplayerCharDefs.Asset.Assets[0];
                }
            }
        }

        private bool IsAICharacter(int queryPlayerIndex)
        {
            // A slot with a chosen character and an active user is human, never AI.
            if (null != GetPlayerCharacterDefinition(LaunchParams, queryPlayerIndex))
            {
                LocalUser user = LocalUser.GetUser((PlayerIndex)queryPlayerIndex);
                if (null != user && user.IsActive())
                {
                    return false;
                }
            }

            // With no bots requested, no slot is AI.
            if (AIBotCount == 0)
            {
                return false;
            }

            // We need to count the number of empty characters, humans, and existing ai from 0 to queryPlayerIndex so we know whether
            // we should try to assign a character for this player.
            int numNonPlayer = 0;
            // Counts the non-human slots from 0 up to and including the queried one, so bots fill
            // the lowest free slots. With AIBotCount 2 and a human only in slot 0, slot 1 counts 1
            // and slot 2 counts 2, so both are AI; slot 3 counts 3 and is not.
            for (int playerIndex = 0; playerIndex <= queryPlayerIndex; ++playerIndex)
            {
                if (null == GetPlayerCharacterDefinition(LaunchParams, playerIndex))
                {
                    // it's empty because character def is null
                    ++numNonPlayer;
                }
                else if (null == Simulation)
                {
                    // In the lobby no simulation exists yet: as above, a chosen character is a
                    // human's while its user is signed in.
                    LocalUser user = LocalUser.GetUser((PlayerIndex)playerIndex);
                    if (null == user || !user.IsActive())
                    {
                        ++numNonPlayer;
                    }
                }
                else
                {
                    // During a match, a slot counts as non-human when it has no player or an AI
                    // player.
                    Player player = Simulation.Players != null && Simulation.Players.Count > playerIndex ? Simulation.Players[playerIndex] : null;
                    if (player == null || player.IsAI())
                    {
                        // character exists but found an ai bot, not a human player
                        ++numNonPlayer;
                    }
                }
            }

            return numNonPlayer <= AIBotCount;
        }

        public void SetCharacterSelections(string[] charDefNames)
        {
            for (int i = 0; i < charDefNames.Length; ++i)
            {
                // A blank name clears the asset of an existing selection entry; slots beyond the
                // current list are left alone.
                if (string.IsNullOrWhiteSpace(charDefNames[i]))
                {
                    if (CharacterDB.ChosenCharacters.Count > i && CharacterDB.ChosenCharacters[i] != null)
                        CharacterDB.ChosenCharacters[i].Asset = null;
                }
                else
                {
                    CharacterSelection charSel = CharacterDB.FindCharacterDefinition(charDefNames[i]);
                    // During a replay, a name that is not found is retried with its last character
                    // replaced by 0, so Name1 becomes Name0; the rewritten name is stored back
                    // into the caller's array.
                    if (null == charSel.CharDef && TheReplaySystem.IsPlayingBack())
                    {
                        // Replays were created before we changed character materials, change the name and try again
                        charDefNames[i] = charDefNames[i].Substring(0, charDefNames[i].Length - 1) + "0";
                        charSel = CharacterDB.FindCharacterDefinition(charDefNames[i]);
                    }
                    CharacterDefinition charDef = charSel.CharDef;
                    // The result is stored even when null, which clears that slot's choice.
                    CharacterDB.SetChosenCharacter(i, charDef);
                }
            }
        }

        private void InitAICharacterSet()
        {
            // The arguments are aggressiveness, ink favouritism, scissors favouritism and
            // vindictiveness, each between 0 and 1 here. Names must match CharacterDB, so this
            // runs after CharacterDB.Load in InitPlayableCharacters.
            AddAICharDef("Eddy", 0.5f, 0.3f, 0.4f, 0.9f);
            AddAICharDef("Jasmine", 0.8f, 0.2f, 0.6f, 1.0f);
            AddAICharDef("Master Don", 1.0f, 0, 0.1f, 0);
            AddAICharDef("Skull Soldier", 0.8f, 0.8f, 0.1f, 0.7f);
            AddAICharDef("Ninjeddy", 0.5f, 0.5f, 0.8f, 0.5f);
            AddAICharDef("Sammy", 0.6f, 0.5f, 0.8f, 0.9f);
            AddAICharDef("Monk", 0.1f, 0.3f, 0.3f, 0);
            AddAICharDef("Horus", 0.7f, 0.2f, 0.3f, 0.9f);
            AddAICharDef("Guardian", 0.9f, 0.1f, 0.5f, 0.9f);
            AddAICharDef("Mumsy", 0.2f, 0.7f, 0.3f, 0.1f);
            AddAICharDef("Scarab", 0.6f, 0.2f, 0.2f, 0.5f);
            AddAICharDef("Minion", 0.9f, 0.3f, 0.5f, 0.9f);
            AddAICharDef("Captain Viridian", 0.5f, 0.2f, 0.4f, 0.5f);
            AddAICharDef("Goblin King", 0.9f, 0.75f, 0.75f, 0.1f);
            AddAICharDef("Jonviev", 0.5f, 0.1f, 0.3f, 1.0f);
            AddAICharDef("Juan", 0.75f, 0.1f, 0.1f, 0.5f);
            AddAICharDef("Locksmith", 0.4f, 0.2f, 0.7f, 0.2f);
            AddAICharDef("Gentleman", 0.2f, 0.2f, 0.7f, 0.5f);
        }

        private void AddAICharDef(string name, float aggressiveness, float ink, float scissors, float vindictiveness)
        {
            AICharacter aiChar = new AICharacter();
            // Looked up by name. An unknown name is logged and the character is not added, so
            // AICharacters holds only resolved entries.
            aiChar.CharDef = CharacterDB.FindCharacterDefinition(name).CharDef;
            aiChar.Aggressiveness = aggressiveness;
            aiChar.InkFavoritism = ink;
            aiChar.ScissorsFavoritism = scissors;
            aiChar.Vindictiveness = vindictiveness;
            if (aiChar.CharDef != null)
                AICharacters.Add(aiChar);
            else
                Logger.LogFailure("Could find find character definition for AI character " + name);
        }

        public AICharacter GetPredefinedAICharacter(CharacterDefinition charDef)
        {
            // Looks up the selection by the definition's asset path rather than its name.
            CharacterSelection charSel = CharacterDB.FindCharacterDefinition(charDef.AssetPath);
            return GetPredefinedAICharacter(charSel);
        }

        public AICharacter GetPredefinedAICharacter(CharacterSelection charSel)
        {
            return GetPredefinedAICharacter(CharacterDB, AICharacters, charSel);
        }

        public static AICharacter GetPredefinedAICharacter(CharacterSelectionDatabase characterDB, DynamicArray<AICharacter> AICharacters, CharacterSelection charSel)
        {
            // Scans the presets in order and returns the first whose character shares charSel's
            // slot. The returned object comes from Duplicator.Duplicate with CharDef set to the
            // requested definition, so another variant in the same slot gets the same personality
            // values. Presets not found in the database are logged and skipped, and no match
            // returns null.
            for (int aiIndex = 0; aiIndex < AICharacters.Count; ++aiIndex)
            {
                AICharacter curAIData = AICharacters[aiIndex];

                // Find predefined character info
                CharacterSelection curCharSel = characterDB.FindCharacterDefinition(curAIData.CharDef.Name);
                if (curCharSel.CharDef == null)
                {
                    Logger.LogFailure("Could not find character in database for AI character " + curAIData.CharDef.Name);
                    continue;
                }

                // Find a character of the same slot as the charDef input
                if (curCharSel.Slot == charSel.Slot)
                {
                    AICharacter newAIData = (AICharacter)Duplicator.Duplicate(curAIData, true);

                    // Temp:  Initialize with random values
                    if (curAIData == null)
                    {
                        newAIData = new AICharacter();
                        newAIData.Aggressiveness = (float)System.Math.Sqrt(MiscMath.DeterministicRandDouble());
                        newAIData.ScissorsFavoritism = (float)MiscMath.DeterministicRandDouble();
                        newAIData.InkFavoritism = (float)MiscMath.DeterministicRandDouble();
                        newAIData.Vindictiveness = (float)System.Math.Sqrt(MiscMath.DeterministicRandDouble());
                    }

                    newAIData.CharDef = charSel.CharDef;

                    return newAIData;
                }
            }

            return null;
        }

        private AICharacter GetRandomAICharacter(int playerIndex, CharacterSelectionDatabase matchCharDB)
        {
            // The team is chosen first: in team modes an AI gets a balanced team, elsewhere its
            // own slot number.
            int playerTeam = ChoosePlayerTeam(playerIndex, true);
            CharacterSelectionPredicate csp = CharacterSelectionPredicates[LaunchParams.GameType](playerIndex, playerTeam);

            // I'd like to set a class or enum type instead of using RTTI here but the type (CharacterSelectionPredicates)
            // is in the framework (as needed for selection screens) which needs to be kept game-agnostic.
            if (!GameLaunchParameters.IsTeamGameType(LaunchParams.GameType))
            {
                // In free-for-all modes, a unique-colours predicate's hue threshold is raised to
                // at least 30 for AI picks, so 20 becomes 30 and 45 stays 45.
                UniqueColorsCharPredicate sp = csp as UniqueColorsCharPredicate;
                if (sp != null)
                {
                    sp.HueThreshold = Math.Max(sp.HueThreshold, 30.0f);
                }
            }

            AggregatePredicate aggregatePredicate = new AggregatePredicate();
            aggregatePredicate.AddSubPredicate(csp);
            // The mode's rule is combined with a NoDupsCharPredicate for this slot, and the pick
            // is drawn from matchCharDB, so earlier slots' choices count.
            aggregatePredicate.AddSubPredicate(new NoDupsCharPredicate(playerIndex, true));

            CharacterSelection sel = matchCharDB.ChooseRandomCharacter(aggregatePredicate);

            // The random selection becomes a preset AI personality through its slot; null is
            // returned when no preset shares that slot.
            AICharacter curAIData = GetPredefinedAICharacter(sel);

            return curAIData;
        }

        /// <summary>
        /// Assigns the specified player to a team and saves it to the player team mapping array.
        /// </summary>
        /// <param name="playerIndex">The player index.  This is the player ID and the controller slot for a human player.</param>
        /// <param name="bAI">if set to <c>true</c> if this player is an AI bot.</param>
        /// <returns></returns>
        private int ChoosePlayerTeam(int playerIndex, Boolean bAI)
        {
            // Reads PlayerTeams directly, so the array must already exist. Humans in team modes
            // keep their entry, and the chosen team is written back.
            int playerTeam = PlayerTeams[playerIndex];
            if (!GameLaunchParameters.IsTeamGameType(LaunchParams.GameType))
            {
                // in non-team game types each player is its own team
                playerTeam = playerIndex;
            }
            else if (bAI)
            {
                playerTeam = ChooseTeamForAI(playerIndex);
            }

            PlayerTeams[playerIndex] = playerTeam;
            return playerTeam;
        }

        /// <summary>
        /// Chooses the team for the specified ai bot in a team-based game.  All human players
        /// should have already been assigned teams.
        /// </summary>
        /// <param name="playerIndex">Index of the player.</param>
        /// <returns></returns>
        private int ChooseTeamForAI(int playerIndex)
        {
            // Intended for team modes only; the assertion flags a non-team game type.
            if (LaunchParams != null)
            {
                Logger.Assert(GameLaunchParameters.IsTeamGameType(LaunchParams.GameType), "Trying to choose team for AI in non-team game type", false);
            }

            // count the number of slots we have to fill, we need to evenly assign
            // teams and also make sure we never overflow
            int totalPlayers = 0;
            // Humans are the slots with a character definition, and each must be on Blue or Red or
            // an exception is thrown.
            int numPlayerTeam = 0;
            int numAllyTeam = 0;
            int lastTeam = -1;
            // count human players
            for (int i = 0; i < 4; ++i)
            {
                if (null != GetPlayerCharacterDefinition(LaunchParams, i))
                {
                    int playerTeam = this.GetPlayerTeam((PlayerIndex)i);
                    if (playerTeam == (int)EFighterTeam.Blue)
                    {
                        numPlayerTeam++;
                    }
                    else if (playerTeam == (int)EFighterTeam.Red)
                    {
                        numAllyTeam++;
                    }
                    else
                    {
                        throw new Exception("Unexpected team for player " + i + ": team " + playerTeam);
                    }

                    if (lastTeam < 0)
                    {
                        lastTeam = playerTeam;
                    }

                    totalPlayers++;
                }
            }

            // balance team assignment, the team is set to whichever is smaller than the other.  if the teams
            // are equal, we set the team to the one that's different from the first human
            for (int i = 0; i < 4; ++i)
            {
                // Walks the empty slots in order, assigning each to the smaller team and counting
                // it, until the queried slot is reached. Example: one Blue human in slot 0. Slot 1
                // gets Red, making the teams 1 to 1, so slot 2 gets (lastTeam + 1) % 2 from the
                // human's team, and slot 3 joins whichever team is then smaller.
                if (null != GetPlayerCharacterDefinition(LaunchParams, i))
                {
                    // this index already has a character, skip
                    continue;
                }

                int team;
                if (numPlayerTeam > numAllyTeam)
                {
                    team = (int)EFighterTeam.Red;
                }
                else if (numAllyTeam > numPlayerTeam)
                {
                    team = (int)EFighterTeam.Blue;
                }
                else
                {
                    // With no humans, lastTeam is -1, so the first AI gets (-1 + 1) % 2 = 0.
                    team = (lastTeam + 1) % 2;
                }

                if (team == (int)EFighterTeam.Blue)
                {
                    numPlayerTeam++;
                }
                else if (EFighterTeam.Red == (EFighterTeam)team)
                {
                    numAllyTeam++;
                }

                if (i == playerIndex)
                {
                    return team;
                }
            }

            // Reached when the queried slot already has a character, because the loop skips such
            // slots.
            throw new Exception("Unexpected case when choosing team for AI character at index " + playerIndex);
        }

        private void SetGameLogic()
        {
            // Game logic comes from LaunchParams, and the game type receives this class's
            // CharacterDB, so it shares the live selections.
            Simulation.SetGameLogic(LaunchParams);
            Simulation.TheWorld.TheGameType.CharacterDB = CharacterDB;

            // Probably unnecessary--SetupSimulation grabs the data from 'this' itself
            if (MetagameData != null)
            {
                MetagameData.SetupSimulation(this);
            }
        }

        private void HandlePauseMessage(PauseMessage msg)
        {
            EPauseAction action = msg.Action;

            PeformPauseAction(action);
        }

        private void PeformPauseAction(EPauseAction pauseAction)
        {
            // Pauses when asked to pause, or to toggle while running; every other action unpauses.
            bool bShouldPauseGame = pauseAction == EPauseAction.Pause || (EPauseAction.Toggle == pauseAction && !Paused);

            if (bShouldPauseGame)
            {
                // The pause screen, campaign or general, is pushed only on the running-to-paused
                // transition; a repeated pause just renews the timer and HUD state.
                if (!Paused)
                {
                    if (LaunchParams.bCampaign)
                    {
                        UIPushScreenMessage pushMsg = new UIPushScreenMessage(1, "CampaignPauseScreen");
                        ThreadMessageManager.GetManager().SendMessage(pushMsg);
                    }
                    else
                    {
                        UIPushScreenMessage pushMsg = new UIPushScreenMessage(1, "PauseScreen");
                        ThreadMessageManager.GetManager().SendMessage(pushMsg);
                    }
                }
                // UI input is held back for 0.3 s after pausing, counted down in
                // PerformNonSimulationUpdate.
                UIInputEnableCountdownTimer = 0.3f;

                // Network sessions are never actually paused; only the screen and the HUDs change.
                if (Session == null || Session.SessionType == NetworkSessionType.Local)
                {
                    Paused = true;
                }
                // -1 applies the pause state to every HUD.
                SetHUDControllerPauseState(true, -1);
                return;
            }

            // Unpausing pops the pause screens only if the game was paused, then disables UI input
            // for the match.
            if (Paused)
            {
                UIPopScreenMessage popScreenMsg = new UIPopScreenMessage(1, true, false);
                ThreadMessageManager.GetManager().SendMessage(popScreenMsg);
            }

            ResetUserInputState(false);

            if (Session == null || Session.SessionType == NetworkSessionType.Local)
            {
                Paused = false;
            }
        }

        private void HandleArenaCompletedMessage(ArenaCompletedMessage msg)
        {
            Simulation.GetArena();

            // Record arena completion
            string completedArena = String.Format("GameType:{0},Arena:{1},Winner:{2}", msg.GameType, msg.CurrentArenaName, msg.WinnerDescription);
            // The completion is recorded as an analytics metric before any branch runs.
            AnalyticsSystem.RecordMetrics("Game:Arena:Complete", 0, 0.0f, completedArena);

            // Three outcomes: a recorded playback ends; an intermission game type enters
            // Intermission and forwards the result to the UI, except for OldCampaign and replays;
            // or the next arena is launched.
            if (PlaybackSystem.ThePlaybackSystem.IsActive())
            {
                PlaybackSystem.ThePlaybackSystem.End(this);
            }
            else if (EArenaCompletedAction.Intermission == Simulation.TheWorld.TheGameType.ArenaCompletedAction)
            {
                // Have to change game state so that evaluation will pass
                Simulation.SetGameStatus(EGameStatus.Intermission);

                if (LaunchParams.GameType != EGameType.OldCampaign)
                {
                    // Don't cascade the game status when playing back a replay
                    if (null == TheReplaySystem || EReplayMode.Replay != TheReplaySystem.InitialMode)
                    {
                        // A fresh message addressed to the UI thread carries the same fields.
                        ThreadMessageManager.GetManager().SendMessage(new ArenaCompletedMessage(msg.CurrentArenaName, msg.GameType, msg.WinnerDescription, msg.Winners, msg.WinningTeamColor, msg.NextArenaName, EThreadID.Simulation, EThreadID.UI));
                    }
                }
            }
            else
            {
                string nextArenaName = msg.NextArenaName;

                // Next arena names without .inv get ../ and .inv added, so Temple2 becomes
                // ../Temple2.inv; a null or empty name ends the match.
                if (nextArenaName != null && nextArenaName.Length > 0)
                {
                    GameLaunchParameters launchParams = new GameLaunchParameters();

                    if (!nextArenaName.EndsWith(".inv"))
                    {
                        nextArenaName = "../" + nextArenaName + ".inv";
                    }

                    launchParams.LevelName = nextArenaName;
                    // With a session, the next launch keeps the session type (by name) and uses
                    // one player; without one, it is local.
                    if (Session != null)
                    {
                        launchParams.MaxPlayers = ENumPlayers.One;
                        launchParams.SessionType = (ESessionType)Enum.Parse(typeof(ESessionType), Session.SessionType.ToString());
                    }
                    else
                    {
                        launchParams.SessionType = ESessionType.Local;
                    }
                    LaunchLobby(launchParams);
                }
                else
                {
                    // For now, just stay here
                    QueueExitGame();
                }
            }
        }

        private bool HandleGenericMessage(GenericMessage msg)
        {
            // Message names are matched exactly and case-sensitively, and the first match wins;
            // unmatched names go to the cheat manager and then to the base handler.
            if (msg.MessageName.Equals("startround"))
            {
                QueueNextRound();
                return true;
            }
            if (msg.MessageName.Equals("addplayer"))
            {
                // Campaign matches ignore join requests.
                if (LaunchParams.bCampaign)
                {
                    return true;
                }

                if (Simulation != null && EGameStatus.Intermission == Simulation.GetGameStatus())
                {
                    // Too late for this player to join (most likely restarting a networked game).  Ignore addplayer messages.
                    return true;
                }

                // The payload is the slot number as text, so "2" gives 2; a non-number throws
                // FormatException.
                int playerIndex = Int32.Parse((string)msg.Payload, CultureInfo.InvariantCulture);

                // First see if a lobby-addplayer to an ai bot
                Player player = Simulation.Players.Count > playerIndex ? Simulation.Players[playerIndex] : null;
                // An existing player in the slot, such as a bot, is handed back to a human: it is
                // enabled, respawned if dead while a round is active, given a playing HUD, and has
                // its AI disabled.
                if (null != player)
                {
                    player.Enable();
                    
                    bool bMatchActive = Simulation != null && Simulation.TheWorld != null && 
                        Simulation.TheWorld.TheGameType != null && Simulation.TheWorld.TheGameType.IsRoundActive();

                    Fighter fighter = player.Fighter;

                    if (fighter != null && !player.Fighter.IsAlive())
                    {
                        player.Fighter.Controller.Enable();
                        player.Fighter.Controller.EnableSpawning();
                        // players who join mid-game need to spawn immediately
                        // even if it's not time for a round to start - otherwise they'll be left in
                        //  limbo for the rest of the game.
                        // if the round has not started, this will automatically wait
                        if (bMatchActive)
                        {
                            // The fighter begins the round and queues a spawn only when a round is
                            // active; otherwise spawning waits for the round.
                            player.Fighter.BeginRound(Simulation.TheWorld);
                            player.Fighter.Controller.EnqueueSpawn(null, false);
                        }
                    }

                    if (fighter != null && (player.Fighter.IsAlive() || player.Fighter.Controller.IsSpawnQueued()))
                    {
                        HUDControllers[playerIndex].GoToState("PlayingState");
                    }
                    else
                    {
                        if (bMatchActive)
                            Logger.LogFailure("Could not spawn new player");
                    }

                    // Restoring from AI to human: disable the AI data so the human player state takes over
                    if (player.IsAI())
                    {
                        player.AIChar.Disable();
                        if (player.Controller != null)
                        {
                            player.Controller.Brain.Disable();
                            player.Controller.DisplayPlayerIndicator();
                        }
                    }
                }
                else
                {
                    // An empty slot gets a new player: the team is chosen first, then the chosen
                    // character or a random one that fits the mode.
                    PlayerIndex pIndex = (PlayerIndex)playerIndex;

                    // Need to assign a team such that it evens out the number of users per team
                    ChoosePlayerTeam(playerIndex, false);

                    CharacterDefinition charDef = GetPlayerCharacterDefinition(LaunchParams, (int)pIndex);
                    // add the players selected character
                    if (null == charDef)
                    {
                        // no selection for this player, give him a random compatible character
                        CharacterSelectionPredicate csp = CharacterSelectionPredicates[LaunchParams.GameType](playerIndex,
                            GetPlayerTeam(pIndex));
                        charDef = CharacterDB.ChooseRandomCharacter(csp).CharDef;
                    }

                    AddPlayer(TheGameLoop.GetLocalClient(), LocalNetworkGamer.FindOrCreateGamer(pIndex), (short)playerIndex, charDef, null);                                            
                }

                // update the character database with the player's character
                CharacterDB.SetChosenCharacter(playerIndex, Simulation.Players[playerIndex].CharacterDef.Asset);

                // Afterwards, the slot's character is taken from the simulation's player, and the
                // UI gets the new list.
                InformUIOfActivePlayers();

                return true;
            }

            if (msg.MessageName.Equals("loadarena"))
            {
                // Acted on only in the Lobby state; in any other state it is consumed.
                if (EProgramState.Lobby == ProgramState)
                {
                    MapToLoad = LaunchParams.LevelName;
                    LaunchIntoGame(MapToLoad);
                }

                return true;

            }

            if (msg.MessageName.Equals("RequestLoadStatus"))
            {
                // Passes a delta of 0, so the request adds no wait time.
                ConditionallyNotifyUIOfArenaLoad(0);
                return true;
            }
            if (msg.MessageName.Equals("RequestPlayerClients"))
            {
                // Packing player index into the controller slot since that's how the menus relate players to controller slots
                DynamicArray<NetworkClient> clients = new DynamicArray<NetworkClient>(4);
                // Four entries of the same local client, one per controller slot.
                for (int i = 0; i < 4; ++i)
                {
                    clients.Add(TheGameLoop.GetLocalClient());
                }

                GenericMessage resMsg = new GenericMessage("PlayerClients", clients, EThreadID.Simulation, EThreadID.UI, true);
                ThreadMessageManager.GetManager().SendMessage(resMsg);

                return true;
            }
            if (msg.MessageName.Equals("RequestGamers"))
            {
                // Packing player index into the controller slot since that's how the menus relate players to controller slots
                DynamicArray<NetworkGamer> gamers = new DynamicArray<NetworkGamer>(4);
                for (int i = 0; i < 4; ++i)
                {
                    gamers.Add(LocalNetworkGamer.FindOrCreateGamer((PlayerIndex)i));
                }

                GenericMessage resMsg = new GenericMessage("Gamers", gamers, EThreadID.Simulation, EThreadID.UI, true);
                ThreadMessageManager.GetManager().SendMessage(resMsg);

                return true;
            }
            if (msg.MessageName.Equals("RequestPlayableCharacters"))
            {
                // No reply is sent before characters are loaded, so the UI has to ask again later.
                if (bCharactersLoaded)
                {
                    SendPlayableCharactersMessageToUI();
                }
                return true;
            }
            if (msg.MessageName.Equals("RequestAICharacters"))
            {
                if (bCharactersLoaded)
                {
                    // A new array with the same entries is sent, not this.AICharacters itself.
                    DynamicArray<AICharacter> AICharacters = new DynamicArray<AICharacter>(this.AICharacters.Count);
                    AICharacters.Add(this.AICharacters);
                    GenericMessage retMsg = new GenericMessage("AICharacters", AICharacters, EThreadID.Simulation, EThreadID.UI, true);
                    ThreadMessageManager.GetManager().SendMessage(retMsg);
                }
                return true;
            }
            if (msg.MessageName.Equals("CharacterSelections"))
            {
                string[] charDefNames = (string[])msg.Payload;
                SetCharacterSelections(charDefNames);
                return true;
            }

            if (msg.MessageName.Equals("SetCameraProjectionType"))
            {
                Player player = Simulation.GetFirstPlayer();
                if (player != null && player.Cam != null)
                {
                    String str = (string)msg.Payload;
                    // Any payload starting with Ortho selects orthographic projection. The zoom is
                    // then set again to its current value with the window size, and the paper
                    // grain is updated.
                    player.Cam.Data.bOrthoProjection = str.StartsWith("Ortho");
                    player.Cam.Data.SetZoom(player.Cam.Data.GetZoom(), GraphicsHelpers.GetWindowDimensions());


                    if (Simulation != null && Simulation.GetArena() != null)
                    {
                        Simulation.GetArena().UpdatePaperGrain(player.Cam);
                    }
                }
                return true;
            }

            if (msg.MessageName.Equals("SetCameraParallaxStrength"))
            {
                Player player = Simulation.GetFirstPlayer();
                if (player != null && player.Cam != null)
                {
                    // The payload must be a boxed float, or the cast throws.
                    player.Cam.Data.ParallaxStrength = (float)msg.Payload;
                }
                return true;
            }

            if (msg.MessageName.Equals("PageRenderTarget"))
            {
                // Acknowledged without any action.
                return true;
            }

            if (msg.MessageName.Equals("RemoveLoggedOutPlayers"))
            {
                RemovePlayersForInactiveUsers();
                return true;
            }

            if (msg.MessageName.Equals("PrintMemoryStatistics"))
            {
                PrintMemoryStatistics(msg.Payload as string);
                return true;
            }

            if (msg.MessageName.Equals("UIContentRequested"))
            {
                return true;
            }

            if (msg.MessageName.Equals("EnableDemoMode"))
            {
                DemoPlaybackManager.ThePlaybackManager.EnableDemoMode();
                return true;    // Message processed
            }
            if (msg.MessageName.Equals("SaveSettings"))
            {
                InversionGame.TheGame.SaveSettingsAsync(InversionGame.TheGame.CreatePopulatedSaveDataContainer());
                return true;
            }
            if (msg.MessageName.Equals("SaveTwitchSettings"))
            {
                InversionGame.TheGame.TwitchSettings = (TwitchSettings)msg.Payload;
                Logger.Assert(null != InversionGame.TheGame.TwitchSettings, "Trying to save null/empty TwitchSettings", false);
                InversionGame.TheGame.SaveTwitchSettingsAsync(InversionGame.TheGame.CreatePopulatedSaveDataContainer());
                return true;
            }
            if (msg.MessageName.Equals("TwitchStatus"))
            {
                ETwitchConnectionStatus status = (ETwitchConnectionStatus)msg.Payload;
                TwitchStatus = status;
                return true;
            }
            if (msg.MessageName.Equals("UnlockedCharactersList"))
            {
                // Add list of characters to unlocked characters list
                string[] unlocks = (string[])msg.Payload;
                // New unlocks are merged into the stored campaign unlocks, and progress is saved.
                string[] newUnlocks = StringHelpers.CombineStringArrays(DeathmatchGameType.GameProgress.UnlockedCampaignCharacters, unlocks);
                DeathmatchGameType.GameProgress.UnlockedCampaignCharacters = newUnlocks;
                InversionGame.TheGame.SaveMpProgressAsync(InversionGame.TheGame.CreatePopulatedSaveDataContainer());
                return true;
            }
            if (msg.MessageName.Equals("SaveMpProgress"))
            {
                InversionGame.TheGame.SaveMpProgressAsync(InversionGame.TheGame.CreatePopulatedSaveDataContainer());
                return true;
            }
            if (msg.MessageName.Equals("EnableMultithreading"))
            {
                TheGameLoop.EnableMultithreading();
                return true;    // Message processed
            }

            if (msg.MessageName.Equals("UIDoneLoading"))
            {
                bUIDoneLoading = true;
                return true;
            }
            
            if(msg.MessageName.Equals("PlayerTeams"))
            {
                int[] teams = (int[])msg.Payload;
                // Exactly four teams, one per slot, are required.
                if (teams == null || teams.Length != 4)
                {
                    throw new Exception("Incorrect number of team assignments");
                }
                PlayerTeams = teams;
                return true;
            }

            if (msg.MessageName.Equals("AIBotCount"))
            {
                // The payload must be a boxed Int32, and for AIBotDifficulty an EBotDifficulty.
                AIBotCount = (Int32)msg.Payload;
                return true;
            }

            if (msg.MessageName.Equals("AIBotDifficulty"))
            {
                AIBotDifficulty = (EBotDifficulty)msg.Payload;
                return true;
            }

            if (msg.MessageName.Equals("EnableAnalytics"))
            {
                AnalyticsSystem.EnableAnalytics();
                AnalyticsSystem.EnableRecording();
                AnalyticsSystem.StartAnalyticsThread();
                return true;
            }

            if (msg.MessageName.Equals("GameLaunchParameters"))
            {
                // Replaces the current launch and, like LaunchLobby, makes its options the global
                // game options.
                LaunchParams = (GameLaunchParameters)msg.Payload;
                GameGlobalSettings.GameOptions = LaunchParams.GameOptions;

                return true;
            }

            if (msg.MessageName.Equals("MetagameData"))
            {
                MetagameData = (MetagameSimData)msg.Payload;
                if (MetagameData != null)
                {
                    // A non-null metagame sets itself up against this object at once.
                    MetagameData.SetupGameCode(this);
                }
                return true;
            }

            if(msg.MessageName.Equals("CustomControls"))
            {
                InversionGame game = (InversionGame)TheGameLoop.TheGame;
                // The new controls go to the game and to the running simulation, if any; then only
                // the controls and input settings are saved, in a fresh container.
                game.SetCustomControls((ControlBindings)(msg.Payload));
                if(Simulation != null)
                {
                    SetCustomControls(Simulation);
                }
                // Now save the controls
                SaveDataContainer saveDataContainer = new SaveDataContainer();
                if (game.CustomControls != null)
                {
                    saveDataContainer.CustomControls = InversionGame.SerializeObjectIntoXmlMemoryStream<ControlBindings>(game.CustomControls);
                }
                saveDataContainer.InputSettings = InversionGame.SerializeObjectIntoXmlMemoryStream<InputConfig>(EngineGlobalSettings.InputSettings);
                InversionGame.TheGame.SaveSettingsAsync(saveDataContainer);

                return true;
            }

            if (msg.MessageName.Equals("ChooseDefaultFont"))
            {
                InversionGame game = (InversionGame)TheGameLoop.TheGame;
                game.SetDefaultFontBasedOnLanguage();
                return true;
            }

            // Cheat messages get a chance before the base handler.
            if (CheatManager.GetManager().HandleMessage(msg))
            {
                return true;
            }

            return base.HandleMessage(msg);
        }

        /// <summary>
        /// This function sends users/gamers and AssetReferences to characters associated with them.  Send function sends the
        /// UI the simulations gamers and associated characters, or UI's signed-in users' character selection in the no-simulation case.
        /// </summary>
        private void InformUIOfActivePlayers()
        {
            // Four slots. During a match, a slot is filled for an enabled human player with a
            // fighter; outside a match, for a chosen character whose user is active and has a HUD
            // controller. Other slots stay null.
            AssetReference<CharacterDefinition>[] casts = new AssetReference<CharacterDefinition>[4];

            if (Simulation != null)
            {
                for (int i = 0; i < casts.Length; ++i)
                {
                    if (Simulation.Players.Count > i && Simulation.Players[i] != null && Simulation.Players[i].bEnabled &&
                        Simulation.Players[i].Fighter != null)
                    {
                        PlayerFighterController pfc = Simulation.Players[i].Controller;
                        CharacterDefinition charDef = CharacterDB.GetChosenCharacter(i);

                        if (!pfc.IsAI())
                        {
                            casts[i] = new AssetReference<CharacterDefinition>(charDef);
                        }
                    }
                }
            }
            else
            {
                for (int i = 0; i < casts.Length; ++i)
                {
                    CharacterDefinition charDef = CharacterDB.GetChosenCharacter(i);
                    if (charDef != null)
                    {
                        LocalUser user = GameWork.LocalUser.GetUser((PlayerIndex)i);
                        
                        // Just to be safe.
                        if(user != null && user.IsActive() && i < HUDControllers.Length && HUDControllers[i] != null)
                        {
                            casts[i] = new AssetReference<CharacterDefinition>(CharacterDB.GetChosenCharacter(i));
                        }
                    }
                }
            }

            GenericMessage msg = new GenericMessage("ActivePlayers", casts, EThreadID.Simulation, EThreadID.UI, false);
            ThreadMessageManager.GetManager().SendMessage(msg);

            // The launch-based list follows only once launch parameters exist.
            if (LaunchParams != null)
            {
                InformUIOfPlayingCharacters();
            }
        }

        /// <summary>
        /// This function sends UI the simulation/launch parameters' chosen characters.  This may
        /// differ from 'InformUIOfActivePlayers' because it includes selections made in the cast
        /// selection screen that haven't been sent to the UI yet.  This was not done in InformUIOfActivePlayers
        /// because it only set characters associated with currently-active slots in case the UI information
        /// was used for menus outside of the 'launch lobby.'
        /// </summary>
        private void InformUIOfPlayingCharacters()
        {
            // Runs GetPlayerCharacter on a copy of the database, AI picks included. Those picks
            // are cached in AssignedAICharacters, so StartSimulation later reuses the AI
            // characters the UI was shown.
            AssetReference<CharacterDefinition>[] casts = new AssetReference<CharacterDefinition>[4];

            // make a copy of the current state of the character database
            CharacterSelectionDatabase tempDB = new CharacterSelectionDatabase(CharacterDB.PlayableCharacters);
            tempDB.ChosenCharacters = CharacterDB.CopyChosenCharacters();

            for (PlayerIndex playerIndex = PlayerIndex.One; playerIndex <= PlayerIndex.Four; ++playerIndex)
            {
                CharacterDefinition charDef;
                AICharacter aiChar;
                if (!GetPlayerCharacter(playerIndex, tempDB, out charDef, out aiChar))
                {
                    continue;
                }

                casts[(int)playerIndex] = new AssetReference<CharacterDefinition>(charDef);
            }

            GenericMessage msg = new GenericMessage("AllPlayingCharactersIncludingAI", casts, EThreadID.Simulation, EThreadID.UI, false);
            ThreadMessageManager.GetManager().SendMessage(msg);
        }

        private void SendPlayableCharactersMessageToUI()
        {
            // Send the "PlayableCharacterList" message to the UI instance:
            ThreadMessageManager tmm = ThreadMessageManager.GetManager();

            // Campaign launches send the unlock list; other launches send null.
            string[] unlocks = null;
            if (LaunchParams != null && LaunchParams.bCampaign)
            {
                unlocks = DeathmatchGameType.GameProgress.UnlockedCampaignCharacters;
            }
            tmm.SendMessage(new GenericMessage("UnlockedCharactersList", unlocks, EThreadID.Simulation, EThreadID.UI, true));

            DynamicArray<DynamicArray<AssetReference<CharacterDefinition>>> msgChars = new DynamicArray<DynamicArray<AssetReference<CharacterDefinition>>>();

            DynamicArray<DynamicArray<AssetReference<CharacterDefinition>>> charDBPlayableChars = CharacterDB.PlayableCharacters;
            // Each sheet is rebuilt as a new array of new AssetReference objects around the same
            // assets, so the UI's lists are separate from CharacterDB's.
            for (int sheet_idx = 0; sheet_idx < charDBPlayableChars.Count; sheet_idx++)
            {
                DynamicArray<AssetReference<CharacterDefinition>> sheet = charDBPlayableChars[sheet_idx];
                msgChars.Add(new DynamicArray<AssetReference<CharacterDefinition>>(sheet.Count));
                for (int j = 0; j < sheet.Count; j++)
                {
                    msgChars[sheet_idx].Add(new AssetReference<CharacterDefinition>(sheet[j].Asset));
                }
            }
            GenericMessage msg = new GenericMessage("PlayableCharacterList", msgChars, EThreadID.Simulation, EThreadID.UI, true);
            tmm.SendMessage(msg);
        }

        private void QueueNextRound()
        {
            // Asks the simulation to begin its next round when a startround message arrives.
            this.Simulation.QueueBeginRound();
        }

        private bool HandleStartPlaybackMessage(StartPlaybackMessage msg)
        {
            // Only an exact .rpl extension uses the replay system. Path.GetExtension keeps the
            // case and == compares ordinally, so match.RPL takes the older playback path.
            if (Path.GetExtension(msg.PlaybackFilename) == ".rpl")
            {
                StartReplay(msg);
            }
            else
            {
                StartPlayback_Old(msg);
            }

            return true;
        }

        private void StartReplay(StartPlaybackMessage msg)
        {
            try
            {
                // The replay system is replaced before loading. On failure it is stopped, the
                // match exit is queued and the error is printed to the console.
                using (BinaryReader reader = new BinaryReader(File.OpenRead(msg.PlaybackFilename)))
                {
                    Logger.Log("Loading replay file " + msg.PlaybackFilename);
                    this.TheReplaySystem = new InversionGameReplaySystem(EReplayMode.Replay);
                    this.TheReplaySystem.LoadReplay(reader);
                    this.TheReplaySystem.BeginReplay();
                }
                GameUtils.SetReplayControllerEnable(TheReplaySystem, 0xF);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error reading playback file " + msg.PlaybackFilename);
                Console.WriteLine(e);
                if (null != TheReplaySystem)
                {
                    TheReplaySystem.StopReplay();
                    QueueExitGame();
                }
            }
        }

        private void StartPlayback_Old(StartPlaybackMessage msg)
        {
            // If the match is not found, the record file is loaded once and the lookup retried;
            // the index is passed on even if it is still -1.
            int matchIndex = PlaybackSystem.ThePlaybackSystem.GetMatchIndex(msg.PlaybackFilename, msg.MatchIndex);

            if (-1 == matchIndex)
            {
                // Try once more
                PlaybackSystem.ThePlaybackSystem.LoadGameRecord(msg.PlaybackFilename, true);
                matchIndex = PlaybackSystem.ThePlaybackSystem.GetMatchIndex(msg.PlaybackFilename, msg.MatchIndex);
            }

            PlaybackSystem.ThePlaybackSystem.StartMatch(this, matchIndex, msg.bExitOnInput);
        }

        public override void UpdatePlaybackSystem(float deltaTime, bool bSimulate)
        {
            // Replays advance through TheReplaySystem.Update, so the base playback update is
            // skipped while one plays.
            if (null != TheReplaySystem && TheReplaySystem.IsPlayingBack())
            {
                return;
            }

            base.UpdatePlaybackSystem(deltaTime, bSimulate);
        }

        private void SetHUDControllerPauseState(bool bPaused, int userIndex)
        {
            // A userIndex below 0 means all four slots. A HUD is enabled only when unpaused and
            // its user is signed in and active.
            for (int i = 0; i < 4; i++)
            {
                if (userIndex < 0 || i == userIndex)
                {
                    if (this.HUDControllers[i] != null)
                    {
                        // Safety, since we considering this action even if the player is disconnected.
                        LocalUser user = LocalUser.GetUser((PlayerIndex)i);
                        HUDControllers[i].bPaused = bPaused;
                        HUDControllers[i].SetEnabled(!bPaused && null != user && user.IsActive());
                    }
                }
            }
        }
        public void Exit()
        {
            // Marks the calling thread as the simulation thread before teardown.
            ThreadHelpers.SetThreadID((int)EThreadID.Simulation);

            ExitSimulation();

            // The UI loop has been exited, so UI destroy must be called from this thread.
            foreach (UserInterface ui in UIManager.GetManager().UserInterfaces)
            {
                ui.Destroy();
            }

            UICharacterSelectScreen.ShutDownCommon();
        }

		private void CreatePlayerCameras()
        {
            // Camera indices count only players with fighters, so fighters in slots 0 and 2 get
            // cameras 0 and 1.
            int cameraIndex = 0;
			for (int i = 0; i < Simulation.Players.Count; i++)
            {
				Player player = Simulation.Players[i];

				if (player != null && player.Fighter != null)
			    {
					CreatePlayerCamera(player, cameraIndex);
                    cameraIndex++;
				}
			}
		}

        private void CreatePlayerCamera(Player playa, int playerIndex)
        {
            // Camera Setup
            bool setup = (null == Simulation.MainCamera);
            // The first call creates the camera from this player's controller and makes it the
            // main camera; later calls find MainCamera already set.
            if (setup)
            {
                playa.CreateCamera(this.Simulation.GameScene,
                    (PlayerFighterController)playa.Fighter.Controller);
                Simulation.MainCamera = playa.Cam;
            }

            // Campaign and networked games use a solo camera: only index 0 gets the solo
            // behaviours, and other indices return without sharing the camera.
            if (LaunchParams.GameType == EGameType.OldCampaign || LaunchParams.SessionType != ESessionType.Local)
            {
                if (playerIndex == 0) // Not running any local co-op
                {
                    playa.SetDefaultSoloCameraBehaviors();
                }
                return;
            }

            // Shared camera setup
            Vector2 arenaIniCamOffset = Simulation.TheWorld.TheArena.Properties.CameraOffset;
            // Local games share one camera. The first player places it at the arena's offset while
            // keeping its depth, and later players point at the main camera.
            if (setup)
            {
                playa.Cam.Data.ViewMatrix.Translation = new Vector3(arenaIniCamOffset.X, arenaIniCamOffset.Y, playa.Cam.Data.ViewMatrix.Translation.Z);
            }
            else
            {
                playa.Cam = Simulation.MainCamera;
            }

            bool viewSettingsChanged = setup; // Means that we need another CameraCreation (done btw in the SetCameraBehaviors)

            // set up cheat manager
            CheatManager cm = CheatManager.GetManager();

            // Cheat-manager camera setup is skipped when this is called off the simulation thread.
            if (ThreadHelpers.GetThreadID() == (int)EThreadID.Simulation)
            {
                // The camera behaviors may have hooked up to thread-unsafe cheat manager stuff.
                cm.SetWorld(Simulation.TheWorld);
                cm.SetCameraBehaviors(playa, viewSettingsChanged);
            }
        }

        private String GetCommandLineMap()
        {
            // The +map argument takes precedence; otherwise a non-empty ini LaunchLevel is used;
            // otherwise the result is null.
            String cmdLineMap = EngineGlobalSettings.GetCommandLineArgValue("+map");
            if (!string.IsNullOrWhiteSpace(cmdLineMap))
            {
                return cmdLineMap;
            }

            if (GameConfig.LaunchLevel != null && GameConfig.LaunchLevel.Length > 0)
            {
                return GameConfig.LaunchLevel;
            }

            return null;
        }

        private String GetDefaultMap()
        {
            // Falls back to the first arena in the game type's list, which must not be empty.
            String retVal = GetCommandLineMap();

            if (null != retVal)
            {
                // Special command line map or ini setting for map launch
                return retVal;
            }

            // Otherwise take the first map for the game type
            DynamicArray<ArenaDesc> mapList = GetMapListForGameType(LaunchParams.GameType);

            return mapList[0].Filename;
        }

        public override void SetFixedDeltaTime(float deltaTime)
        {
            if(Simulation != null)
            {
                // Ignored when no simulation exists.
                Simulation.FixedTimeStep = deltaTime;
            }
        }

        public override void StartPlayback(PlaybackSystem playbackSystem)
        {
            // Recorded playback turns off demo mode and analytics.
            DemoPlaybackManager.ThePlaybackManager.DisableDemoMode();
            AnalyticsSystem.DisableAnalytics();
        }
        public override void EndPlayback(PlaybackSystem playbackSystem)
        {
            // Ending a playback exits the match through the same queued path the UI uses.
            QueueExitGame();
        }

        public override void ProcessPlaybackDatapoint(PlaybackSystem playbackSystem, ref PlaybackSystem.PlaybackDatapoint datapoint)
        {
            // Launch events restart a match, and exit, session-exit and arena-complete events end
            // both the match and the playback. Other events go to the simulation, which returns
            // true when the datapoint names a fighter to update.
            if (datapoint.EventName.Equals("Game:Match:Launch"))
            {
                HandleLaunchGamePlaybackEvent(ref datapoint);
            }
            else if (datapoint.EventName.Equals("Game:Match:Exit") ||
                     datapoint.EventName.Equals("App:LocalSession:Exit") ||
                     datapoint.EventName.Equals("Game:Arena:Complete"))
            {
                QueueExitGame();
                PlaybackSystem.ThePlaybackSystem.End(this);
            }
            else if (Simulation != null)
            {
                if (Simulation.HandlePlaybackEvent(this, playbackSystem, ref datapoint))
                {
                    // The recorded network ID is mapped to the current one. If it names a Fighter,
                    // the datapoint is applied to it; otherwise it is applied to the playback
                    // system.
                    short netID = playbackSystem.GetPlaybackNetID((short)datapoint.GetTheIntVal());
                    Fighter fighter = GameStateObject.GetObject(netID) as Fighter;
                    if (fighter != null)
                    {
                        this.Simulation.ApplyDatapointToFighter(playbackSystem, fighter, ref datapoint);
                    }
                    else
                    {
                        playbackSystem.ApplyDatapoint(ref datapoint);
                    }
                }
            }
        }

        private void HandleLaunchGamePlaybackEvent(ref PlaybackSystem.PlaybackDatapoint datapoint)
        {
            // Reuses the current LaunchParams object when one exists, changing it in place;
            // otherwise a new one is created.
            var launchParams = LaunchParams ?? new GameLaunchParameters();
            // A None-mode replay system, so CreateSimulation does not create a recorder during the
            // playback.
            TheReplaySystem = new InversionGameReplaySystem(EReplayMode.None);

            if (datapoint.HasKey("DeterministicRandomSeed"))
            {
                // A recorded seed replaces the current deterministic seed before BeginMatch, which
                // then keeps it.
                MiscMath.DeterministicRandomSeed = datapoint.GetInt("DeterministicRandomSeed");
            }

            string gameTypeStr = datapoint.GetString("GameType");
            // The game type is parsed by name, then defaults are applied for the four listed
            // modes; other types keep their current settings.
            int gameTypeInt = TypeHelpers.GetEnumValue(typeof(EGameType), gameTypeStr);
            launchParams.GameType = (EGameType)gameTypeInt;
            if (EGameType.Deathmatch == launchParams.GameType)
            {
                launchParams.SetDefaultDeathmatchValues();
            }
            else if (EGameType.TeamDeathmatch == launchParams.GameType)
            {
                launchParams.SetDefaultTeamDeathmatchValues();
            }
            else if (EGameType.CaptureTheFlag == launchParams.GameType)
            {
                launchParams.SetDefaultCaptureTheFlagValues();
            }
            else if (EGameType.Soccer == launchParams.GameType)
            {
                launchParams.SetDefaultSoccerValues();
            }

            if (datapoint.HasKey("MaxPlayers"))
            {
                // Recorded counts are one above the stored value, so a recorded 4 is stored as 3;
                // with no key, Four is used.
                launchParams.MaxPlayers = (ENumPlayers)(datapoint.GetInt("MaxPlayers") - 1);
            }
            else
            {
                launchParams.MaxPlayers = ENumPlayers.Four;
            }
            launchParams.LevelName = datapoint.GetString("Level");

            if (datapoint.HasKey("Characters"))
            {
                string charDefStr = datapoint.GetString("Characters");
                char[] splitParams = new char[] { ';' };
                string[] charDefs = charDefStr.Split(splitParams);
                // Characters are separated by ';' in slot order, and an empty entry clears that
                // slot.
                SetCharacterSelections(charDefs);
            }

            LaunchLobby(launchParams);
        }

        #region Character Selection Support
        private void InitPlayableCharacters()
        {
            // Returns early once CharacterDB is loaded, so the AI set is also built only once.
            if (CharacterDB.IsLoaded())
            {
                return;
            }

            string[] characterSheets =
            {
                StickmanMultiplayerCharDefs.GetAssetPath(),
                StickwomanMultiplayerCharDefs.GetAssetPath(),
                MastodonCharDefs.GetAssetPath(),
                SkullKidCharDefs.GetAssetPath(),
                NinjaCharDefs.GetAssetPath(),
                SamuraiEddyCharDefs.GetAssetPath(),
                RaidenCharDefs.GetAssetPath(),
                HorusCharDefs.GetAssetPath(),
                GuardianCharDefs.GetAssetPath(),
                ScarabCharDefs.GetAssetPath(),
                MummyCharDefs.GetAssetPath(),
                MinionCharDefs.GetAssetPath(),
                CaptainViridianCharDefs.GetAssetPath(),
                GoblinKingCharDefs.GetAssetPath(),
                JonvievCharDefs.GetAssetPath(),
                JuanCharDefs.GetAssetPath(),
                LocksmithCharDefs.GetAssetPath(),
                GentlemanCharDefs.GetAssetPath()
            };
            // The sheets are the loaded character arrays' asset paths, in field order. The AI set
            // is built after loading because it looks names up in CharacterDB.
            CharacterDB.Load(characterSheets);

            InitAICharacterSet();
        }
        #endregion

        #region Twitch Functions
        public bool IsTwitchVotingEnabled()
        {
            // Needs a joined channel and mutator voting enabled in the game's settings.
            return TwitchStatus == ETwitchConnectionStatus.JoinedChannel && InversionGame.TheGame.TwitchSettings.EnableMutatorVoting;
        }
        #endregion

        #region Printing and Cheats
        public void PrintMemoryStatistics(string message)
        {
            ((InversionGame)(TheGameLoop.TheGame)).PrintMemoryStatistics(message);
        }

        public void Log(object obj)
        {
            if(obj != null)
            {
                Logger.Log(obj.ToString());
            }
        }

        #endregion

        public static DynamicArray<ArenaDesc> GetMapListForGameType(EGameType gameType)
        {
            DynamicArray<ArenaDesc> mapList;

            // OldCampaign, CaptureTheFlag and Soccer have their own lists; every other type, team
            // deathmatch included, uses DeathmatchArenaList.
            if (gameType == EGameType.OldCampaign)
            {
                mapList = InversionGameCode.SPArenaProgressionList;
            }
            else if (EGameType.CaptureTheFlag == gameType)
            {
                mapList = InversionGameCode.CTFArenaList;
            }
            else if (EGameType.Soccer == gameType)
            {
                mapList = InversionGameCode.SoccerArenaList;
            }
            else
            {
                mapList = InversionGameCode.DeathmatchArenaList;
            }

            return mapList;
        }

        public static int GetMapIndexFromFilename(string mapFilename, EGameType gameType)
        {
            // Compared against Filename exactly and case-sensitively; a null or unknown name gives
            // -1.
            if (mapFilename == null)
                return -1;

            DynamicArray<ArenaDesc> mapList = GetMapListForGameType(gameType);

            for (int i = 0; i < mapList.Count; ++i)
            {
                if (mapFilename.Equals(mapList[i].Filename))
                {
                    return i;
                }
            }

            return -1;
        }

        public static ArenaDesc GetMapEntryFromFilename(string mapFilename, EGameType gameType)
        {
            int idx = GetMapIndexFromFilename(mapFilename, gameType);

            if (idx >= 0)
            {
                DynamicArray<ArenaDesc> mapList = GetMapListForGameType(gameType);
                return mapList[idx];
            }

            // An unknown filename gives a new description that uses the filename as both file and
            // friendly name.
            return new ArenaDesc() { Filename = mapFilename, FriendlyName = mapFilename };
        }

        public static int GetMapIndexFromFriendlyName(string friendlyName, EGameType gameType)
        {
            // friendlyName must not be null, since Equals is called on it; matching is exact and
            // case-sensitive.
            DynamicArray<ArenaDesc> mapList = GetMapListForGameType(gameType);

            for (int i = 0; i < mapList.Count; ++i)
            {
                if (friendlyName.Equals(mapList[i].FriendlyName))
                {
                    return i;
                }
            }

            return -1;
        }

        public static ArenaDesc GetMapEntryFromFriendlyName(string friendlyName, EGameType gameType)
        {
            int idx = GetMapIndexFromFriendlyName(friendlyName, gameType);

            if (idx >= 0)
            {
                DynamicArray<ArenaDesc> mapList = GetMapListForGameType(gameType);
                return mapList[idx];
            }

            // An unknown friendly name gives a new description that uses the name as both file and
            // friendly name.
            return new ArenaDesc() { Filename = friendlyName, FriendlyName = friendlyName };
        }

        public static string GetFriendlyMapName(string mapFilename, EGameType gameType)
        {         
            // Returns the filename itself when the arena is not in the mode's list.
            return GetMapEntryFromFilename(mapFilename, gameType).FriendlyName;
        }

        public static string GetMapFilenameFromFriendlyName(string friendlyName, EGameType gameType)
        {
            // Example: an unknown Temple becomes Temple.inv and then ../Temple.inv, while
            // ../Arenas/Temple.inv from the list passes both checks unchanged.
            ArenaDesc desc = GetMapEntryFromFriendlyName(friendlyName, gameType);

            string filename = desc.Filename;

            // All arenas should end in INV anyways, but if not, we forgot to add it somewhere
            if (!filename.EndsWith(".inv"))
            {
                filename += ".inv";
            }

            if (Path.GetFileName(filename).Equals(filename))
            {
                // if it's just the filename, the path information is missing
                filename = "../" + filename;
            }

            return filename;
        }

        public override void UpdateSettings()
        {
            base.UpdateSettings();

            // Pending save data loaded earlier is applied after the base settings update.
            if (InversionGame.TheGame.PendingLoadedSaveData != null)
            {
                InversionGame.TheGame.OnSaveDataLoaded();
            }
        }

        private void InformUIOfCustomControls()
        {
            InversionGame game = (InversionGame)TheGameLoop.TheGame;
            game.InformUIOfCustomControls();
        }

        private int[] GetPlayerTeams()
        {
            // Built lazily. Team modes alternate Blue, Red, Blue, Red by slot; other modes give
            // each slot its own number from 0 to 3.
            if(PlayerTeams == null)
            {
                // Default back to FFA if we launch to something that doesn't set team assignments.
                // This should also be considered the default if we go to a game type which sets the values to null
                // for whatever reason.
                GameLaunchParameters launchParams = LaunchParams ?? new GameLaunchParameters();
                if (GameLaunchParameters.IsTeamGameType(launchParams.GameType))
                {
                    this.PlayerTeams = new int[] { (int)EFighterTeam.Blue, (int)EFighterTeam.Red, (int)EFighterTeam.Blue, (int)EFighterTeam.Red };
                }
                else
                {
                    PlayerTeams = new int[] { 0, 1, 2, 3 };
                }
            }
            return PlayerTeams;
        }

        private int GetPlayerTeam(int player)
        {
            // Ensures the array exists before indexing; player must be between 0 and 3.
            GetPlayerTeams();
            return PlayerTeams[player];
        }

        private int GetPlayerTeam(PlayerIndex player)
        {
            return GetPlayerTeam((int)player);
        }

        public void SetDefaultTeamsForGameType()
        {
            // Discards the current teams, rebuilds the defaults for the current LaunchParams, then
            // hands the same array instance to the simulation.
            this.PlayerTeams = null;
            GetPlayerTeams();   // initialize the PlayerTeams array to default based on launch param gametype
            if (Simulation != null)
            {
                Simulation.PlayerTeams = PlayerTeams;
            }
        }

        public bool Paused
        {
            get { return bPaused; }
            set
            {
                // Side effects fire only on a change: pausing pauses the simulation, and unpausing
                // unpauses it and re-enables the HUDs of active users. The field and the game
                // type's pause flag are written on every set.
                if (value != bPaused)
                {
                    if (value)
                    {
                        PauseChangeStatus = EPauseChangeStatus.JustPaused;
                        if (null != Simulation)
                        {
                            Simulation.Pause();
                        }
                    }
                    else
                    {
                        PauseChangeStatus = EPauseChangeStatus.JustUnpaused;

                        if (null != Simulation)
                        {
                            Simulation.Unpause();
                            
                            SetHUDControllerPauseState(false, -1);
                        }
                    }
                }

                bPaused = value;

                if (null != Simulation && null != Simulation.TheWorld && null != Simulation.TheWorld.TheGameType)
                {
                    Simulation.TheWorld.TheGameType.SetPaused(value);
                }
            }
        }
    }
}
