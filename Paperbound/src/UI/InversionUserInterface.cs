/*
 * Runs a front end whose menu screens are drawn onto the pages of books in a LibraryScene, and
 * tracks game state reported by the simulation thread. Screen pushes and pops on the base
 * UserInterface become page flips through ScreenPushAction and ScreenPopAction. Every Update
 * decides whether the UI camera renders into the current book page, into a dummy target while a
 * book closes, or into the backbuffer during play. Arena selection walks the map list for the
 * current game type, stores the chosen level in the shared GameLaunchParameters kept in
 * UIDataStash, and selects or opens the book holding it. Thread messages such as GameStarted and
 * GameExiting set flags and countdown timers that Update reads on later frames. Twitch chat
 * connection, mutator votes and betting rounds also go through messages, and static helpers wrap
 * the UIDataStash keys shared with other screens.
 */
using System;
using System.Linq;
using GameWork;
using GameWork.Callbacks;
using GameWork.Localization;
using GameWork.Streaming;
using GameWork.Threading;
using GameWork.Threading.Messages;
using GameWork.UI;
using GameWork.Graphics;
using Inversion2D.GameLaunching;
using Inversion2D.MainLoop;
using Inversion2D.ThreadMessages;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Inversion2D.UI
{
	/// <summary>
	/// Owns the LibraryScene, whose book pages act as render targets for the UI scene, and an
	/// OverlayScene with its own camera that holds the arena-selection hints. Most state changes
	/// arrive as thread messages and take effect on the next Update.
	/// </summary>
	public class InversionUserInterface : GameWork.UI.UserInterface
	{
		/// <summary>
		/// Image paths for the _PS4 controller set. SetControllerImageType copies them into the
		/// A/B/X/Y image fields: Cross goes to A, Circle to B, Square to X and Triangle to Y.
		/// </summary>
		public const string ControlsImage_PS4 = "UI/PS4/DefaultControls_PS4";
		public const string ThumbstickImage_PS4 = "UI/PS4/Thumbstick_PS4";
		public const string CrossButtonImage_PS4 = "UI/PS4/DS4_CrossButton";
		public const string CircleButtonImage_PS4 = "UI/PS4/DS4_CircleButton";
		public const string SquareButtonImage_PS4 = "UI/PS4/DS4_SquareButton";
		public const string TriangleButtonImage_PS4 = "UI/PS4/DS4_TriangleButton";
		
		/// <summary>
		/// Image paths for the _X360 controller set. The constructor assigns this set first, before
		/// UpdateControllerImageType may replace it with the set named in the graphics settings.
		/// </summary>
		public const string ControlsImage_X360 = "UI/DefaultControls";
		public const string ThumbstickImage_X360 = "UI/XboxThumbstick";
		public const string AButtonImage_X360 = "UI/XBox_AButton";
		public const string BButtonImage_X360 = "UI/XBox_BButton";
		public const string XButtonImage_X360 = "UI/XBox_XButton";
		public const string YButtonImage_X360 = "UI/XBox_YButton";
		
		/// <summary>
		/// What PerformPageAction does to the current book. None leaves the book alone but still
		/// refreshes the render target, and it is the value used to stop screen changes from
		/// flipping pages.
		/// </summary>
		public enum EPageAction
		{
			None = 0,
			FlipNext = 1,
			FlipPrev = 2,
			CloseBook = 3,
		}

		/// <summary>
		/// Read by OnScreenPush and OnScreenPop. GameStarted sets both to None so popping every
		/// screen does not animate the book. GameExiting restores FlipNext and FlipPrev, and so
		/// does Update whenever the main book is current with no game active or launching.
		/// </summary>
		public EPageAction ScreenPushAction;
		public EPageAction ScreenPopAction;

		/// <summary>
		/// Created in the constructor and hidden until Update sees an active screen whose name is
		/// not "SplashScreen".
		/// </summary>
		public LibraryScene LibraryScene { get; private set; }
		
		/// <summary>
		/// While true, Update pushes a level preview screen if none is in the stack and runs the
		/// queued page-update countdown. BeginSelectingArena sets it, GameExiting sets it when a
		/// preview is active, and StopSelectingArena clears it when a game starts.
		/// </summary>
		public bool bSelectingArena { get; private set; }
		/// <summary>
		/// Set by the GameStarted message and cleared only in SwapToFullLibraryScene, which runs
		/// when the exit countdown ends, so it stays true for about 0.9 seconds after GameExiting.
		/// </summary>
		public bool bGameActive { get; private set; }
		/// <summary>
		/// True from OnGameLaunched until the GameStarted message arrives. During that span it
		/// keeps the library zoomed in and stops Update from restoring the flip actions.
		/// </summary>
		public bool bGameLaunching { get; private set; }

		/// <summary>
		/// Set by BeginDemoModePlayback. While true, Update neither changes the close zoom nor
		/// updates the library scene, and the library camera keeps clearing. Cleared by
		/// SwapToFullLibraryScene.
		/// </summary>
		private bool bDemoModeReplayActive = false;
		/// <summary>
		/// Set by OnReplayLaunching. On GameExiting it makes an active game return to the main book
		/// instead of the selected arena's book.
		/// </summary>
		private bool bReplayActive = false;

		/// <summary>
		/// Filename and match index stored by EnqueueReplay and sent by LaunchQueuedReplay once
		/// ReplayCountdownTimer runs out. Both are reset after sending.
		/// </summary>
		private string QueuedReplayFilename = null;
		private int QueuedReplayMatchIndex;
		/// <summary>
		/// Seconds left before the queued replay starts. Update counts it down only on frames when
		/// ExitGameCountdownTimer is not running.
		/// </summary>
		private float ReplayCountdownTimer = 0;

		/// <summary>
		/// Set to 0.9 seconds by GameExiting. While it is above zero, SetCurrentRenderTarget does
		/// not choose the backbuffer. When it drops below zero, Update swaps back to the full
		/// library scene and zeroes it.
		/// </summary>
		private float ExitGameCountdownTimer = 0;
		/// <summary>
		/// Seconds since the last page action that changed something. PerformPageAction zeroes it,
		/// and Update adds each frame's delta to it.
		/// </summary>
		public float TimeSinceLastPageFlip = 0;

		/// <summary>
		/// Any value other than zero means a page update is pending for QueuedArenaSelection. It is
		/// set to 0.35 by QueueArenaSelectionPageUpdate, counted down by DoArenaSelection, and
		/// tested against zero by IsArenaSelectionQueued.
		/// </summary>
		private float ArenaSelectionPageUpdateCountdownTimer = 0;
		/// <summary>
		/// Arena whose preview page is waiting on the countdown. It is reset to a default ArenaDesc
		/// once that page is updated.
		/// </summary>
		private ArenaDesc QueuedArenaSelection;

		/// <summary>
		/// Set by the GameExited message. Update clears it once the library is not close-zoomed and
		/// both the scene and its camera are idle.
		/// </summary>
		private bool bGarbageCollectionRequested;
		/// <summary>
		/// Makes sure the UIDoneLoading message goes to the simulation thread once, on the first
		/// frame the library is initialized and no content is streaming.
		/// </summary>
		private bool bMultithreadingMessageSent;
		/// <summary>
		/// Set when a FirstTimeUI message arrives. This class never clears it.
		/// </summary>
		public static bool bFirstTimeUI;

		/// <summary>
		/// Scene with its own UI-coordinate camera that holds the arena-selection hint text and
		/// button sprites. It is ordered one above the library scene.
		/// </summary>
		private Scene OverlayScene;
		/// <summary>
		/// These seven hint objects are created together the first time UpdateOverlayScene shows
		/// arena-selection hints, and they stay null until then. Destroy uses ArenaSelectionHint
		/// alone to decide whether all of them exist.
		/// </summary>
		private ScreenTextControlProxy ArenaSelectionHint;
		private ScreenTextControlProxy OpenHint;
		private Sprite2DAnimating OpenButtonSprite;
		private ScreenTextControlProxy RandomHint;
		private Sprite2DAnimating RandomButtonSprite;
		private ScreenTextControlProxy BackHint;
		private Sprite2DAnimating BackButtonSprite;
		
		/// <summary>
		/// Replaced with the payload of each ProgramState message. It starts as SplashScreen.
		/// </summary>
		public EProgramState ProgramState { get; private set; }
		
		private Metagame TheMetagame;

		public Metagame GetMetagame()
		{
			return TheMetagame;
		}
		
		/// <summary>
		/// Destroys any previous metagame through TypeHelpers.DestroyReference before storing the
		/// new one. Only when null is passed is a MetagameData message with a null payload sent to
		/// the simulation thread. A non-null metagame is stored without any message.
		/// </summary>
		public void SetMetagame( Metagame meta )
		{
			TypeHelpers.DestroyReference( ref TheMetagame );
			TheMetagame = meta;
			if( meta == null )
			{
				GenericMessage Message = new GenericMessage( "MetagameData", null, EThreadID.UI, EThreadID.Simulation );
				ThreadMessageManager.GetManager().SendMessage( Message );
			}
		}
		
		/// <summary>
		/// Yes/No toggles that all default to Yes. They are passed with the launch parameters to
		/// PaperboundHelpers.GetLevelPreviewScreenName when a level preview screen is pushed.
		/// </summary>
		public class RandomGameModesOptions
		{
			[Editable( FriendlyName="Classic Versus" )]
			public EYesNo ClassicVersus = EYesNo.Yes;
			
			[Editable( FriendlyName="Last Man Standing" )]
			public EYesNo LastManStanding = EYesNo.Yes;
			
			[Editable( FriendlyName="Long Live the King" )]
			public EYesNo LongLiveTheKing = EYesNo.Yes;
			
			[Editable( FriendlyName="Capture the Quill" )]
			public EYesNo CaptureTheQuill = EYesNo.Yes;
			
			[Editable]
			public EYesNo RandomMutators = EYesNo.Yes;
			
			[Editable]
			public EYesNo AllowInfernoMaps = EYesNo.Yes;
			
			[Editable]
			public EYesNo RandomScoreLimit = EYesNo.Yes;
			
			[Editable]
			public EYesNo RandomTeams = EYesNo.Yes;
		}
		/// <summary>
		/// Handed out and replaced by reference. SetRandomFreePlayOptions stores the caller's
		/// object as it is.
		/// </summary>
		private RandomGameModesOptions RandomFreePlayOptions = new RandomGameModesOptions();
		
		public RandomGameModesOptions GetRandomFreePlayOptions()
		{
			return RandomFreePlayOptions;
		}
		
		public void SetRandomFreePlayOptions( RandomGameModesOptions options )
		{
			RandomFreePlayOptions = options;
		}
		
		/// <summary>
		/// Counts the connection attempts TwitchUpdate has started. This class only ever increments
		/// it, so automatic reconnects stop after MaxTwitchConnectAttempts.
		/// </summary>
		public int TwitchConnectAttemptCount;
		private ETwitchConnectionStatus _twitchStatus;
		public string TwitchErrMsg;

		/// <summary>
		/// Every assignment, even one that repeats the current value, sends a TwitchStatus message
		/// to the simulation thread, so that thread stays in step with the UI's status.
		/// </summary>
		public ETwitchConnectionStatus TwitchStatus
		{
			get
			{
				return _twitchStatus;
			}
			set
			{
				_twitchStatus = value;
				ThreadMessageManager.GetManager().SendMessage( new GenericMessage( "TwitchStatus", _twitchStatus, EThreadID.UI, EThreadID.Simulation ) );
			}
		}
		
		public void FailTwitchConnection()
		{
			TwitchStatus = ETwitchConnectionStatus.ConnectionFailed;
		}

		/// <summary>
		/// Maps each of the five known statuses to a fixed identifier string and throws
		/// NotImplementedException for any other value.
		/// </summary>
		public string GetTwitchStatusDescription()
		{
			switch( TwitchStatus )
			{
			case ETwitchConnectionStatus.NotConnected:					return "Status_NotConnected";
			case ETwitchConnectionStatus.Connecting:			return "Status_Connecting_To_Service";
			case ETwitchConnectionStatus.ConnectedToServer:				return "Status_Joining_Channel";
			case ETwitchConnectionStatus.JoinedChannel:						return "Status_Connected";
			case ETwitchConnectionStatus.ConnectionFailed:				return "Status_ConnectionFailed";
			}
			
			throw new NotImplementedException( "Unhandled Twitch Connection Status: " + TwitchStatus );
		}

		/// <summary>
		/// Snapshot of the front end taken before a game or demo playback: the visible screens'
		/// archetype names in stack order, plus the current book's name, animation status and
		/// animation time. ApplyMenuState rebuilds the menus from it.
		/// </summary>
		private struct MenuState
		{
			public DynamicArray< string > ScreenArchetypesStack;
			public string CurrentBook;
			public LibraryScene.Book.EAnimStatus BookAnimStatus;
			public float BookAnimTime;

			/// <summary>
			/// Must run before SavePreGameMenuState, because a default MenuState has a null
			/// ScreenArchetypesStack. The constructor calls it.
			/// </summary>
			public void Init()
			{
				ScreenArchetypesStack = new DynamicArray< string >( 10 );
			}
		}

		private MenuState PreGameMenuState = new MenuState();

		/// <summary>
		/// Starts with FlipNext/FlipPrev page actions, no betting round (-1) and the splash-screen
		/// program state. The library layout comes from command-line flags checked in a fixed
		/// order: -stacked wins over -circular, then -pedestalsflying. With no flag, or with
		/// -pedestalspanning, the layout is PedestalsPanning.
		/// </summary>
		public InversionUserInterface( Vector2 viewportOrigin, Vector2 viewportSize )
			: base( viewportOrigin, viewportSize )
		{
			ScreenPushAction = EPageAction.FlipNext;
			ScreenPopAction = EPageAction.FlipPrev;
			
			DefaultControlsImage = ControlsImage_X360;
			ThumbstickImage = ThumbstickImage_X360;
			AButtonImage = AButtonImage_X360;
			BButtonImage = BButtonImage_X360;
			XButtonImage = XButtonImage_X360;
			YButtonImage = YButtonImage_X360;

			// 27 seconds is the betting end delay used when a RoundStarted message arrives.
			BettingMgr = new BettingManager();
			BettingCountdownDuration = 27.0f;
			CurrentBettingRound = -1;
			TwitchErrMsg = "";
			// -1 makes the first SelectRandomArena build a fresh shuffled list, together with the
			// null CachedRandomArenaList.
			LastRandomIndexIndex = -1;

			ProgramState = EProgramState.SplashScreen;
			PreGameMenuState.Init();
			
			LibraryScene.ELibrarySceneType startingSceneType = LibraryScene.ELibrarySceneType.PedestalsPanning;
			if( EngineGlobalSettings.HasCommandLineArg( "-stacked" ) )
				startingSceneType = LibraryScene.ELibrarySceneType.StackedBooks;
			else if( EngineGlobalSettings.HasCommandLineArg( "-circular" ) )
				startingSceneType = LibraryScene.ELibrarySceneType.Circular;
			else if( EngineGlobalSettings.HasCommandLineArg( "-pedestalsflying" ) )
				startingSceneType = LibraryScene.ELibrarySceneType.PedestalsFlyOut;
			else if( EngineGlobalSettings.HasCommandLineArg( "-pedestalspanning" ) )
				startingSceneType = LibraryScene.ELibrarySceneType.PedestalsPanning;
			
			LibraryScene = new LibraryScene( startingSceneType );
			// Hidden until Update sees an active screen that is not the splash screen.
			LibraryScene.SetVisibility( false );

			Scene.GetCameraControlProxy( 0 ).Data.bForceClear = true;

			OverlayScene = new Scene( "OverlayScene" );

			OverlayScene.SpriteBatcher.bUIcoordinates = true;

			// The camera name and numeric arguments are passed to the CameraControlProxy
			// constructor as they stand. The camera is then set up for UI coordinates over the
			// same viewport as this interface.
			GameWork.Graphics.CameraControlProxy cameraProxy = new GameWork.Graphics.CameraControlProxy( Scene.CurrentDevice, "UIOverlayCam", 646464, 0, 0, false, RenderCamera.ERenderPass.Regular, 1 );
			cameraProxy.Data.UseUICoordinates( viewportOrigin, viewportSize );
			OverlayScene.AddCamera( cameraProxy );
			
			// Ties the overlay's order to the library scene's sort index, one step above it.
			OverlayScene.SortIndex = LibraryScene.Scene.SortIndex + 1;
			
			UpdateControllerImageType();
			
			// Writes Normal into UIDataStash, so GetAIBotDifficulty returns Normal until something
			// stores a different value.
			StoreAIBotDifficulty(EBotDifficulty.Normal);
		}

		/// <summary>
		/// Destroys the base UI and the library scene, then the hint proxies and sprites if they
		/// were ever created. All hint references are nulled so a later UpdateOverlayScene would
		/// find them missing.
		/// </summary>
		public override void Destroy()
		{
			base.Destroy();

			LibraryScene.Destroy();

			// All seven hint objects are created together, so this one check covers each of them.
			if( ArenaSelectionHint != null )
			{
				ArenaSelectionHint.Destroy();
				OpenHint.Destroy();
				RandomHint.Destroy();
				BackHint.Destroy();
				
				OpenButtonSprite.Clear();
				RandomButtonSprite.Clear();
				BackButtonSprite.Clear();
				
				ArenaSelectionHint = null;
				OpenHint = null;
				RandomHint = null;
				BackHint = null;
				
				OpenButtonSprite = null;
				RandomButtonSprite = null;
				BackButtonSprite = null;
			}
		}

		protected override UserInterfaceInputHandler AllocateInputHandler()
		{
			return new InversionUserInterfaceInputHandler( this );
		}
		
		/// <summary>
		/// Returns false in two cases: the main book is opening or has an open queued, or a book
		/// other than the main one is current while UILaunchGameScreen is active. Otherwise the
		/// base class decides.
		/// </summary>
		public override bool IsScreenPopAllowed()
		{
			// While the book is opening, wait. Cannot go back from the book main menu screen.
			if( LibraryScene.IsInitialized() )
			{
				LibraryScene.Book currentBook = LibraryScene.GetCurrentBook();
				if( IsMainBook(currentBook) )
				{
					if( LibraryScene.Book.EAnimStatus.Opening == currentBook.AnimStatus || currentBook.bOpenQueued )
					{
						return false;
					}
				}
				else if( this.ActiveScreen is UILaunchGameScreen )
				{
					return false;
				}
			}
			return base.IsScreenPopAllowed();
		}
		
		public override bool ScreenNeedsToFinishAnimation( UIScreen screen )
		{
			return base.ScreenNeedsToFinishAnimation(screen);
		}

		/// <summary>
		/// The base push runs first. The page flips only when the current book is fully Open, so
		/// screens pushed while a book is opening or closing change no page.
		/// </summary>
		protected override void OnScreenPush( UIScreen newTop )
		{
			base.OnScreenPush( newTop );

			if( LibraryScene.IsInitialized() )
			{
				LibraryScene.Book currentBook = LibraryScene.GetCurrentBook();
				if( currentBook != null && LibraryScene.Book.EAnimStatus.Open == currentBook.AnimStatus )
				{
					PerformPageAction( ScreenPushAction );
				}
			}
		}

		/// <summary>
		/// Leaving a level preview while no game is running reopens the main book before the base
		/// pop runs. After the pop, a fully open book gets ScreenPopAction, the same way pushes get
		/// ScreenPushAction.
		/// </summary>
		protected override void OnScreenPop( UIScreen oldTop )
		{
			if (oldTop is UILevelPreviewScreen && !bGameActive)
				OpenMainBook();
			
			base.OnScreenPop( oldTop );

			if( LibraryScene.IsInitialized() )
			{
				LibraryScene.Book currentBook = LibraryScene.GetCurrentBook();
				if( currentBook != null && LibraryScene.Book.EAnimStatus.Open == currentBook.AnimStatus )
				{
					PerformPageAction( ScreenPopAction );
				}
			}
		}

		/// <summary>
		/// Returns the flip result for FlipNext and FlipPrev. CloseBook and None count as success.
		/// TimeSinceLastPageFlip is zeroed only for a successful action other than None. The render
		/// target is refreshed on every path, so the UI camera points at whichever page is now
		/// current.
		/// </summary>
		private bool PerformPageAction( EPageAction action )
		{
			bool success = true;

			if( EPageAction.FlipNext == action )
			{
				success = LibraryScene.FlipPageNext();
			}
			else if( EPageAction.FlipPrev == action )
			{
				success = LibraryScene.FlipPagePrev();	
			}
			else if( EPageAction.CloseBook == action )
			{
				LibraryScene.CloseCurrentBook( LibraryScene.BookCloseSpeed );
			}

			if( success && EPageAction.None != action )
			{
				TimeSinceLastPageFlip = 0;
			}

			SetCurrentRenderTarget();

			return success;
		}
		
		/// <summary>
		/// Selects the book named "paperbound" and then opens it, using the library's standard open
		/// and close speeds.
		/// </summary>
		private void OpenMainBook()
		{
			LibraryScene.SelectBook( "paperbound", LibraryScene.BookOpenSpeed, LibraryScene.BookCloseSpeed );
			LibraryScene.OpenCurrentBook( LibraryScene.BookOpenSpeed );
		}

		/// <summary>
		/// True when a game is active and the library is close-zoomed or a demo replay is playing.
		/// </summary>
		private bool IsRenderingInGameUI()
		{
			return bGameActive && ( LibraryScene.bCloseZoom || bDemoModeReplayActive );
		}
		
		/// <summary>
		/// Chooses where the UI scene renders, checking in this order. Before the library is
		/// initialized it does nothing. When the in-game UI is rendering and no exit countdown is
		/// running, it uses the backbuffer. When the current book is closing, it uses the dummy
		/// target. In every other case it uses the current page. For example, in the 0.9 seconds
		/// after GameExiting the timer is positive, so rendering goes back to the book even though
		/// bGameActive is still true.
		/// </summary>
		void SetCurrentRenderTarget()
		{
			if( !LibraryScene.IsInitialized() ) 
			{
				return; // Book not initialized yet...too early ? 
			}
			else if( IsRenderingInGameUI() && ExitGameCountdownTimer <= 0 ) // no delay hack for game exit in progress 
			{
				BeginRenderingToBackbuffer();
			}
			else if( LibraryScene.GetCurrentBook().AnimStatus == LibraryScene.Book.EAnimStatus.Closing )
			{ 
				BeginRenderingToDummyRenderTarget();
			}
			else
			{
				BeginRenderToBookPage();
			}
		}

		private void BeginRenderingToDummyRenderTarget()
		{
			BeginRenderToOffscreenRenderTarget( LibraryScene.GetDummyRenderTarget() );
		}

		private void BeginRenderToBookPage()
		{
			BeginRenderToOffscreenRenderTarget( LibraryScene.GetCurrentPageRenderTarget() );
		}

		/// <summary>
		/// A sort index of -1 here and 100 in BeginRenderingToBackbuffer moves the UI scene between
		/// off-screen page rendering and drawing over the game. The UI camera is cleared on every
		/// frame it renders to a page.
		/// </summary>
		private void BeginRenderToOffscreenRenderTarget( RenderTargetControlProxy rt )
		{
			Scene.SortIndex = -1;
			GameWork.Graphics.CameraControlProxy sceneCamera = Scene.GetCameraControlProxy(0);
			sceneCamera.SetRenderTarget( rt );
			sceneCamera.Data.bForceClear = true;

			// The library camera clears unless the in-game UI is rendering. During a demo replay
			// it clears either way.
			LibraryScene.Camera.Data.bForceClear = !IsRenderingInGameUI() || bDemoModeReplayActive;
		}

		/// <summary>
		/// Null makes the UI camera render to the backbuffer. Clearing is turned off on both
		/// cameras, so the UI draws over the game frame.
		/// </summary>
		private void BeginRenderingToBackbuffer()
		{
			Scene.SortIndex = 100;
			GameWork.Graphics.CameraControlProxy sceneCamera = Scene.GetCameraControlProxy(0);
			sceneCamera.SetRenderTarget( null );
			sceneCamera.Data.bForceClear = false;

			LibraryScene.Camera.Data.bForceClear = false;
		}

		/// <summary>
		/// Runs once per frame in this order: metagame, arena preview upkeep, close zoom, the exit
		/// or replay countdown, library visibility and update, flip actions, render target,
		/// main-book check, overlay, the one-time loading message, Twitch reconnects and betting.
		/// Flags set by messages received between frames are read here.
		/// </summary>
		public override void Update( GameTime time )
		{
			base.Update( time );
			
			System.TimeSpan elapsed = time.ElapsedGameTime;
			// Built from the Milliseconds part of the elapsed time divided by 1000, so a 16 ms
			// frame gives 0.016 seconds.
			float deltaTime = (float)(elapsed.Milliseconds / 1000.0);
			
			if( TheMetagame != null )
			{
				TheMetagame.Update( time );
			}
			
			// Keeps a level preview in the stack for as long as arena selection is active, even if
			// something popped it.
			if( bSelectingArena && !IsScreenInStack<UILevelPreviewScreen>() )
			{
				PushScreenImmediately( PaperboundHelpers.GetLevelPreviewScreenName(GetGameLaunchParameters(), GetRandomFreePlayOptions()), null );
			}

			TimeSinceLastPageFlip += deltaTime;

			bool bIsLoadingScreen = ( ActiveScreen != null && ActiveScreen is UILoadingScreen );
			bool bControlsScreen = ( null != ActiveScreen as UIControlsScreen );
			bool bGameOptionsScreen = (ActiveScreen != null && ( ActiveScreen is UIOptionsScreen || ActiveScreen is UIGameLogicOptionsScreen || ActiveScreen is UIMutatorsScreen ) );
			
			// Zooms the library in when a game is running or launching, when there is no active
			// screen, or when a loading, controls or options-type screen is active. Demo replays
			// leave the zoom as it is.
			if (! bDemoModeReplayActive)
				LibraryScene.SetCloseZoom( bGameActive || bGameLaunching || ActiveScreen == null || bIsLoadingScreen || bControlsScreen || bGameOptionsScreen );

			// The exit countdown takes priority. The replay countdown is counted down only on
			// frames when no exit is in progress. For example, after GameExiting sets 0.9, the
			// timer passes below zero after roughly 0.9 seconds of frames, and only then does the
			// full library scene come back.
			if( ExitGameCountdownTimer > 0.0f )
			{
				ExitGameCountdownTimer -= deltaTime;
				if( ExitGameCountdownTimer < 0.0f )
				{
					SwapToFullLibraryScene();
					ExitGameCountdownTimer = 0;
				}
			}
			else if( ReplayCountdownTimer > 0 )
			{
				ReplayCountdownTimer -= deltaTime;
				if (ReplayCountdownTimer <= 0)
				{
					LaunchQueuedReplay();
					ReplayCountdownTimer = 0;
				}
			}

			if( !bGameActive && !bIsLoadingScreen )
			{
				LibraryScene.bGameActive = false; // not thread safe - do it here.
			}

			// The open paperbound book delay is greater than the potentially very small auto-expand time.
			// The book was auto-opening if the player just sits on a level preview for a long time.
			// Work around...why is this screen NumScreensWaitingToPop 0 but main book is waiting to open?
			if( LibraryScene.IsInitialized() && ActiveScreen as UIFrontEndMainScreen != null && !IsMainBook(LibraryScene.GetCurrentBook()) )
			{
				if( LibraryScene.TotalTime > 30.0 || LibraryScene.IsCameraIdle() )
				{
					OpenMainBook();
				}
			}

			// Counts down any queued arena page update.
			if ( bSelectingArena )
			{
				DoArenaSelection(time);
			}

			if (! bDemoModeReplayActive)
			{
				// In the menus, the splash screen keeps the library hidden and every other screen
				// updates it and shows it. During a game, the library is updated only while it is
				// visible, using the full elapsed milliseconds.
				if( ActiveScreen != null && !bGameActive && !bDemoModeReplayActive && !LibraryScene.IsDestroyed() )
				{
					if( ActiveScreen.Name == "SplashScreen" )
					{
						LibraryScene.SetVisibility( false );
					}
					else
					{
						LibraryScene.Update( this, deltaTime );
						LibraryScene.SetVisibility( true );
					}
				}
				else if( LibraryScene.IsVisible() )
				{
					LibraryScene.Update( this, (float)( time.ElapsedGameTime.TotalMilliseconds / 1000.0 ) );
				}		
			}

			// Outside a game, having the main book current restores normal page flipping for menu
			// navigation.
			if( LibraryScene.IsInitialized() && IsMainBook(LibraryScene.GetCurrentBook()) && ! bGameActive && ! bGameLaunching )
			{
				ScreenPushAction = EPageAction.FlipNext;
				ScreenPopAction = EPageAction.FlipPrev;
			}

			// Runs after the flags and the zoom above are settled, so each frame renders to a
			// target that matches this frame's state.
			SetCurrentRenderTarget();
			
			CheckForOpenPaperboundBook();

			UpdateOverlayScene(deltaTime);
			
			// Sent once, after the library is ready and streaming has finished. The assert checks
			// that this runs on the UI thread.
			if( !bMultithreadingMessageSent && LibraryScene.IsInitialized() && !ContentStreamer.IsLoading() )
			{
				Logger.Assert( ThreadHelpers.GetThreadID() == (int)EThreadID.UI, "InversionUserInputHandler running in incorrect thread" );
				GenericMessage UITransitionAudioMessage = new GenericMessage( "UIDoneLoading", null, EThreadID.UI, EThreadID.Simulation );
				ThreadMessageManager.GetManager().SendMessage( UITransitionAudioMessage );
				bMultithreadingMessageSent = true;
			}
			
			TwitchUpdate(deltaTime);
			
			BettingMgr.Update( deltaTime );

			// The request is only cleared here, once the library is zoomed out and both the scene
			// and its camera have settled.
			if ( bGarbageCollectionRequested && ! LibraryScene.bCloseZoom && LibraryScene.IsIdle() && LibraryScene.IsCameraIdle() )
			{
				bGarbageCollectionRequested = false;
			}
		}
		
		/// <summary>
		/// Upper limit on automatic Twitch connection attempts.
		/// </summary>
		private const int MaxTwitchConnectAttempts = 5;

		/// <summary>
		/// Starts another connection on any frame where Twitch features are enabled, the settings
		/// are valid, the status compares below Connecting, fewer than five attempts have been
		/// made, and the Twitch options screen is not active. Because ConnectTwitchChatBot sets the
		/// status to Connecting, a new attempt comes only after the status falls back below it.
		/// </summary>
		private void TwitchUpdate( float deltaTime )
		{
			TwitchSettings twitchSettings = GetTwitchSettings();
			if( twitchSettings.AreAnyTwitchFeaturesEnabled() && TwitchStatus < ETwitchConnectionStatus.Connecting && twitchSettings.IsValid() && TwitchConnectAttemptCount < MaxTwitchConnectAttempts && !( ActiveScreen is UITwitchOptionsScreen ) )
			{
				TwitchConnectAttemptCount++;
				ConnectTwitchChatBot();
			}
		}
		
		/// <summary>
		/// Receives bets, balance requests and the playable character list from the messages
		/// handled below. Update advances it every frame.
		/// </summary>
		private BettingManager BettingMgr;
		private float BettingCountdownDuration;
		/// <summary>
		/// Id of the open betting round, or -1 when there is none. It is set by
		/// BeginBettingConditional and reset to -1 by ResolveBets and CancelBetting.
		/// </summary>
		private int CurrentBettingRound;

		/// <summary>
		/// Starts a round only when the channel is joined, no round is open and EnableWinnerBetting
		/// is on. The value 7.0 is passed to BeginBetting as it stands. Returns true only when the
		/// manager hands back a non-negative round id.
		/// </summary>
		public bool BeginBettingConditional( float duration )
		{
			if( TwitchStatus >= ETwitchConnectionStatus.JoinedChannel && CurrentBettingRound < 0 )
			{
				TwitchSettings twitchSettings = (TwitchSettings)UIDataStash.GetOrCreateData( "TwitchSettings", typeof( TwitchSettings ) );
				if( twitchSettings.EnableWinnerBetting )
				{
					CurrentBettingRound = BettingMgr.BeginBetting( GetGameLaunchParameters(), 7.0f, duration );
					return CurrentBettingRound >= 0;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Keeps CurrentBettingRound, so ResolveBets or CancelBetting can still act on the same
		/// round afterwards.
		/// </summary>
		public void EndBetting( float delay )
		{
			if( CurrentBettingRound >= 0 )
			{
				BettingMgr.EndBetting( CurrentBettingRound, delay );
			}
		}
		
		/// <summary>
		/// Clears the round id even when no round was open, so a new round can start.
		/// </summary>
		public void ResolveBets( GameResults results, float delay )
		{
			if( CurrentBettingRound >= 0 )
			{
				BettingMgr.ResolveBets( CurrentBettingRound, results, delay );
			}
			CurrentBettingRound = -1;
		}

		/// <summary>
		/// When the main book is open, opening or has an open queued, pops a level preview that is
		/// still on top, unless a pop is already pending.
		/// </summary>
		private void CheckForOpenPaperboundBook()
		{
			// wait for open delay.
			if( LibraryScene.IsInitialized() )
			{
				LibraryScene.Book currentBook = LibraryScene.GetCurrentBook();
				if( IsMainBook(currentBook) )
				{
					if( currentBook.IsOpenOrOpening() || currentBook.bOpenQueued )
					{
						// The UI may have auto-expanded since opening the book was queued (the book main menu has navigation).
						if( ActiveScreen as UILevelPreviewScreen != null && 0 == NumScreensWaitingToPop )
						{
							PopScreen();
						}
					}
				}
			}
		}

		public bool IsMainBook( LibraryScene.Book book )
		{
			return LibraryScene.IsMainBook(book);
		}

		/// <summary>
		/// Creates a text-only hint. The sprite reference is a throwaway local, and a null image
		/// name means no sprite is made.
		/// </summary>
		void InitHint( ref ScreenTextControlProxy hintText)
		{
			Sprite2DAnimating hintSprite = null;
			InitHint(ref hintText, ref hintSprite, null);
		}
		
		/// <summary>
		/// The text starts with alpha 0 so UpdateOverlayScene can fade it in. A sprite is created
		/// and added to the overlay only for a non-blank image name. Otherwise hintSprite keeps
		/// whatever the caller passed in.
		/// </summary>
		void InitHint( ref ScreenTextControlProxy hintText, ref Sprite2DAnimating hintSprite, string spriteImageName)
		{
			hintText = new ScreenTextControlProxy( OverlayScene );
			hintText.Color = new Color( 220, 220, 200, 0 );

			if (!string.IsNullOrWhiteSpace(spriteImageName))
			{
				GameSprite gameSprite = new GameSprite();
				gameSprite.Init( new Vector2( 0.0f ), new Vector2( 1.0f ), new Vector2( 1.0f, 0.0f ), Color.White, RenderCamera.ERenderPass.Regular, 255, null, spriteImageName, 0, false, 1, 1 );
				OverlayScene.AddAnimatingSprite( gameSprite );
				hintSprite = gameSprite;
			}
		}

		/// <summary>
		/// Turns the overlay camera off during games. While a level preview is active, the current
		/// book is not open or opening, and the metagame allows it, the hints are laid out and
		/// faded in. Otherwise existing hints fade out. Sprites are animated on every call.
		/// </summary>
		void UpdateOverlayScene( float deltaTime )
		{
			CameraControlProxy camera = OverlayScene.GetCameraControlProxy(0);
			camera.bEnabled = !bGameActive;
			
			// Are they selecting a level, and not waiting for selection to complete?
			if (ActiveScreen as UILevelPreviewScreen != null && !LibraryScene.GetCurrentBook().IsOpenOrOpening() && (TheMetagame == null || TheMetagame.IsArenaSelectionAllowed()))
			{
				if( ArenaSelectionHint == null )
				{
					InitHint(ref ArenaSelectionHint);
					InitHint(ref OpenHint, ref OpenButtonSprite, AButtonImage);
					InitHint(ref RandomHint, ref RandomButtonSprite, YButtonImage);
					InitHint(ref BackHint, ref BackButtonSprite, BButtonImage);
				}
				// Hint positions are fractions of the screen, inset by the safe-zone border. With
				// a border of 0.05, the bottom row sits at y = 1 - 0.055 - 0.05 = 0.895, Open
				// starts at x = 0.08 and Back ends at x = 0.92.
				float safeZone = EngineGlobalSettings.GraphicsSettings.GetSafeZoneBorder();
				ArenaSelectionHint.Text = "Flip through the books to select an arena";
				ArenaSelectionHint.Size = new Vector2( -1.0f, 0.05f );
				ArenaSelectionHint.bUIcoordinates = true;
				// Places the title below the top safe zone by three quarters of the text height:
				// 0.05 * 0.75 = 0.0375 beyond the border.
				ArenaSelectionHint.Location = new Vector2( 0.5f, safeZone + 0.75f * ArenaSelectionHint.Size.Y);
				ArenaSelectionHint.Justification = GameWork.Graphics.EImageAlignment.Center;
				// Alpha rises by 3 each frame and stops at 255, so a fade from 0 takes 85 frames.
				// The other hints copy this color, so they fade together.
				ArenaSelectionHint.Color.A = (byte)Math.Min( ArenaSelectionHint.Color.A + 3, 0xFF );
				ArenaSelectionHint.bVisible = true;
				
				Vector2 res = camera.GetResolution();
				// Height divided by width. At 1920x1080 this is 0.5625, so a button sized (0.05 *
				// 0.5625, 0.05) is square on screen.
				float aspectRatio = res.Y / res.X;
				
				OpenHint.Text               = "Open";
				OpenHint.Size               = ArenaSelectionHint.Size;
				OpenHint.bUIcoordinates     = true;
				OpenHint.Location           = new Vector2( safeZone*1.1f + 0.025f,       1.0f - safeZone*1.1f - 0.05f );
				OpenHint.Justification      = GameWork.Graphics.EImageAlignment.TopLeft;
				OpenHint.Color              = ArenaSelectionHint.Color;
				OpenHint.bVisible           = ArenaSelectionHint.bVisible;
				Vector2 openSize            = OpenHint.GetSizeOnScreen( res );
				// The Open button sits 0.02 to the right of the left-aligned text and is raised by
				// 40% of the text height.
				OpenButtonSprite.Location   = OpenHint.Location + new Vector2( openSize.X + 0.02f, openSize.Y * -0.4f );
				OpenButtonSprite.bVisible   = ArenaSelectionHint.bVisible;
				OpenButtonSprite.Size       = new Vector2( OpenHint.Size.Y ) * new Vector2( aspectRatio, 1.0f );
				OpenButtonSprite.Color      = ArenaSelectionHint.Color;
				
				RandomHint.Text             = "Random";
				RandomHint.Size             = ArenaSelectionHint.Size;
				RandomHint.bUIcoordinates   = true;
				RandomHint.Location         = new Vector2( 0.48f,                        1.0f - safeZone*1.1f - 0.05f );
				RandomHint.Justification    = GameWork.Graphics.EImageAlignment.TopCenter;
				RandomHint.Color            = ArenaSelectionHint.Color;
				RandomHint.bVisible         = ArenaSelectionHint.bVisible;
				Vector2 randomSize          = RandomHint.GetSizeOnScreen( res );
				// Random is centered, so its button is offset by half the text width plus 0.02.
				RandomButtonSprite.Location = RandomHint.Location + new Vector2( randomSize.X * 0.5f + 0.02f, randomSize.Y * -0.4f );
				RandomButtonSprite.bVisible = ArenaSelectionHint.bVisible;
				RandomButtonSprite.Size     = new Vector2( RandomHint.Size.Y ) * new Vector2( aspectRatio, 1.0f );
				RandomButtonSprite.Color    = ArenaSelectionHint.Color;
				
				BackHint.Text               = "Back";
				BackHint.Size               = ArenaSelectionHint.Size;
				BackHint.bUIcoordinates     = true;
				BackHint.Location           = new Vector2( 1.0f - safeZone*1.1f - 0.025f, 1.0f - safeZone*1.1f - 0.05f );
				BackHint.Justification      = GameWork.Graphics.EImageAlignment.TopRight;
				BackHint.Color              = ArenaSelectionHint.Color;
				BackHint.bVisible           = ArenaSelectionHint.bVisible;
				Vector2 backSize            = BackHint.GetSizeOnScreen( res );
				// Back is right-aligned, so its button goes to the left of the text by the full
				// text width plus 0.02.
				BackButtonSprite.Location   = BackHint.Location + new Vector2( -backSize.X - 0.02f, backSize.Y * -0.4f );
				BackButtonSprite.bVisible   = ArenaSelectionHint.bVisible;
				BackButtonSprite.Size       = new Vector2( BackHint.Size.Y ) * new Vector2( aspectRatio, 1.0f );
				BackButtonSprite.Color      = ArenaSelectionHint.Color;
			}
			else if( ArenaSelectionHint != null )
			{
				// Alpha falls by 3 each frame, with a floor of 0. The hints are hidden only once
				// it reaches 0, and the other six copy the title's color and visibility.
				ArenaSelectionHint.Color.A = (byte)Math.Max( ArenaSelectionHint.Color.A - 3, 0x00 );
				if( ArenaSelectionHint.Color.A == 0 )
				{
					ArenaSelectionHint.bVisible = false;
				}
				
				OpenHint.Color              = ArenaSelectionHint.Color;
				OpenHint.bVisible           = ArenaSelectionHint.bVisible;
				OpenButtonSprite.Color      = ArenaSelectionHint.Color;
				OpenButtonSprite.bVisible   = ArenaSelectionHint.bVisible;
				
				RandomHint.Color            = ArenaSelectionHint.Color;
				RandomHint.bVisible         = ArenaSelectionHint.bVisible;
				RandomButtonSprite.Color    = ArenaSelectionHint.Color;
				RandomButtonSprite.bVisible = ArenaSelectionHint.bVisible;
				
				BackHint.Color              = ArenaSelectionHint.Color;
				BackHint.bVisible           = ArenaSelectionHint.bVisible;
				BackButtonSprite.Color      = ArenaSelectionHint.Color;
				BackButtonSprite.bVisible   = ArenaSelectionHint.bVisible;
			}
			OverlayScene.UpdateAnimatingSprites( deltaTime );
		}
		
		public static EGameType GetGameType()
		{
			GameLaunchParameters launchParams = GetGameLaunchParameters();
			return launchParams.GameType;
		}
		
		/// <summary>
		/// A selection with no book name selects the book at index 1 and closes it. Otherwise the
		/// arena's book is selected by name. A status of 0 from SelectBook updates the preview page
		/// at once, and any other status queues the update for 0.35 seconds. If that book already
		/// has a queued update, nothing is done, so the pending countdown is not restarted.
		/// </summary>
		private void SelectBookForSelectedArena()
		{
			ArenaDesc currentArenaSelection = GetCurrentArenaSelection();
			if ( currentArenaSelection.BookName == null )
			{
				LibraryScene.SelectBook( 1, LibraryScene.BookOpenSpeed, LibraryScene.BookCloseSpeed );
				LibraryScene.CloseCurrentBook( LibraryScene.BookCloseSpeed );
			}
			else
			{
				int openStatus = LibraryScene.SelectBook( currentArenaSelection.BookName, LibraryScene.BookOpenSpeed, LibraryScene.BookCloseSpeed );

				if( !IsArenaSelectionQueued(currentArenaSelection) )
				{
					// Don't delay UI page updates for queued level previews.
					if( openStatus == 0 )
					{
						UpdateArenaSelectionPage( currentArenaSelection );
					}
					else
					{
						QueueArenaSelectionPageUpdate( currentArenaSelection );
					}
				}
			}
		}

		/// <summary>
		/// True while a page update countdown is running for a book with the same name, compared
		/// ignoring case.
		/// </summary>
		private bool IsArenaSelectionQueued( ArenaDesc arena )
		{
			return 0.0f != ArenaSelectionPageUpdateCountdownTimer && StringHelpers.AreStringsEqualIgnoreCase( arena.BookName, QueuedArenaSelection.BookName );
		}

		/// <summary>
		/// Clamps each frame's step to at most 0.05 seconds, so a long frame cannot skip the wait.
		/// The 0.35 second delay therefore takes at least seven frames. When the wait ends, the
		/// queued arena's page is updated and the queue is emptied.
		/// </summary>
		private void DoArenaSelection( GameTime time )
		{
			if( ArenaSelectionPageUpdateCountdownTimer > 0.0f )
			{
				float deltaTime = (float)MiscMath.Clamp( time.ElapsedGameTime.Milliseconds / 1000.0, 0.0, 0.05 );
				ArenaSelectionPageUpdateCountdownTimer -= deltaTime;
				if( ArenaSelectionPageUpdateCountdownTimer <= 0.0f )
				{
					UpdateArenaSelectionPage( QueuedArenaSelection );
					
					ArenaSelectionPageUpdateCountdownTimer = 0.0f;
					QueuedArenaSelection = new ArenaDesc();
				}
			}
		}
		
		/// <summary>
		/// Looks up the stored level by filename for the current game type. With a blank level
		/// name, it falls back to the first map of that game type, which needs a map list of at
		/// least one entry.
		/// </summary>
		public ArenaDesc GetCurrentArenaSelection()
		{
			GameLaunchParameters launchParams = GetGameLaunchParameters();
			ArenaDesc currentArenaSelection;
			if (!String.IsNullOrWhiteSpace(launchParams.LevelName))
			{
				currentArenaSelection = InversionGameCode.GetMapEntryFromFilename(launchParams.LevelName, launchParams.GameType);
			}
			else
			{
				DynamicArray<ArenaDesc> maps = InversionGameCode.GetMapListForGameType(launchParams.GameType);
				currentArenaSelection = maps[0];
			}
			return currentArenaSelection;
		}
		
		public void SelectNextArena()
		{
			IncrementSelectedArenaIndex(1);
		}
		
		public void SelectPreviousArena()
		{
			IncrementSelectedArenaIndex(-1);
		}
		
		/// <summary>
		/// Position within CachedRandomArenaList of the last arena handed out. -1 means the next
		/// pick takes the first entry.
		/// </summary>
		int LastRandomIndexIndex = -1;
		DynamicArray<int> CachedRandomArenaList = null; // If not null, this is what we select from instead of a random level) 
		/// <summary>
		/// Walks a pre-shuffled list of map indices. The list is rebuilt when it is missing, when
		/// the map count has changed, or when it has been used up. Locked arenas and the current
		/// arena are skipped. For example, with the list [2, 0, 1], a position of -1 and the
		/// current arena at index 0, the first pick is 2. It is accepted and selected with
		/// increment +1.
		/// </summary>
		public void SelectRandomArena()
		{
			EGameType gameType = GetGameType();
			DynamicArray<ArenaDesc> maps = InversionGameCode.GetMapListForGameType(gameType);

			// If there's no cached random list, or the cached random list was made out of a different number of levels, choose a new one.
			if( CachedRandomArenaList == null ||
				CachedRandomArenaList.Count != maps.Count ||
				LastRandomIndexIndex >= CachedRandomArenaList.Count )
			{
				ChooseRandomArenaList();
			}

			// An empty map list leaves the current selection as it is.
			if (CachedRandomArenaList.Count < 1) return;
			
			int newArenaIndex;
			
			int currentArenaIndex = -1;
			GameLaunchParameters launchParams = GetGameLaunchParameters();
			if (!String.IsNullOrWhiteSpace(launchParams.LevelName))
			{
				ArenaDesc newArena = GetCurrentArenaSelection();
				currentArenaIndex = InversionGameCode.GetMapIndexFromFilename(newArena.Filename, gameType);
			}
			
			// Iterate to the next arena in the cached list, reshuffling when the end is reached
			ArenaDesc desc;
			do
			{
				LastRandomIndexIndex++;
				if( LastRandomIndexIndex >= CachedRandomArenaList.Count )
				{
					ChooseRandomArenaList();
					// A rebuild resets the position to -1, so this step lands on the first entry
					// of the new shuffle.
					LastRandomIndexIndex++;
				}
				newArenaIndex = CachedRandomArenaList[LastRandomIndexIndex];
				desc = maps[newArenaIndex];
			}

			while ( IsArenaLocked( desc ) || newArenaIndex == currentArenaIndex );

			// Flips forward when the new index is at or after the current one and backward
			// otherwise. With no level set, the current index is -1, so the flip is always
			// forward.
			int increment = newArenaIndex >= currentArenaIndex ? 1 : -1;
			SelectArenaAndAnimateBooks( increment, ref desc );
		}
		
		// Create a cached list of random indices used for making the order to pick free play "random" arenas in.
		private void ChooseRandomArenaList()
		{
			EGameType gameType = GetGameType();
			DynamicArray<ArenaDesc> maps = InversionGameCode.GetMapListForGameType(gameType);

			CachedRandomArenaList = new DynamicArray<int>(maps.Count);
			for( int newArenaIndex = 0; newArenaIndex < maps.Count; ++newArenaIndex )
			{
				CachedRandomArenaList.Add(newArenaIndex);
			}
			// Since we always access by index, we can generate the random list up-front
			// This also ensures that the level doesn't loop back around when there are locked levels.
			for(int index = 0; index < CachedRandomArenaList.Count; ++index)
			{
				CachedRandomArenaList.Swap(index, MiscMath.NonDeterministicRand(CachedRandomArenaList.Count));
			}
			LastRandomIndexIndex = -1;
		}

		/// <summary>
		/// Steps through the map list with wrap-around, skipping locked arenas. With five maps, the
		/// current index 0 and an increment of -1, the next index is (0 - 1 + 5) % 5 = 4.
		/// </summary>
		private void IncrementSelectedArenaIndex( int increment )
		{
			EGameType gameType = GetGameType();
			DynamicArray<ArenaDesc> maps = InversionGameCode.GetMapListForGameType(gameType);
			ArenaDesc currentArenaSelection = GetCurrentArenaSelection();
			int currentArenaIndex = InversionGameCode.GetMapIndexFromFilename(currentArenaSelection.Filename, gameType);

			ArenaDesc desc;
			int newArenaIndex = currentArenaIndex;
			do
			{
				newArenaIndex = (newArenaIndex + increment + maps.Count) % maps.Count;
				desc = maps[newArenaIndex];
			}
			while( IsArenaLocked( desc ) );
			
			SelectArenaAndAnimateBooks( increment, ref desc );
		}
		
		/// <summary>
		/// True if any unlocked map of the current game type names this book, compared ignoring
		/// case.
		/// </summary>
		public bool DoesBookContainAnyPlayableLevels( LibraryScene.Book book )
		{
			EGameType gameType = GetGameType();
			DynamicArray<ArenaDesc> maps = InversionGameCode.GetMapListForGameType(gameType);
			for( int newArenaIndex = 0; newArenaIndex < maps.Count; ++newArenaIndex )
			{
				ArenaDesc desc = maps[newArenaIndex];

				if( StringHelpers.AreStringsEqualIgnoreCase( book.BookName, desc.BookName ) && !IsArenaLocked( desc ) )
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Tries up to bookCount books, starting at bookIndex and stepping by searchDirection with
		/// wrap-around, and stops at the first book with a playable level. With three books, a
		/// start of 1 and a direction of 1, it tries 1, 2 and then 0. It returns the SelectBook
		/// status of the last book tried.
		/// </summary>
		private int TrySelectBook( int bookIndex, int searchDirection, float openSpeed, float closeSpeed )
		{
			int bookCount = LibraryScene.GetBookCount();
			
			int openStatus = 0;
			for( int bookSearchIdx = 0; bookSearchIdx < bookCount; ++bookSearchIdx )
			{
				openStatus = LibraryScene.SelectBook( bookIndex, openSpeed, closeSpeed );
				LibraryScene.Book openBook = LibraryScene.GetCurrentBook();
				if( DoesBookContainAnyPlayableLevels(openBook) )
				{
					break;
				}
				bookIndex = (bookIndex + searchDirection + bookCount) % bookCount;
			}
			return openStatus;
		}
		
		/// <summary>
		/// The book search follows searchDirection, but the arena inside the chosen book is always
		/// searched forward from the start of the map list.
		/// </summary>
		public void SelectBookAndArena( int bookIndex, int searchDirection )
		{
			TrySelectBook( bookIndex, searchDirection, LibraryScene.BookOpenSpeed, LibraryScene.BookCloseSpeed );
			SelectFirstEncounteredArenaFromCurrentBook(1);
		}

		/// <summary>
		/// Moves one book from the current one with wrap-around. With four books, the current index
		/// 0 and a direction of -1, it starts the search at 3.
		/// </summary>
		public void SelectArenaFromNextBook( int searchDirection )
		{
			int bookCount = LibraryScene.GetBookCount();
			int nextBookIdx = (LibraryScene.GetCurrentBookIndex() + searchDirection + bookCount) % bookCount;
			SelectBookAndArena( nextBookIdx, searchDirection );
		}
		
		public void SelectArenaFromNextBook()
		{
			SelectArenaFromNextBook(1);
		}
		
		public void SelectArenaFromPreviousBook()
		{
			SelectArenaFromNextBook(-1);
		}
		
		/// <summary>
		/// If the main book is current, no arena is chosen. A level preview still on top is popped
		/// once the book is open, opening or queued to open. For other books, the map list is
		/// scanned with wrap-around for the first unlocked arena in this book, and it is selected.
		/// If none matches, nothing changes.
		/// </summary>
		private void SelectFirstEncounteredArenaFromCurrentBook( int searchDirection )
		{
			// If we're opening the main book, close any screens to reveal it.
			LibraryScene.Book currentBook = LibraryScene.GetCurrentBook();
			if( IsMainBook(currentBook) )
			{
				// wait for open delay.
				if( currentBook.IsOpenOrOpening() || currentBook.bOpenQueued )
				{
					// The UI may have auto-expanded since opening the book was queued (the book main menu has navigation).
					if( ActiveScreen as UILevelPreviewScreen != null && 0 == NumScreensWaitingToPop )
					{
						PopScreen();
					}
				}
				return;
			}
			
			
			// Search through arena names until we find one in the newly selected book. Arenas are sorted sequentially by book.
			EGameType gameType = GetGameType();
			DynamicArray<ArenaDesc> maps = InversionGameCode.GetMapListForGameType(gameType);
			
			int desiredIdx = -1;
			// A forward search starts at index 0. The start for a negative direction is
			// maps.Count.
			int startIdx = searchDirection >= 0 ? 0 : maps.Count;
			
			for( int arenaIdx = 0; arenaIdx < maps.Count; ++arenaIdx )
			{
				String bookName = maps[startIdx].BookName;

				if( StringHelpers.AreStringsEqualIgnoreCase( bookName, currentBook.BookName ) && !IsArenaLocked( maps[startIdx] ) )
				{
					desiredIdx = startIdx;
					break;
				}
				
				startIdx = (startIdx + searchDirection + maps.Count) % maps.Count;
			}
			
			if (desiredIdx >= 0)
			{
				SelectArena( maps[desiredIdx] );
			}
		}

		/// <summary>
		/// Records the arena's filename and the game type in the shared launch parameters, then
		/// selects the matching book. Returns true when the level differs from the stored one,
		/// ignoring case, or when no level was stored.
		/// </summary>
		public bool SelectArena( ArenaDesc arena )
		{
			return SelectArena(arena, GetGameType());
		}
		public bool SelectArena( ArenaDesc arena, EGameType gameType )
		{
			// Set game launch parameters so the next level loads.
			bool bChangedLevelIndex = false;
			GameLaunchParameters launchParams = GetGameLaunchParameters();
			if (launchParams.LevelName == null || !StringHelpers.AreStringsEqualIgnoreCase(arena.Filename, launchParams.LevelName))
			{
				bChangedLevelIndex = true;
			}

			// Changes the object stored in UIDataStash in place, so every caller of
			// GetGameLaunchParameters sees the new level.
			launchParams.LevelName = arena.Filename;
			launchParams.GameType = gameType;
			
			SelectBookForSelectedArena();

			return bChangedLevelIndex;
		}

		public void SelectArenaAndAnimateBooks( int increment, ref ArenaDesc newArena )
		{
			SelectArenaAndAnimateBooks( increment, ref newArena, GetGameType() );
		}
		/// <summary>
		/// Animates only when the level actually changed. Inside the same book, the page flips next
		/// for a positive increment, back for a negative one, and not at all for zero. A new book,
		/// already selected by SelectArena, is opened instead.
		/// </summary>
		public void SelectArenaAndAnimateBooks( int increment, ref ArenaDesc newArena, EGameType gameType )
		{
			ArenaDesc previousSelection = GetCurrentArenaSelection();
			bool bChangedLevelIndex = SelectArena(newArena, gameType);
			
			if (bChangedLevelIndex)
			{
				bool bSameBook = StringHelpers.AreStringsEqualIgnoreCase( previousSelection.BookName, newArena.BookName );
				if( bSameBook )
				{
					PerformPageAction( increment > 0
						? InversionUserInterface.EPageAction.FlipNext 
						: ( increment < 0 
							? InversionUserInterface.EPageAction.FlipPrev 
							: InversionUserInterface.EPageAction.None ) );
				}
				else
				{
					LibraryScene.OpenCurrentBook(LibraryScene.BookOpenSpeed);
				}
			}
		}

		/// <summary>
		/// Set by the UnlockInferno message.
		/// </summary>
		bool bInfernoUnlocked = false;
		/// <summary>
		/// Only arenas in the "inferno" book can be locked. They unlock once bInfernoUnlocked is
		/// set, as long as the -noinferno flag is absent, and in campaign games.
		/// </summary>
		public bool IsArenaLocked ( ArenaDesc desc )
		{
			if (bInfernoUnlocked && !EngineGlobalSettings.HasCommandLineArg("-noinferno"))
				return false;
			
			// Campaign games need all levels accessible.
			if( GetGameLaunchParameters().bCampaign )
				return false;

			if( StringHelpers.AreStringsEqualIgnoreCase( desc.BookName, "inferno" ) )
				return true;
			
			return false;
		}

		/// <summary>
		/// Stores the arena's filename and pushes a level preview only if none is already in the
		/// stack.
		/// </summary>
		private void UpdateArenaSelectionPage( ArenaDesc arena )
		{
			GameLaunchParameters launchParams = GetGameLaunchParameters();
			launchParams.LevelName = arena.Filename;
			
			if( !IsScreenInStack<UILevelPreviewScreen>() )
			{
				PushScreenImmediately( PaperboundHelpers.GetLevelPreviewScreenName(launchParams, GetRandomFreePlayOptions()), null );
			}
		}

		private void QueueArenaSelectionPageUpdate( ArenaDesc arena )
		{
			ArenaSelectionPageUpdateCountdownTimer = 0.35f;
			QueuedArenaSelection = arena;
		}
		
		/// <summary>
		/// ArenaCompleted and RoundCompleted messages for any game type except OldCampaign copy the
		/// winner details into a GameResults stored under "DeathmatchGameResults", push a result
		/// screen and end the betting round. OldCampaign results are not handled and return false
		/// without going to the base class. Every other message goes to the base class first, then
		/// to HandleGenericMessage if it is generic.
		/// </summary>
		public override bool ReceiveMessage(ThreadMessage msg)
		{
			if ( (int)EThreadMessageTypes.ArenaCompleted == msg.MessageType )
			{
				EGameType gameType = ((ArenaCompletedMessage)msg).GameType;
				if ( gameType != EGameType.OldCampaign )
				{
					GameResults matchResults = new GameResults();
					ArenaCompletedMessage completedMessage = (ArenaCompletedMessage)msg;
					matchResults.WinnerDescription = completedMessage.WinnerDescription.Text;
					matchResults.bMultipleNamesListed = completedMessage.WinnerDescription.bMultipleNames;
					matchResults.bCustomMessage = completedMessage.WinnerDescription.bCustomMessage;
					matchResults.Winners = completedMessage.Winners;
					matchResults.WinningTeamColor = completedMessage.WinningTeamColor;
					UIDataStash.SetData("DeathmatchGameResults", matchResults);
					// Deathmatch gets "DeathmatchMatchCompleteScreen" and every other game type
					// the team version.
					string screenName = ( gameType == EGameType.Deathmatch ? "DeathmatchMatchCompleteScreen" : "TeamDeathmatchMatchCompleteScreen" );
					PushScreen( screenName, null );
					OnBettingRoundEnded( matchResults );
					return true;
				}
			}
			else if ( (int)EThreadMessageTypes.RoundCompleted == msg.MessageType )
			{
				EGameType gameType = ((RoundCompletedMessage)msg).GameType;
				if ( gameType != EGameType.OldCampaign )
				{
					GameResults roundResults = new GameResults();
					RoundCompletedMessage completedMessage = (RoundCompletedMessage)msg;
					roundResults.WinnerDescription = completedMessage.WinnerDescription.Text;
					roundResults.bMultipleNamesListed = completedMessage.WinnerDescription.bMultipleNames;
					roundResults.bCustomMessage = completedMessage.WinnerDescription.bCustomMessage;
					roundResults.Winners = completedMessage.Winners;
					roundResults.WinningTeamColor = completedMessage.WinningTeamColor;
					UIDataStash.SetData("DeathmatchGameResults", roundResults);

					string screenName = ( gameType == EGameType.Deathmatch ? "DeathmatchRoundCompleteScreen" : "TeamDeathmatchRoundCompleteScreen" );
					if( GetGameLaunchParameters().bCampaign )
					{
						// Campaign rounds add a prefix, for example
						// "CampaignTeamDeathmatchRoundCompleteScreen".
						screenName = "Campaign" + screenName;
					}
					PushScreen( screenName, null );
					OnBettingRoundEnded( roundResults );
					return true;
				}
			}
			else
			{
				if( base.ReceiveMessage(msg) )
				{
					return true;
				}
				else
				{
					if( (int)EThreadMessageClassID.Generic == msg.MessageType )
					{
						return HandleGenericMessage((GenericMessage)msg);
					}
				}
			}

			return false;
		}
		
		/// <summary>
		/// The value 7.0 is passed to CancelBetting as it stands. The round id is cleared even when
		/// no round was open.
		/// </summary>
		public void CancelBetting()
		{
			if( CurrentBettingRound >= 0 )
			{
				BettingMgr.CancelBetting( CurrentBettingRound, 7.0f );
			}
			CurrentBettingRound = -1;
		}
		
		/// <summary>
		/// Closes betting with a delay of 7, then resolves bets with a delay of 20. ResolveBets
		/// clears the round id, so a second result message for the same round does nothing.
		/// </summary>
		void OnBettingRoundEnded( GameResults results )
		{
			EndBetting( 7.0f );
			ResolveBets( results, 20 );
		}

		/// <summary>
		/// Dispatches on MessageName. Any name not listed is passed to base.ReceiveMessage. Every
		/// branch except PlayableCharacterList reports the message as handled.
		/// </summary>
		bool HandleGenericMessage( GenericMessage msg )
		{
			if ( msg.MessageName.Equals( "GameStarted" ) )
			{
				bGameActive = true;
				bGameLaunching = false;

				LibraryScene.bGameActive = bGameActive;

				StopSelectingArena();

				// The actions are set to None before PopAllScreensImmediately, so popping the
				// menus does not flip pages. A single FlipNext then moves to the page used during
				// play, unless a demo replay is running.
				ScreenPushAction = EPageAction.None;
				ScreenPopAction = EPageAction.None;
				PopAllScreensImmediately();

				if( ! bDemoModeReplayActive )
				{
					LibraryScene.HideAllButActivePage();
					PerformPageAction( EPageAction.FlipNext );
				}
				
				return true;
			}
			else if ( msg.MessageName.Equals( "GameExiting" ) )
			{
				// Starts the 0.9 second exit countdown. Until it runs out, the UI keeps rendering
				// to the book, and bGameActive stays true.
				ExitGameCountdownTimer = 0.9f;

				if (! bDemoModeReplayActive)
				{
					PerformPageAction( EPageAction.FlipPrev );
				}
					
				UILevelPreviewScreen desc = ActiveScreen as UILevelPreviewScreen;
				// A normal game, or a level preview on top, returns to the book of the selected
				// arena and tells the preview that the match ended. Replays return to the main
				// book.
				if ( (bGameActive && !bReplayActive) || desc != null )
				{
					SelectBookForSelectedArena();
					if (desc != null)
						desc.OnMatchExited();
				}
				else
				{
					LibraryScene.SelectBook( "paperbound", LibraryScene.BookOpenSpeed, LibraryScene.BookCloseSpeed );
				}
				
				if ( bDemoModeReplayActive )
					LibraryScene.ShowFullScene();
				else
					LibraryScene.HideAllButActivePage();

				ScreenPushAction = EPageAction.FlipNext;
				ScreenPopAction = EPageAction.FlipPrev;

				// Coming back to a level preview resumes arena selection, so Update keeps a
				// preview in the stack.
				if( ActiveScreen as UILevelPreviewScreen != null )
				{
					bSelectingArena = true;
				}
				
				CancelBetting();
				
				return true;
			}
			else if( msg.MessageName.Equals( "GameExited" ) )
			{
				bGarbageCollectionRequested = true;
				
				CancelBetting();
				return true;
			}
			else if( msg.MessageName.Equals( "ProgramState" ) )
			{
				ProgramState = (EProgramState)msg.Payload;
				return true;
			}
			else if( msg.MessageName.Equals( "GameLaunchParameters" ) )
			{
				GameLaunchParameters launchParams = (GameLaunchParameters)msg.Payload;
				SetGameLaunchParameters( launchParams );
				return true;
			}
			else if( msg.MessageName.Equals( "RoundStarted" ) ) // Just in case the match is restarted
			{
				EndBetting( BettingCountdownDuration );
				return true;
			}
			else if( msg.MessageName.Equals( "PlayableCharacterList" ) )
			{
				DynamicArray<DynamicArray< AssetReference<CharacterDefinition> >> playableCharacters = (DynamicArray<DynamicArray< AssetReference<CharacterDefinition> >>)msg.Payload;
				SetPlayableCharacters( playableCharacters );
				BettingMgr.SetPlayableCharacters( playableCharacters );
				return false; // More than one thread receives the message so don't mark it as handled.
			}
			else if( msg.MessageName.Equals( "PushLevelPreviewScreen" ) )
			{
				PushScreen( PaperboundHelpers.GetLevelPreviewScreenName(GetGameLaunchParameters(), GetRandomFreePlayOptions()), null );
				if( ! GetGameLaunchParameters().bCampaign )
				{
					GameLaunchParameters paramsForCampaign = (GameLaunchParameters)UIDataStash.GetData( "LaunchParamsToRestore", typeof(GameLaunchParameters) );
					if( paramsForCampaign != null )
					{
						SetGameLaunchParameters( paramsForCampaign );
					}
					// Clear it out after using it so the wrong params aren't used in a later case.
					UIDataStash.SetData( "LaunchParamsToRestore", null );
				}
				return true;
			}
			else if( msg.MessageName.Equals( "OpenBook" ) )
			{
				String bookName = (String)msg.Payload;
				if( StringHelpers.AreStringsEqualIgnoreCase( bookName, "paperbound" ) )
				{
					OpenMainBook();
				}
				else
				{
					// Selects the named book, or the next book with a playable level, picks its
					// first unlocked arena, and opens it.
					SelectBookAndArena( LibraryScene.GetBookIndex( bookName ), 1 );
					LibraryScene.OpenCurrentBook( LibraryScene.BookOpenSpeed );
				}
				return true;
			}
			else if( msg.MessageName.Equals( "UnlockInferno" ) )
			{
				bInfernoUnlocked = true;
				return true;
			}
			else if( msg.MessageName.Equals( ActivePlayersStr ) )
			{
				AssetReference<CharacterDefinition>[] characters = (AssetReference<CharacterDefinition>[])msg.Payload;
				String[] charPaths = new String[4];
				bool[] charActiveStatus = new bool[4];
				for( int charIdx = 0; charIdx < characters.Length; ++charIdx )
				{
					CharacterDefinition charDef = characters[ charIdx ] != null ? characters[ charIdx ].Asset : null;
					charActiveStatus[charIdx] = null != charDef;
					charPaths[ charIdx ] = charDef != null ? charDef.AssetPath : null;
				}
				StoreActivePlayers( charActiveStatus );
				StoreCharacterSelections( charPaths );
				return true;
			}
			else if( msg.MessageName.Equals( "AllPlayingCharactersIncludingAI" ) )
			{
				AssetReference<CharacterDefinition>[] characters = (AssetReference<CharacterDefinition>[])msg.Payload;
				StorePlayingCharacters_AiInclusive( characters );
				return true;
			}
			else if( msg.MessageName.Equals( "AIBotCount" ) )
			{
				StoreAIBotCount( (int)msg.Payload );
				return true;
			}
			else if ( msg.MessageName.Equals( "RestorePreGameMenuState" ) )
			{
				RestorePreGameMenuState();
				return true;
			}
			else if ( msg.MessageName.Equals( "BeginDemoModePlayback" ) )
			{
				bDemoModeReplayActive = true;
				SavePreGameMenuState();
				LibraryScene.HideAll();
				return true;
			}
			else if( msg.MessageName.Equals( "ReplayIsStarting" ) )
			{
				OnReplayLaunching();
				return true;
			}
			else if( msg.MessageName.Equals( "CustomControls" ) )
			{
				CustomControls = (ControlBindings)msg.Payload;
				UIControlsScreen controlsScreen = ActiveScreen as UIControlsScreen;
				if( controlsScreen != null )
				{
					controlsScreen.OnKeyBindingsChanged();
				}
				return true;
			}
			else if( msg.MessageName.Equals( "FirstTimeUI" ) )
			{
				bFirstTimeUI = true;
				return true;
			}
			else if( msg.MessageName.Equals( "TwitchVote" ) )
			{
				String twitchMessage = (String)msg.Payload;
				const String voteStr = ":vote ";
				int voteIdx = StringHelpers.IndexOfIgnoreCase( twitchMessage, voteStr );
				String voteText = twitchMessage.Substring( voteIdx + voteStr.Length );
				String username;
				TwitchChatClient.GetMessageUsername( twitchMessage, out username );
				UIMutatorVotingScreen mutatorScreen = ActiveScreen as UIMutatorVotingScreen;
				if( mutatorScreen != null )
				{
					int voteNumber = 0;
					if( Int32.TryParse( voteText, out voteNumber ) )
					{
						mutatorScreen.SetVote( username, voteNumber );
					}
					else
					{
						TwitchChatClient.TheTwitchClient.SendChatMessage( username + ": " + LocalizationDatabase.GetLocalizedString( "ChatInvalidChoiceError" ) );
					}
				}
				else
				{
					TwitchChatClient.TheTwitchClient.SendChatMessage( username + ": " + LocalizationDatabase.GetLocalizedString( "MutatorVotingEnded" ) );
				}
				return true;
			}
			else if( msg.MessageName.Equals( "TwitchBet" ) )
			{
				BettingMgr.ReceiveBet( (String) msg.Payload );
				return true;
			}
			else if( msg.MessageName.Equals( "TwitchBetBalance" ) )
			{
				String username;
				TwitchChatClient.GetMessageUsername( (String) msg.Payload, out username );
				BettingMgr.ProcessBalanceRequest( username );
				return true;
			}
			else if( msg.MessageName.Equals( "TwitchConnectionStatus" ) )
			{
				TwitchChatClient.TwitchConnectionStatusPayload connectionStatus = (TwitchChatClient.TwitchConnectionStatusPayload)msg.Payload;
				UIDataStash.SetData("TwitchUsername", connectionStatus.Username );
				UIDataStash.SetData("TwitchConnected", connectionStatus.IsConnected );
				if( connectionStatus.IsConnected )
				{
					TwitchErrMsg = "";
					TwitchStatus = ETwitchConnectionStatus.ConnectedToServer;
					TwitchSettings settings = GetTwitchSettings();
					TwitchChatClient TheClient = TwitchChatClient.TheTwitchClient;
					TheClient.JoinChannel( settings.ChannelName );
				}
				else if( ETwitchConnectionStatus.ConnectionFailed != TwitchStatus )
				{
					TwitchStatus = ETwitchConnectionStatus.NotConnected;
				}
			
				return true;
			}
			else if( msg.MessageName.Equals( "TwitchChannelJoined" ) )
			{
				if( TwitchStatus >= ETwitchConnectionStatus.ConnectedToServer )
				{
					TwitchErrMsg = "";
					TwitchStatus = ETwitchConnectionStatus.JoinedChannel;
				}
				return true;
			}
			else if( msg.MessageName.Equals( "TwitchFailure" ) )
			{
				TwitchStatus = ETwitchConnectionStatus.ConnectionFailed;
				TwitchErrMsg = (String)msg.Payload;
				return true;
			}
			else if( msg.MessageName.Equals( "TwitchSettings" ) )
			{
				TwitchSettings settings = (TwitchSettings)msg.Payload;
				SetTwitchSettings( settings );
				return true;
			}
			return base.ReceiveMessage(msg);
		}

		/// <summary>
		/// Saves the menu state before marking the launch, so the saved screens are the ones shown
		/// before the game.
		/// </summary>
		public void OnGameLaunched()
		{
			SavePreGameMenuState();
			bGameLaunching = true;
		}

		public void OnReplayLaunching()
		{
			bReplayActive = true;
		}

		/// <summary>
		/// Marks a launch and a replay, then waits 1.7 seconds before Update sends the playback
		/// request.
		/// </summary>
		public void EnqueueReplay( string replayFilename, int matchIndex )
		{
			OnGameLaunched();
			OnReplayLaunching();
			QueuedReplayFilename = replayFilename;
			QueuedReplayMatchIndex = matchIndex;
			ReplayCountdownTimer = 1.7f;
		}

		private void LaunchQueuedReplay()
		{
			// The match index and the arguments 3 and false are passed to StartPlaybackMessage as
			// they stand.
			StartPlaybackMessage startMsg = new StartPlaybackMessage( QueuedReplayFilename, QueuedReplayMatchIndex, 3, false );
			ThreadMessageManager.GetManager().SendMessage( startMsg );

			QueuedReplayFilename = null;
			QueuedReplayMatchIndex = 0;
			ReplayCountdownTimer = 0;
		}

		/// <summary>
		/// Reuses the existing stack by setting its Count to zero, then records the archetype name
		/// of each visible screen, bottom first, along with the current book's name, animation
		/// status and animation time.
		/// </summary>
		void SavePreGameMenuState()
		{
			PreGameMenuState.ScreenArchetypesStack.Count = 0;

			for( int i = 0; i < VisibleScreens.Count; ++i )
			{
				UIScreen screen = VisibleScreens[i];
				PreGameMenuState.ScreenArchetypesStack.Add( screen.Archetype.Name );
			}

			LibraryScene.Book currentBook = LibraryScene.GetCurrentBook();
			PreGameMenuState.CurrentBook = currentBook.BookName;
			PreGameMenuState.BookAnimStatus = currentBook.AnimStatus;
			PreGameMenuState.BookAnimTime = currentBook.GetAnimNode().AnimationTime;
		}

		/// <summary>
		/// Sets both page actions to None while the screens are rebuilt, so each re-pushed screen
		/// does not flip a page, then puts back the actions that were in place before.
		/// </summary>
		void RestorePreGameMenuState()
		{
			EPageAction savedPushAction = ScreenPushAction;
			EPageAction savedPopAction = ScreenPopAction;
			ScreenPushAction = EPageAction.None;
			ScreenPopAction = EPageAction.None;

			ApplyMenuState( PreGameMenuState );

			ScreenPushAction = savedPushAction;
			ScreenPopAction = savedPopAction;
		}

		/// <summary>
		/// Pops every screen, pushes the saved archetypes in their recorded order, reselects the
		/// saved book, and jumps its animation to the saved status and time. If a level preview
		/// ends up on top, the book is then matched to the selected arena.
		/// </summary>
		void ApplyMenuState( MenuState menuState )
		{
			while( ActiveScreen != null )
			{
				PopScreenImmediately();
			}

			DynamicArray<String> screenArchetypes = menuState.ScreenArchetypesStack;
			for( int i = 0; i < screenArchetypes.Count; ++i )
			{
				String archName = screenArchetypes[i];
				PushScreen( archName, null );
			}

			LibraryScene.SelectBook( menuState.CurrentBook, LibraryScene.BookOpenSpeed, LibraryScene.BookCloseSpeed );
			LibraryScene.Book currentBook = LibraryScene.GetCurrentBook();
			currentBook.SetAnimState( menuState.BookAnimStatus, menuState.BookAnimTime );

			if( ActiveScreen as UILevelPreviewScreen != null )
			{
				SelectBookForSelectedArena();
			}
		}

		/// <summary>
		/// Clears all three game and replay flags, mirrors bGameActive into the library scene, and
		/// makes the full library visible again.
		/// </summary>
		private void SwapToFullLibraryScene()
		{
			bGameActive = false;
			bReplayActive = false;
			bDemoModeReplayActive = false;
			
			LibraryScene.bGameActive = bGameActive;

			LibraryScene.SetVisibility( true );
			LibraryScene.ShowFullScene();
		}

		/// <summary>
		/// Shows the library, selects the current arena when the metagame is absent or allows it,
		/// and tells the metagame, if there is one, that selection began. Update keeps a level
		/// preview pushed from now on.
		/// </summary>
		public void BeginSelectingArena()
		{
			bSelectingArena = true;

			LibraryScene.SetVisibility( true );
			
			if (TheMetagame == null || TheMetagame.IsArenaSelectionAllowed())
			{
				SelectArena( GetCurrentArenaSelection() );
			}
			
			if (TheMetagame != null)
			{
				TheMetagame.OnBeginSelectingArena();
			}
		}

		/// <summary>
		/// Static entry point registered in StaticInit. It expects the screen's Owner to be an
		/// InversionUserInterface.
		/// </summary>
		public static void BeginSelectingArena(UIScreen screen, PlayerIndex player)
		{
			InversionUserInterface ui = (InversionUserInterface)screen.Owner;
			ui.BeginSelectingArena();
		}
		
		public void StopSelectingArena()
		{
			bSelectingArena = false;
		}

		/// <summary>
		/// Does nothing unless the metagame is a CampaignMetagame with a newly unlocked character
		/// and no push is waiting. bEndOfCampaign is true once ChallengeIndex reaches the challenge
		/// count, for example index 5 with 5 challenges.
		/// </summary>
		public void ShowUnlockedCharacter()
		{
			CampaignMetagame metagame = GetMetagame() as CampaignMetagame;
			if( metagame == null )
			{
				return;
			}

			CharacterDefinition charDef = metagame.NewlyUnlockedCharacter.Asset;
			if( charDef != null && !HasWaitingPushScreen() )
			{
				UIUnlockedCharacterScreen.InstantiationData data = new UIUnlockedCharacterScreen.InstantiationData
				{
					CharDef = new AssetReference<CharacterDefinition>( charDef ),
					bEndOfCampaign = metagame.Data.ChallengeIndex >= metagame.Data.Challenges.Count,
				};
				PushScreen( "UnlockedCharacterScreen", data );
			}
		}
		
		protected override void PostAddUser(LocalUser user)
		{
			base.PostAddUser(user);
		}
		
		protected override void PreRemoveUser(LocalUser user)
		{
			base.PreRemoveUser(user);
		}
		
		/// <summary>
		/// Current controller image paths, set by SetControllerImageType and published under the
		/// "^..." global strings.
		/// </summary>
		public string DefaultControlsImage;
		public string ThumbstickImage;
		public string AButtonImage;
		public string BButtonImage;
		public string XButtonImage;
		public string YButtonImage;
		
		public ControlBindings CustomControls;

		public void UpdateControllerImageType()
		{
			SetControllerImageType(((GameGraphicsSettings)EngineGlobalSettings.GraphicsSettings).ControllerImageType);
		}

		/// <summary>
		/// Accepts only the XB and PS image types and throws for any other. After choosing a set,
		/// it publishes the images as global strings and requests their textures.
		/// </summary>
		private void SetControllerImageType( EControllerImageType imageType )
		{
			if (imageType == EControllerImageType.XB)
			{
				DefaultControlsImage = ControlsImage_X360;
				ThumbstickImage = ThumbstickImage_X360;
				AButtonImage = AButtonImage_X360;
				BButtonImage = BButtonImage_X360;
				XButtonImage = XButtonImage_X360;
				YButtonImage = YButtonImage_X360;
			}
			else if (imageType == EControllerImageType.PS)
			{
				DefaultControlsImage = ControlsImage_PS4;
				ThumbstickImage = ThumbstickImage_PS4;
				AButtonImage = CrossButtonImage_PS4;
				BButtonImage = CircleButtonImage_PS4;
				XButtonImage = SquareButtonImage_PS4;
				YButtonImage = TriangleButtonImage_PS4;
			}
			else
			{
				throw new Exception("Unhandled controller image type: " + imageType);
			}
			
			LoadAndSetControllerImages();
		}

		/// <summary>
		/// Points the six "^..." global strings at the chosen images, then asks ContentStreamer to
		/// load each image as a texture.
		/// </summary>
		void LoadAndSetControllerImages()
		{
			LocalizationDatabase.SetGlobalString("^DefaultControls", DefaultControlsImage);
			LocalizationDatabase.SetGlobalString("^RightThumbstick", ThumbstickImage);
			LocalizationDatabase.SetGlobalString("^A_Button", AButtonImage);
			LocalizationDatabase.SetGlobalString("^B_Button", BButtonImage);
			LocalizationDatabase.SetGlobalString("^X_Button", XButtonImage);
			LocalizationDatabase.SetGlobalString("^Y_Button", YButtonImage);
			
			ContentStreamer.LoadContent( DefaultControlsImage, EContentType.Texture );
			ContentStreamer.LoadContent( ThumbstickImage, EContentType.Texture );
			ContentStreamer.LoadContent( AButtonImage, EContentType.Texture );
			ContentStreamer.LoadContent( BButtonImage, EContentType.Texture );
			ContentStreamer.LoadContent( XButtonImage, EContentType.Texture );
			ContentStreamer.LoadContent( YButtonImage, EContentType.Texture );
		}
		
		/// <summary>
		/// Keeps buttons square on screen. At 1920x1080 with a height of 0.05, the size is
		/// (0.028125, 0.05).
		/// </summary>
		public Vector2 GetControllerButtonSizeInUICoordinates( float height )
		{
			Vector2 resolution = GetRenderResolution();
			float aspectRatio = resolution.Y / resolution.X;

			Vector2 buttonSize = new Vector2( height ) * new Vector2( 1.0f * aspectRatio, 1.0f );

			return buttonSize;
		}

		/// <summary>
		/// Uses GetOrCreateData with the "GameLaunchParameters" key. SelectArena and
		/// UpdateArenaSelectionPage change the returned object in place.
		/// </summary>
		public static GameLaunchParameters GetGameLaunchParameters()
		{
			return (GameLaunchParameters)UIDataStash.GetOrCreateData("GameLaunchParameters", typeof( GameLaunchParameters ) );
		}

		public static void SetGameLaunchParameters( GameLaunchParameters launchParams )
		{
			UIDataStash.SetData("GameLaunchParameters", launchParams);
		}

		private const string PlayableCharsStr = "PlayableCharacters";
		public static void SetPlayableCharacters( DynamicArray< DynamicArray< AssetReference<CharacterDefinition> >> playableCharacters )
		{
			UIDataStash.SetData( PlayableCharsStr, playableCharacters );
		}

		public static DynamicArray< DynamicArray< AssetReference<CharacterDefinition> >> GetPlayableCharacters()
		{
			var playableCharacters = (DynamicArray< DynamicArray< AssetReference<CharacterDefinition> >>)UIDataStash.GetData( PlayableCharsStr, typeof(DynamicArray< DynamicArray< AssetReference<CharacterDefinition> >>) );
			return playableCharacters;
		}

		private const string SelectedCharsStr = "SelectedCharacters";
		/// <summary>
		/// Always returns four slots. A missing entry gives four nulls, and Array.Resize pads a
		/// shorter array with nulls or cuts a longer one to four.
		/// </summary>
		public static string[] GetCharacterSelections()
		{
			string[] characterSelections = (string[])UIDataStash.GetData( SelectedCharsStr, typeof(string[]) );
			if( characterSelections == null )
			{
				characterSelections = new string[4];
			}
			if( characterSelections.Length != 4 )
			{
				Array.Resize( ref characterSelections, 4 );
			}

			return characterSelections;
		}
		
		public static void StoreCharacterSelections( string[] characterSelections )
		{
			UIDataStash.SetData( SelectedCharsStr, characterSelections );
		}
		
		private const string AiInclusiveSelectedCharsStr = "AllSelectedCharactersIncludingAI";
		/// <summary>
		/// Uses the same four-slot rule as GetCharacterSelections.
		/// </summary>
		public static AssetReference<CharacterDefinition>[] GetPlayingCharacters_AiInclusive()
		{
			AssetReference<CharacterDefinition>[] characterSelections = (AssetReference<CharacterDefinition>[])UIDataStash.GetData( AiInclusiveSelectedCharsStr, typeof(AssetReference<CharacterDefinition>[]) );
			if( characterSelections == null )
			{
				characterSelections = new AssetReference<CharacterDefinition>[4];
			}
			if( characterSelections.Length != 4 )
			{
				Array.Resize( ref characterSelections, 4 );
			}

			return characterSelections;
		}
		
		public static void StorePlayingCharacters_AiInclusive( AssetReference<CharacterDefinition>[] characterSelections )
		{
			UIDataStash.SetData( AiInclusiveSelectedCharsStr, characterSelections);
		}

		public const string UnlockedCharactersStr = "UnlockedCharactersList";
		public static void SetUnlockedCharacters( String[] unlockedCharacters )
		{
			UIDataStash.SetData( UnlockedCharactersStr, unlockedCharacters );
		}

		public static String[] GetUnlockedCharacters()
		{
			return (String[])UIDataStash.GetData( UnlockedCharactersStr, typeof( String[] ) );
		}
		
		/// <summary>
		/// A missing list means every character counts as unlocked. Each entry's own length is
		/// passed as the compare length for matching against the character's asset path.
		/// </summary>
		public static bool IsCharacterUnlocked( CharacterDefinition charDef, String[] unlockedCharacters )
		{
			if( unlockedCharacters == null )
			{
				return true; // default to unlocked
			}
			
			String charPath = charDef.AssetPath;
			for( int charIdx = 0; charIdx < unlockedCharacters.Length; ++charIdx )
			{
				String unlockedCharPath = unlockedCharacters[charIdx];
				if( StringHelpers.AreStringsEqualIgnoreCase( unlockedCharPath, charPath, unlockedCharPath.Length ) ) // partial comparison for dependent sound banks
				{
					return true;
				}
			}
			
			return false;
		}
		
		private const string ActivePlayersStr = "ActivePlayers";
		/// <summary>
		/// The assert requires exactly four slots, one per player.
		/// </summary>
		public static void StoreActivePlayers( bool[] activePlayers )
		{
			Logger.Assert( 4 == activePlayers.Length, "active players array length must be 4" );
			UIDataStash.SetData( ActivePlayersStr, activePlayers );
		}
		
		public static bool[] GetActivePlayers()
		{
			bool[] activePlayers = (bool[])UIDataStash.GetData( ActivePlayersStr, typeof( bool[] ) );
			return activePlayers;
		}
		
		/// <summary>
		/// Counts the true slots. A missing array gives 0.
		/// </summary>
		public static int GetHumanPlayerCount()
		{
			bool[] activePlayers = GetActivePlayers();
			if( activePlayers == null )
			{
				return 0;
			}
			
			int humanCount = 0;
			for( int playerIdx = 0; playerIdx < activePlayers.Length; ++playerIdx )
			{
				if( activePlayers[playerIdx] )
				{
					++humanCount;
				}
			}
			
			return humanCount;
		}
		
		/// <summary>
		/// Checks only the active slots, stopping at the first one that uses a controller.
		/// </summary>
		public bool IsAnyActivePlayerUsingController()
		{
			bool[] activePlayers = GetActivePlayers();
			if( activePlayers == null )
			{
				return false;
			}
			
			for( int i = 0; i < activePlayers.Length; ++i )
			{
				if( activePlayers[i] && IsUsingController(i) )
				{
					return true;
				}
			}
			
			return false;
		}
		
		private const string AIBotCountStr = "AIBotCount";
		public static void StoreAIBotCount( int botCount )
		{
			UIDataStash.SetData( AIBotCountStr, botCount );
		}
		
		/// <summary>
		/// Returns 0 when no bot count has been stored.
		/// </summary>
		public static int GetAIBotCount()
		{
			object data = UIDataStash.GetData( AIBotCountStr, typeof(int) );
			if( data == null )
			{
				return 0;
			}
			return (int)data;
		}
		
		private const string AIBotDifficultyStr = "AIBotDifficulty";
		public static void StoreAIBotDifficulty( EBotDifficulty difficulty )
		{
			UIDataStash.SetData( AIBotDifficultyStr, difficulty );
		}
		
		/// <summary>
		/// Falls back to Normal when nothing is stored. The constructor also stores Normal.
		/// </summary>
		public static EBotDifficulty GetAIBotDifficulty()
		{
			object data = UIDataStash.GetData( AIBotDifficultyStr, typeof(EBotDifficulty) );
			if( data != null )
			{
				return (EBotDifficulty)data;
			}
			return EBotDifficulty.Normal;
		}
		
		/// <summary>
		/// Clears the campaign flag on the shared launch parameters and sends them to the
		/// simulation thread. Setting a null metagame then also sends MetagameData with a null
		/// payload.
		/// </summary>
		public void DisableCampaign()
		{
			GameLaunchParameters launchParams = GetGameLaunchParameters();
			launchParams.bCampaign = false;
			UIUtilityFunctions.SendLaunchParamsToSimThread( launchParams );
			SetMetagame( null );
		}

		public static TwitchSettings GetTwitchSettings()
		{
			return (TwitchSettings)UIDataStash.GetOrCreateData( "TwitchSettings", typeof(TwitchSettings) );
		}
		
		public static void SetTwitchSettings( TwitchSettings settings )
		{
			UIDataStash.SetData( "TwitchSettings", settings );
		}
		
		/// <summary>
		/// With invalid settings, the status is left unchanged. Otherwise the status moves to
		/// Connecting before connecting, and chat lines come back through ReceiveTwitchChatMessage.
		/// </summary>
		public void ConnectTwitchChatBot()
		{
			TwitchSettings settings = GetTwitchSettings();
			if( !settings.IsValid() )
			{
				return;
			}
			
			TwitchStatus = ETwitchConnectionStatus.Connecting;

			TwitchChatClient theClient = TwitchChatClient.TheTwitchClient;

			theClient.Connect( settings.ChatbotUsername, settings.ChatbotOauth, ReceiveTwitchChatMessage );
		}
		
		/// <summary>
		/// Runs on the Twitch thread and turns chat lines into messages for the UI thread. A line
		/// with ":vote " is treated as a vote before any check for ":bet ". A balance request must
		/// end the line with ":balance", optionally followed by one space: "x:balance" and
		/// "x:balance " are sent, and "x:balance now" is not.
		/// </summary>
		void ReceiveTwitchChatMessage( String msg )
		{
			Logger.Assert( ThreadHelpers.GetThreadID() == (int)EThreadID.Twitch, "Twitch chat processor called from wrong thread" );
			if( StringHelpers.IndexOfIgnoreCase( msg, ":vote " ) != -1 )
			{
				// handle vote.
				ThreadMessageManager.GetManager().SendMessage( new GenericMessage( "TwitchVote", msg, EThreadID.Twitch, EThreadID.UI ) );
				return;
			}
			if( StringHelpers.IndexOfIgnoreCase( msg, ":bet " ) != -1 )
			{
				// handle bet.
				ThreadMessageManager.GetManager().SendMessage( new GenericMessage( "TwitchBet", msg, EThreadID.Twitch, EThreadID.UI ) );
				return;
			}
			int balanceIdx = StringHelpers.IndexOfIgnoreCase( msg, ":balance" );
			if( balanceIdx >= 0 )
			{
				int remainingStrLen = msg.Length - balanceIdx;
				// remainingStrLen counts from the colon. A count of 8 means ":balance" ends the
				// line. Otherwise the next character must be a space and the count must be exactly
				// 9.
				if( remainingStrLen == ":balance".Length || ( msg[balanceIdx + ":balance".Length] == ' ' && remainingStrLen == ":balance ".Length ) )
				{
					ThreadMessageManager.GetManager().SendMessage( new GenericMessage( "TwitchBetBalance", msg, EThreadID.Twitch, EThreadID.UI ) );
				}
			}
		}

		/// <summary>
		/// Registers the static BeginSelectingArena under the "UI" callback name, so other code can
		/// start arena selection without a reference to this interface.
		/// </summary>
		static public void StaticInit()
		{
			CallbackManager.GetManager().RegisterUICallback( "UI", BeginSelectingArena );
		}
	}
}
