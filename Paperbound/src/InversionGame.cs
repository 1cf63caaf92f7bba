using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.Threading;
using GameWork;
using System.IO;
using GameWork.Serialization;
using GameWork.Graphics;
using GameWork.Performance;
using GameWork.Input;
using GameWork.GameLoop;
using GameWork.Streaming;
using GameWork.Threading;
using GameWork.Threading.Messages;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Inversion2D.MainLoop;

namespace Inversion2D
{
	public class InversionGame : Game
	{
		///////////////////////////////////////////////////////////////////////////
		// Constants
		///////////////////////////////////////////////////////////////////////////

		private const string CommonLanguageDefaultFontName = "Amaranth";
		private const string ExtendedFontName = "AbrilFatface";

		///////////////////////////////////////////////////////////////////////////
		// Properties
		///////////////////////////////////////////////////////////////////////////

		public static InversionGame TheGame
		{
			get;
			private set;
		}

		///////////////////////////////////////////////////////////////////////////
		// Variables
		///////////////////////////////////////////////////////////////////////////
		private GraphicsDeviceManager Graphics;
		private SpriteBatch SpriteBatch;
		private GameLoop GameLoopBase;
		private InversionGameCode InversionGameCode;

		private readonly string[] CommandLineArgs;
		private double FrameStartTime;
		private bool bExited;

		private System.Threading.Mutex SettingsMutex = new System.Threading.Mutex();

		private PerformanceCounter SystemMemoryAvailableCounter;
		public UI.ControlBindings CustomControls;
		public InputStateMachineArchetype CustomControlsStateMachineArchetype;
		private InputStateMachineArchetype DefaultControls;
		public TwitchSettings TwitchSettings = new TwitchSettings();

		public SaveDataContainer PendingLoadedSaveData;

		///////////////////////////////////////////////////////////////////////////
		// Delegates
		///////////////////////////////////////////////////////////////////////////
		private delegate void DataSerializationDelegate(SaveData saveMount, SaveDataContainer data, bool bWrite);

		///////////////////////////////////////////////////////////////////////////
		// Methods
		///////////////////////////////////////////////////////////////////////////
		public InversionGame(string[] args)
		{
			// Subscribes before anything else runs, so failures later in the constructor are still
			// reported.
			BugSplat.CrashReporter.exceptionHandled += HandleCrash;

			TheGame = this;

			try
			{
				SystemMemoryAvailableCounter = new PerformanceCounter("Memory", "Available MBytes");
			}
			catch (Exception e)
			{
				Logger.LogFailure("Could not create performance counter for system memory available");
			}

			PrintMemoryStatistics("InversionGame constructor start");

			// Raises the process priority so the game keeps its frame rate against background
			// processes.
			Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;

			FileHelpers.GameName = "Paperbound";
			ThreadPool.QueueUserWorkItem(InitSteamworks);
			GamerSignInService.StaticInit();

			Logger.Assert(Achievements.AchievementNames.Length == 12, "Mismatch in achievement IDs and names");
			AchievementManager.StaticInit(Achievements.AchievementNames);
			// Must run before LoadSettings, which changes the input language.
			GameWork.Localization.LocalizationDatabase.Init(); //must be before LoadSettings which modifies GameWork.EngineGlobalSettings.InputSettings.Language

			AnalyticsSystem.StartAnalyticsThread();

			HashSet<string> cmdLineArgs = new HashSet<string>();
			cmdLineArgs.UnionWith(args);
			CommandLineArgs = args;

			Content.RootDirectory = "CompiledContent";

			
			SystemLogger systemLogger = new SystemLogger("SystemLog " + StringHelpers.FormatDateForFilename(DateTime.Now) + ".txt");

			uint gameThreadsAffinityMask = 0;

			gameThreadsAffinityMask = GameLoop.AddTaskToMask(gameThreadsAffinityMask, GameLoop.EAsyncTask.ProcessInputTask);
			gameThreadsAffinityMask = GameLoop.AddTaskToMask(gameThreadsAffinityMask, GameLoop.EAsyncTask.ProcessNetTrafficTask);
			gameThreadsAffinityMask = GameLoop.AddTaskToMask(gameThreadsAffinityMask, GameLoop.EAsyncTask.DiskReadTask);
			
			

			// The text archive is loaded before GameLoop is created.
			FileHelpers.LoadArchive(Path.Combine(FileHelpers.GetCompiledContentPath(), "Text.pak"));

			GameLoopBase = new GameLoop(this, "Inversion2D", CommandLineArgs, systemLogger, gameThreadsAffinityMask);

			// Make sure we at least have the basic configs
			if (EngineGlobalSettings.GraphicsSettings == null)
				EngineGlobalSettings.GraphicsSettings = new GameGraphicsSettings();
			if (EngineGlobalSettings.AudioSettings == null)
				EngineGlobalSettings.AudioSettings = new AudioConfig();
			if (EngineGlobalSettings.InputSettings == null)
				EngineGlobalSettings.InputSettings = new InversionInputConfig();


			DefaultControls = InputStateMachine.GetArchetype("PlayerFighterController");

			SaveDataContainer newData = LoadSettings();
			if (newData != null)
			{
				PendingLoadedSaveData = newData;
				// Applied right away on the constructor thread, so settings are in place before
				// the window is sized from them.
				OnSaveDataLoaded();
			}

			PrintMemoryStatistics("Created GameLoop");

			IsFixedTimeStep = false;

			Graphics = new GraphicsDeviceManager(this);
			Graphics.SynchronizeWithVerticalRetrace = true;

			// Look at current screen size
			System.Windows.Forms.Form theForm = System.Windows.Forms.Form.FromHandle(Window.Handle).FindForm();
			System.Drawing.Rectangle currentScreen = System.Windows.Forms.Screen.FromControl(theForm).Bounds;
			int currentScreenWidth = currentScreen.Width;
			int currentScreenHeight = currentScreen.Height;

			// We are full screen if we are in shipping and we are configured to be in full screen OR we give -fullscreen
			// We are windowed if we give -windowed OR we are in not full screen
			// We use the -windowed to test in windowed mode a shipping mode, but can't set that to the settings file
			bool isFullScreen = ((EngineGlobalSettings.IsDevMode() == false && cmdLineArgs.Contains("-windowed") == false && EngineGlobalSettings.GraphicsSettings.FullScreen == true) || cmdLineArgs.Contains("-fullscreen") == true);
			if (isFullScreen)
			{
				theForm.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			}

			// Set the graphics dimensions according to the graphics config if necessary
			Graphics.PreferredBackBufferWidth = (EngineGlobalSettings.GraphicsSettings.ScreenWidth > 0 ? EngineGlobalSettings.GraphicsSettings.ScreenWidth : currentScreenWidth);
			Graphics.PreferredBackBufferHeight = (EngineGlobalSettings.GraphicsSettings.ScreenHeight > 0 ? EngineGlobalSettings.GraphicsSettings.ScreenHeight : currentScreenHeight);
			Graphics.PreferMultiSampling = false;
			GraphicsHelpers.SetWindowDimensions(Graphics.PreferredBackBufferWidth, Graphics.PreferredBackBufferHeight);

			// If window size, force Full Screen off, otherwise, turn on Fullscreen
			if (isFullScreen)
			{
				// When the chosen size equals the screen size, a borderless window covering the
				// screen is used instead of exclusive full screen.
				if (Graphics.PreferredBackBufferWidth == currentScreenWidth && Graphics.PreferredBackBufferHeight == currentScreenHeight)
				{
					Graphics.IsFullScreen = false;
				}
				else
				{
					Graphics.IsFullScreen = true;
				}
			}
			else
			{
				Graphics.IsFullScreen = false;
			}

			// center our game window on our current display
			int nPosX = Math.Max((currentScreenWidth - Graphics.PreferredBackBufferWidth) / 2, 0);
			int nPosY = Math.Max((currentScreenHeight - Graphics.PreferredBackBufferHeight) / 2, 0);
			theForm.SetBounds(nPosX, nPosY, Graphics.PreferredBackBufferWidth, Graphics.PreferredBackBufferHeight);


			Graphics.ApplyChanges();

			PrintMemoryStatistics("Graphics.ApplyChanges()");
			InversionGameCode = new InversionGameCode();
			// Marks the constructing thread as the game thread.
			ThreadHelpers.SetThreadID((int)EThreadID.Simulation);

			PrintMemoryStatistics("Created InversionGameCode");

            IsFixedTimeStep = false;
			IsMouseVisible = false;

			Exiting += OnExit;

			PrintMemoryStatistics("InversionGame constructor finished");
		}

		private static void InitSteamworks(object dummy)
		{
			SteamWork.Init();
		}

		private static void ShutdownSteamworks(object dummy)
		{
			SteamWork.Shutdown();
		}

		private void ProcessTexture()
		{
			string kTextureDir = "C:/Source Art/Guacamelee";
			string kTextureName = "Player_Juan";

			GameWork.DynamicArray<int> indices = new GameWork.DynamicArray<int>();
			for (int i = 342; i <= 357; ++i)													//charge
				indices.Add(i);

			int width = 2600;
			int height = 1634;
			int cropWidth = 1024;
			int cropHeight = 1024;

			//find crop rectangle, round upwards
			int xMax = (width - cropWidth) / 2;
			int yMax = height - cropHeight;
			int downscale = 4;
			int downscaleAccumulate = downscale * downscale;
			int numFrames = indices.Count;
			// Sixteen frames downscaled by 4 from 1024 give 256x256 each, so 256 * 256 * 16 pixels
			// are needed in total.
			int pixelsGoalTotal = (cropWidth / downscale) * (cropHeight / downscale) * numFrames;

			
			int downscaledX = cropWidth / downscale;
			int downscaledY = cropHeight / downscale;

			//attempt to make it as square as possible
				//start with width
			int frameCountX = (int)Math.Sqrt(numFrames);
			if (1 == frameCountX % 2)
				++frameCountX;
			while(frameCountX * downscaledX > 4096)
				--frameCountX;

			// 4 columns of 256 pixels each give 4 rows for 16 frames. More rows are added first,
			// then more columns, while either stays within 4096.
			int frameCountY = pixelsGoalTotal / (frameCountX * downscaledX * downscaledY);
			while (frameCountY * frameCountX < numFrames)
			{
				if ((frameCountY + 1) * downscaledY <= 4096)
					++frameCountY;
				else if((frameCountX + 1) * downscaledX <= 4096)
					++frameCountX;
				else
					throw new Exception("Image is too large");
			}
			
			

			//fill in combined sheet
			int spriteWidth = frameCountX * downscaledX;
			int spriteHeight = frameCountY * downscaledY;
			int totalSize = spriteWidth * spriteHeight;

			Logger.Assert(totalSize >= pixelsGoalTotal, "Texture size miscalculation");

			Color[] combinedData = new Color[totalSize];

			for (int index = 0; index < indices.Count; ++index)
			{
				//open
				int sheetIndex = indices[index];
				string postfix = string.Format("{0}{1:D4}.png", kTextureName, sheetIndex);
				string srcFilename = Path.Combine(kTextureDir, postfix);
				System.IO.FileStream stream = System.IO.File.OpenRead(srcFilename);
				Texture2D t2d = Texture2D.FromStream(Graphics.GraphicsDevice, stream);
				stream.Close();
				stream.Dispose();

				//get data
				Color[] data = new Color[t2d.Width * t2d.Height];
				t2d.GetData<Color>(data);

				//downscale image into chosen location
				int combinedXFrame = index % frameCountX;
				int combinedYFrame = index / frameCountX;
				for (int j = 0; j < downscaledY; ++j)
				{
					for (int i = 0; i < downscaledX; ++i)
					{
						Vector4 kPixelSum = new Vector4();

						//downscale source data
						for (int dsy = 0; dsy < downscale; ++dsy)
						{
							for (int dsx = 0; dsx < downscale; ++dsx)
							{
								int srcX = (i * downscale + dsx) + xMax;
								int srcY = (j * downscale + dsy) + yMax;
								int srcIndex = (srcY * t2d.Width) + srcX;

								kPixelSum += data[srcIndex].ToVector4();
							}
						}

						// Each output pixel is the average of a 4x4 block, so the sum is divided
						// by 16.
						kPixelSum /= downscaleAccumulate;

						//write downscaled image to its chosen location
						int combinedDestX = combinedXFrame * downscaledX + i;
						int combinedDestY = combinedYFrame * downscaledY + j;
						int combinedDestIndex = combinedDestY * spriteWidth + combinedDestX;
						combinedData[combinedDestIndex] = new Color(kPixelSum);
					}
				}
			}

			//save combined sheet
			Texture2D saveData = new Texture2D(Graphics.GraphicsDevice, spriteWidth, spriteHeight);
			saveData.SetData<Color>(combinedData);
			string combinedFilename = Path.Combine(kTextureDir, Path.Combine("Spritesheets", 
				string.Format("{0}{1:D4}combined.png", kTextureName, indices[0])));
			System.IO.FileStream saveStream = System.IO.File.OpenWrite(combinedFilename);
			saveData.SaveAsPng(saveStream, spriteWidth, spriteHeight);
			saveStream.Dispose();
			return;
		}

		private void HandleCrash(Exception e)
		{

			// Reports and exits only on the first exception; later exceptions raised while
			// shutting down are ignored so crash metrics are not recorded twice.
			if (GameLoop.bCrashed == false)
			{
				GameLoop.bCrashed = true;
				AnalyticsSystem.OnCrash();
				if (AnalyticsSystem.IsInGameplay() == false)
				{
					// Metrics are recorded inside a gameplay session, so one is opened first if
					// the crash happened outside gameplay, and closed again just below.
					AnalyticsSystem.OnGameplayStart(null);
				}

				AnalyticsSystem.RecordMetrics("Exception", 0, 0, e.ToString());
				AnalyticsSystem.OnGameplayEnd();
				// Waits up to 15 seconds so the analytics file is written before its name is
				// attached to the crash report.
				AnalyticsSystem.Wait(15.0);
				
				BugSplat.CrashReporter.AdditionalFiles.Add(AnalyticsSystem.GetLastWrittenFilename());

				// Exit is skipped when OnExit has already run, since the game is already shutting
				// down.
				if (bExited == false)
				{ 
					Exit();
				}

				Exception inner = e;
				string prefix = "";
				// Prints the whole inner-exception chain, indenting each level one more tab than
				// the one before.
				while (inner != null)
				{
					Console.WriteLine(prefix + "----------------------------------------");
					Console.WriteLine(prefix + inner.Message);
					Console.WriteLine(prefix + inner.StackTrace);
					Console.WriteLine(prefix + "----------------------------------------");

					inner = inner.InnerException;
					prefix += "\t";
				}
			}
		}

		///////////////////////////////////////////////////////////////////////////
		// Serialization
		///////////////////////////////////////////////////////////////////////////
		
		private void LoadSettingsAsync()
		{
			ThreadPool.QueueUserWorkItem(LoadSettings_HelperThread);
		}

		private void LoadSettings_HelperThread(object dummy)
		{
			SaveDataContainer newData = LoadSettings();
			// The barrier stops the store to PendingLoadedSaveData from being seen before the data
			// it points to, so the main thread never picks up a half-filled container.
			Thread.MemoryBarrier();//make sure loaded settings are flushed to ram before setting PendingLoadedSaveData so the main thread doesn't read it early
			if (newData != null)
			{
				Logger.Assert(newData.bSerialized, "Loaded settings, but bSerialized flag is not set. Something went wrong");
				PendingLoadedSaveData = newData;
			}
		}

		private SaveDataContainer LoadSettings()
		{
			Console.WriteLine("Loading settings...");

			SaveDataContainer data = new SaveDataContainer();
			if (!SerializeSettings(data, false))
			{
				Console.WriteLine("Could not load settings");
				data = null;
			}
			else
			{
				Console.WriteLine("Settings loaded");
			}

			return data;
		}

		public void SaveSettingsAsync(SaveDataContainer container)
		{
			ThreadPool.QueueUserWorkItem(SaveSettings, container);
		}

		public void SaveMpProgressAsync(SaveDataContainer container)
		{
			ThreadPool.QueueUserWorkItem(SaveMpProgress, container);
		}

		public void SaveTwitchSettingsAsync(SaveDataContainer container)
		{
			ThreadPool.QueueUserWorkItem(SaveTwitchSettings, container);
		}

		private void SaveSettings(object containerObj)
		{
			SerializeSettings((SaveDataContainer)containerObj, true);
		}

		private bool SerializeSettings(SaveDataContainer container, bool bWrite)
		{
			DataSerializationDelegate serializationDelegate;
			if (bWrite)
				serializationDelegate = SerializeSettingsSaveData;
			else
				serializationDelegate = SerializeAllSaveData;
			return SerializeSaveData(container, serializationDelegate, bWrite);
		}

		private void SerializeSettingsSaveData(SaveData saveMount, SaveDataContainer container, bool bWrite)
		{
			string settingsPath = saveMount.MountPoint;

			SerializeFileMemoryStream(ref container.AudioSettings,
				Path.Combine(settingsPath, "AudioSettings.xml"), bWrite);

			SerializeFileMemoryStream(ref container.GraphicsSettings,
				Path.Combine(settingsPath, "GraphicsSettings.xml"), bWrite);

			SerializeFileMemoryStream(ref container.InputSettings,
				Path.Combine(settingsPath, "InputSettings.xml"), bWrite);

			SerializeCustomControls(saveMount, container, bWrite);
		}


		private void SerializeMultiplayerProgressData(SaveData saveMount, SaveDataContainer container, bool bWrite)
		{
			SerializeFileMemoryStream(ref container.GameProgress,
				Path.Combine(saveMount.MountPoint, "MultiplayerProgress.xml"), bWrite);
		}

		private void SerializeTwitchSettingsData(SaveData saveMount, SaveDataContainer container, bool bWrite)
		{
			SerializeFileMemoryStream(ref container.TwitchSettings,
				Path.Combine(saveMount.MountPoint, "TwitchSettings.set"), bWrite);
		}

		private void SerializeAllSaveData(SaveData saveMount, SaveDataContainer container, bool bWrite)
		{
			SerializeSettingsSaveData(saveMount, container, bWrite);
			SerializeMultiplayerProgressData(saveMount, container, bWrite);
			SerializeTwitchSettingsData(saveMount, container, bWrite);
		}

		private void SaveMpProgress(object containerObj)
		{
			SerializeSaveData((SaveDataContainer)containerObj, SerializeMultiplayerProgressData, true);
		}

		private void SaveTwitchSettings(object containerObj)
		{
			SerializeSaveData((SaveDataContainer)containerObj, SerializeTwitchSettingsData, true);
		}

		private void SerializeCustomControls(SaveData saveMount, SaveDataContainer container, bool bWrite)
		{
			string controlsPath = Path.Combine(saveMount.MountPoint, "CustomControls.xml");
			// A null CustomControls on write means the bindings were reset to defaults, so the
			// file is deleted rather than left behind, which would bring old bindings back on the
			// next load.
			if (bWrite && container.CustomControls == null)
			{
				try
				{
					if (File.Exists(controlsPath))
						File.Delete(controlsPath);
				}
				catch (Exception e)
				{
					Logger.LogFailure("Error deleting custom controls file: \n" + e);
				}
			}
			else
			{
				SerializeFileMemoryStream(ref container.CustomControls, controlsPath, bWrite);
			}
		}

		private void SerializeFileMemoryStream(ref MemoryStream memstream, string path, bool bWrite)
		{
			// A null stream means the value has nothing to save, and the file already on disk is
			// kept as it is.
			if (bWrite && memstream == null)
			{
				//Don't write empty settings
				return;
			}
			// A missing file leaves memstream null, which the loaded-data handler reads as "keep
			// the current value".
			if (!bWrite && !File.Exists(path))
			{
				//Don't read if file doesn't exist
				return;
			}

			string savePath = path;
			if (bWrite)
			{
				//Make a temp file so if something goes wrong in the middle of writing the settings file we don't corrupt the settings file.
				savePath += ".tmp";
			}

			try
			{
				using (FileStream file = File.Open(savePath,
					bWrite ? FileMode.Create : FileMode.Open,
					bWrite ? FileAccess.Write : FileAccess.Read))
				{
					if (bWrite)
					{
						memstream.WriteTo(file);
					}
					else
					{
						// Reads the whole file into one buffer. If the read fails, the error is
						// caught below and the stream is left unchanged.
						byte[] asset = new byte[file.Length];
						file.Read(asset, 0, asset.Length);
						memstream = new MemoryStream(asset);
					}
				}

				if (bWrite)
				{
					if (File.Exists(path))
						File.Delete(path);
					File.Move(savePath, path);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Error " + (bWrite ? "writing" : "reading") + " config file '" + path + "'");
				Console.WriteLine(e);
			}
		}

		/// <summary>
		/// Performs a deep copy of all save data
		/// Thread safe - shouldn't block on the main thread at all except possibly at startup while we are loading the settings file (but running on a separate thread from boot)
		/// </summary>
		/// <param name="serializeFunc">Function to serialize individual data to/from the save container</param>
		/// <returns>Whether or not the serialization succeeded</returns>
		private bool SerializeSaveData(SaveDataContainer container, DataSerializationDelegate serializeFunc, bool bWrite)
		{
			Console.WriteLine("Serializing SaveData");
			// Serializes every load and save through one mutex, so async saves and the startup
			// load never touch the same files at once.
			SettingsMutex.WaitOne();

			bool bSucceeded = true;

			// Always write data to the user directory and read them from the user directory
			using (SaveData saveMount = ConfigSettings.GetSaveMount(bWrite))
			{
				if (saveMount == null)
				{
					Console.WriteLine("Could not obtain SaveData mount");
					bSucceeded = false;
				}
				else
				{
					try
					{
						FileHelpers.EnsureDirectoryExists(FileHelpers.GetGameUserPath());
						FileHelpers.EnsureDirectoryExists(FileHelpers.GetGameSettingsPath());

						serializeFunc(saveMount, container, bWrite);
						// The barrier ensures all file data is visible before bSerialized is set,
						// since other threads use that flag to know the data is ready.
						Thread.MemoryBarrier();//make sure all data read/written makes it to ram before bSerialized triggers the game thread to read the data that's been read.
						container.bSerialized = true;
					}
					catch (Exception e)
					{
						Console.WriteLine("Error saving saveData");
						Console.WriteLine(e);
						bSucceeded = false;
					}
				}
			}

			// The mutex is released only after the mount is disposed. Because exceptions from
			// serializeFunc are caught above, the release is reached on every path through this
			// method.
			SettingsMutex.ReleaseMutex();
			Console.WriteLine("Finished serializing SaveData");
			return bSucceeded;
		}

		private void SerializeConfig<T>(ref T config, SaveData saveMount, string filename, bool bWrite) where T : GameAsset
		{
			//try looking for the config serialized from a previous run first
			if (!Path.IsPathRooted(filename))
			{
				filename = Path.Combine(saveMount.MountPoint, filename);
			}
			config = GameWork.ConfigSettings.SerializeConfig(config, filename, bWrite);
		}

		///////////////////////////////////////////////////////////////////////////
		// Settings
		///////////////////////////////////////////////////////////////////////////
		public static void UpdateSafeZoneFromSystemSetting()
		{
		}

		/// <summary>
		/// Performs a deep copy of all settings that we need to save to the save container
		/// </summary>
		/// <returns></returns>
		public SaveDataContainer CreatePopulatedSaveDataContainer()
		{
			SaveDataContainer container = new SaveDataContainer();
			container.GraphicsSettings = SerializeObjectIntoXmlMemoryStream(GameWork.EngineGlobalSettings.GraphicsSettings);
			container.AudioSettings = SerializeObjectIntoXmlMemoryStream(GameWork.EngineGlobalSettings.AudioSettings);
			container.InputSettings = SerializeObjectIntoXmlMemoryStream(GameWork.EngineGlobalSettings.InputSettings);
			container.GameProgress =  SerializeObjectIntoXmlMemoryStream(DeathmatchGameType.GameProgress);
			// Chat-stream settings are encrypted after XML serialization, and OnSaveDataLoaded
			// decrypts them before deserializing.
			container.TwitchSettings = Encryption.Encrypt(SerializeObjectIntoXmlMemoryStream(TwitchSettings));
			if (CustomControls != null)
			{
				container.CustomControls = SerializeObjectIntoXmlMemoryStream(CustomControls);
			}

			return container;
		}

		public static MemoryStream SerializeObjectIntoXmlMemoryStream<T>(T xmlData)
		{
			// A null object gives a null stream, which SerializeFileMemoryStream then skips on
			// write.
			if (xmlData == null)
				return null;

			MemoryStream memstream = new MemoryStream();
			XmlSerializer serializer = new XmlSerializer(memstream, false);
			serializer.Serialize(xmlData, true);
			serializer.Close();
			return memstream;
		}

		public static T SerializeXmlMemoryStreamIntoObject<T>(MemoryStream stream) where T : class
		{
			XmlSerializer serializer = null;
			try
			{
				serializer = new XmlSerializer(stream, true);
				// The second constructor argument selects reading, so Serialize(null) returns the
				// object it read.
				T loadedSettings = (T)serializer.Serialize(null, true);
				serializer.Close();
				return loadedSettings;
			}
			catch (Exception e)
			{
				Logger.LogFailure("Exception encountered loading " + typeof(T).Name + ":\n" + e.ToString());
				if (serializer != null)
				{
					//make sure filestream gets closed if exception occurs
					serializer.Close();
				}
			}
			return null;
		}


		/// <summary>
		/// Always called from the main game thread.
		/// Handles loading and applying global settings data. Deep copies it from the save container
		/// </summary>
		public void OnSaveDataLoaded()
		{
			SaveDataContainer data = PendingLoadedSaveData;
			Logger.Assert(data.bSerialized, "Trying to process loaded save data that has not finished deserialization");

			if (data.GraphicsSettings != null)
			{
				// Each section is replaced only when its stream exists and deserializes; otherwise
				// the current value stays.
				GameWork.EngineGlobalSettings.GraphicsSettings
					= SerializeXmlMemoryStreamIntoObject<GraphicsConfig>(data.GraphicsSettings)
						?? GameWork.EngineGlobalSettings.GraphicsSettings;
			}
			if (data.AudioSettings != null)
			{
				GameWork.EngineGlobalSettings.AudioSettings = 
					SerializeXmlMemoryStreamIntoObject<AudioConfig>(data.AudioSettings)
						?? GameWork.EngineGlobalSettings.AudioSettings;
			}
			if (data.InputSettings != null)
			{
				GameWork.EngineGlobalSettings.InputSettings =
					SerializeXmlMemoryStreamIntoObject<InputConfig>(data.InputSettings)
						?? GameWork.EngineGlobalSettings.InputSettings;
			}
			if (data.GameProgress != null)
			{
				DeathmatchGameType.GameProgress = 
					SerializeXmlMemoryStreamIntoObject<MultiplayerProgressData>(data.GameProgress)
						?? DeathmatchGameType.GameProgress;
			}

			if(data.TwitchSettings != null)
			{
				this.TwitchSettings = SerializeXmlMemoryStreamIntoObject<TwitchSettings>(Encryption.Decrypt(data.TwitchSettings))
										?? new TwitchSettings();
			}

			// Progress with fewer than two unlocked campaign characters, or none at all, gets the
			// initial unlocks applied.
			if (DeathmatchGameType.GameProgress.UnlockedCampaignCharacters == null ||
				DeathmatchGameType.GameProgress.UnlockedCampaignCharacters.Length < 2)
			{
				DeathmatchGameType.GameProgress.UnlockInitialCampaignCharacters();
			}

			UpdateSafeZoneFromSystemSetting();

			Console.WriteLine("Safe Zone border is {0} percent",GameWork.EngineGlobalSettings.GraphicsSettings.TitleSafeZonePercentage);

			ThreadMessageManager messageManager = ThreadMessageManager.GetManager();
			//We aren't guaranteed to be started every time a game settings are loaded up, so we need to do a quick check here.
			//In the future we may want to find a way to make sure the game code threads are started at this point, but it
			//isn't a big deal - UI won't need to  know the twitch settings immediately after that point and it gets updated
			//again occassionally anyway.
			if (messageManager.HasStarted)
				messageManager.SendMessage(new GenericMessage("TwitchSettings", TwitchSettings, EThreadID.Simulation, EThreadID.UI));
			
			// Must come after InputSettings is replaced above, because the language is stored in
			// the input settings.
			GameWork.Localization.LocalizationDatabase.CurrentLanguage = GameWork.EngineGlobalSettings.InputSettings.Language;

			if (data.CustomControls != null)
			{
				SetCustomControls(SerializeXmlMemoryStreamIntoObject<UI.ControlBindings>(data.CustomControls));
			}

			// Clearing this marks the pending data as consumed; code that polls it treats null as
			// "nothing to apply".
			PendingLoadedSaveData = null;
		}

		public void SetCustomControls(UI.ControlBindings bindings)
		{
			CustomControls = bindings;
			// Always rebuilt from the default archetype, so earlier custom bindings never stack on
			// top of each other.
			CustomControlsStateMachineArchetype = CreateStateMachineArchetypeForCustomControls(DefaultControls, CustomControls);

			// Notify UI & Game of the change in bindings (if it's too early for the game to be around yet, don't worry about it)
			if (InversionGameCode != null && InversionGameCode.TheGameLoop != null)
			{
				InformUIOfCustomControls();
			}
		}

		public void InformUIOfCustomControls()
		{
			// Send the CUSTOM CONTROLS to the UI thread
			GenericMessage customControlsMessage = new GenericMessage("CustomControls", GameWork.Types.Duplicator.Duplicate(CustomControls, true), EThreadID.Simulation, EThreadID.UI);
			ThreadMessageManager.GetManager().SendMessage(customControlsMessage);
		}

		public static InputStateMachineArchetype CreateStateMachineArchetypeForCustomControls(InputStateMachineArchetype defaultControls, UI.ControlBindings customControls)
		{
			// Works on a copy so the default archetype stays untouched for later rebuilds.
			InputStateMachineArchetype patchedControls = (InputStateMachineArchetype)GameWork.Types.Duplicator.Duplicate(defaultControls, true);
			if (customControls == null)
				return patchedControls;

			DynamicArray<string> alreadySet = new DynamicArray<string>(10);
			// For some unknown reason, the event names for each state reference the same string.
			// I only want to modify the state machine once per function call.
			// Hence this need to track which ones we've already set
			for (int stateIndex = 0; stateIndex < patchedControls.States.Length; ++stateIndex)
			{
				if (customControls.Bindings != null)
				{
					for (int bindIndex = 0; bindIndex < customControls.Bindings.Length; ++bindIndex)
					{
						// alreadySet is cleared for every binding in every state, so the
						// first-match rule applies per binding within one state.
						alreadySet.Count = 0;

						InputStateMachineState state = patchedControls.States[stateIndex];
						string eventName = customControls.Bindings[bindIndex].EventName;
						if (!string.IsNullOrWhiteSpace(eventName) && state.ButtonEvents != null)
						{
							for (int eventIndex = 0; eventIndex < state.ButtonEvents.Length; ++eventIndex)
							{
								string buttonName = state.ButtonEvents[eventIndex].Name;
								// Matching uses Contains, so an event name also matches any button
								// event whose name includes it.
								if (buttonName != null && buttonName.Contains(eventName))
								{
									// Only the first matching event in a state gets the new key
									// and button. Later matches have their key cleared to 0, and
									// their gamepad button is left as it was.
									if (GameWork.Types.ArrayHelpers.FindUniqueReference(alreadySet, eventName) == -1)
									{
										state.ButtonEvents[eventIndex].Buttons[0].RealKey = customControls.Bindings[bindIndex].KeyBinding;
										state.ButtonEvents[eventIndex].Buttons[0].RealButton = customControls.Bindings[bindIndex].ButtonBinding;
										alreadySet.Add(eventName);
									}
									else
									{
										//clear so this one is unbound
										state.ButtonEvents[eventIndex].Buttons[0].RealKey = 0;
									}
								}
							}
						}
					}
				}
			}

			InputStateMachine.PatchStates(patchedControls);
			return patchedControls;
		}


		public void SetDefaultFontBasedOnLanguage()
		{
			GameWork.ELanguageID language = GameWork.Localization.LocalizationDatabase.CurrentLanguage;
			// French and Brazilian Portuguese use the extended font and Japanese its own font;
			// every other language uses the common default.
			CurrentDefaultFontName = language == ELanguageID.French || language == ELanguageID.BrazilianPortuguese
				? ExtendedFontName : CommonLanguageDefaultFontName;

			if (language == ELanguageID.Japanese)
			{
				CurrentDefaultFontName = "AmaranthJPN";
			}

			// Before fonts are initialized only the name is recorded; GameLoopBase.Init receives
			// that name later.
			if (!GameWork.Graphics.Fonts.IsInitialized())
				return;

			GameWork.Graphics.Fonts.LoadFont(CurrentDefaultFontName);

			BitmapFont defaultFont = GameWork.Graphics.Fonts.GetFont(CurrentDefaultFontName);
			if (defaultFont != null)
				GameWork.Graphics.Fonts.DefaultFont = defaultFont;
		}

		///////////////////////////////////////////////////////////////////////////
		// Profiling
		///////////////////////////////////////////////////////////////////////////
		private string CurrentDefaultFontName = CommonLanguageDefaultFontName;
		private string ClipboardText, UIClipboardText;
		private void UpdateMemoryStatistics()
		{
			CheatManager mgr = CheatManager.GetManager();
			mgr.SysMemoryUsed = (ulong)Environment.WorkingSet;

			// Searching on the internet says that the PC library is limited to 1GB
			mgr.SysMemoryMax = 1024UL * 1024UL * 1024UL;

			// If we can query the remaining memory, update that value, too
			if(SystemMemoryAvailableCounter != null)
			{
				// The counter reports megabytes; for example, 2048 becomes 2048 * 1024 * 1024
				// bytes. The total is used plus available, not installed memory.
				ulong nRemainingMemory = (ulong)SystemMemoryAvailableCounter.NextValue() * 1024UL * 1024UL;
				mgr.SysMemoryMax = mgr.SysMemoryUsed + nRemainingMemory;
			}
		}

		public void PrintMemoryStatistics(string message)
		{
			UpdateMemoryStatistics();

			ulong kMegabyte = 1024UL * 1024UL;

			CheatManager mgr = CheatManager.GetManager();

			message = message ?? "";

			Logger.Log(":: " + message + " ::");
			Logger.Log("-------------------------------------");
			Logger.Log("-------------------------------------");
			Logger.Log("         MEMORY STATISTICS");
			Logger.Log(string.Format("Sys: {0} / {1}", mgr.SysMemoryUsed / kMegabyte, mgr.SysMemoryMax / kMegabyte));
			Logger.Log(string.Format("Gpu: {0} / {1}", mgr.GpuMemoryUsed / kMegabyte, mgr.GpuMemoryMax / kMegabyte));
			Logger.Log("-------------------------------------");
			Logger.Log("-------------------------------------");
		}


		///////////////////////////////////////////////////////////////////////////
		// Misc
		///////////////////////////////////////////////////////////////////////////

		private void CreateRandomNoiseTexture(string saveFilename, int width, int height)
		{
			int num = width * height;
			Color[] data = new Color[num];

			DynamicArray<byte> kByteArray = new DynamicArray<byte>(num);
			kByteArray.Count = num;

			int sum_red = 0;
			int sum_green = 0;
			int sum_blue = 0;
			int sum_alpha = 0;

			int[] table = new int[256];

			// Populate array with temporary data
			kByteArray.Count = num;
			// Each pass fills the pool with the sqrt curve repeated every 256 entries. The pool is
			// then drawn without replacement, so each channel's histogram matches the curve
			// exactly.
			for (int j = 0; j < kByteArray.Count; j++)
			{
				// Make data into sqrt curve
				kByteArray[j] = (byte)(System.Math.Sqrt((double)(j % 256) / 255.0) * 255);
			}

			// Init Red data
			for (int i = 0; i < num; i++)
			{
				// Get random value from the supply from the kByteArray
				int rand = MiscMath.NonDeterministicRand(kByteArray.Count);
				byte kByte = kByteArray[rand];
				kByteArray.RemoveNoOrder(rand);

				// Set value
				data[i].R = kByte;
				sum_red += kByte;

				// With 256 buckets, each byte value maps to its own bucket.
				table[(kByte * table.Length / 256)]++;
			}

			kByteArray.Count = num;
			// Populate array with temporary data for green
			for (int j = 0; j < kByteArray.Count; j++)
			{
				// Make data into sqrt curve
				kByteArray[j] = (byte)(System.Math.Sqrt((double)(j % 256) / 255.0) * 255);
			}

			// Init Green data
			for (int i = 0; i < num; i++)
			{
				// Get random value from the supply from the kByteArray
				int rand = MiscMath.NonDeterministicRand(kByteArray.Count);
				byte kByte = kByteArray[rand];
				kByteArray.RemoveNoOrder(rand);

				// Set value
				data[i].G = kByte;
				sum_green += kByte;
			}

			kByteArray.Count = num;
			// Populate array with temporary data for blue
			for (int j = 0; j < kByteArray.Count; j++)
			{
				// Make data into sqrt curve
				kByteArray[j] = (byte)(System.Math.Sqrt((double)(j % 256) / 255.0) * 255);
			}

			// Init Blue data
			for (int i = 0; i < num; i++)
			{
				// Get random value from the supply from the kByteArray
				int rand = MiscMath.NonDeterministicRand(kByteArray.Count);
				byte kByte = kByteArray[rand];
				kByteArray.RemoveNoOrder(rand);

				// Set value
				data[i].B = kByte;
				sum_blue += kByte;
			}

			kByteArray.Count = num;
			// Populate array with temporary data for alpha
			for (int j = 0; j < kByteArray.Count; j++)
			{
				// Make data into sqrt curve
				kByteArray[j] = (byte)(System.Math.Sqrt((double)(j % 256) / 255.0) * 255);
			}

			// Init Alpha data
			for (int i = 0; i < num; i++)
			{
				// Get random value from the supply from the kByteArray
				int rand = MiscMath.NonDeterministicRand(kByteArray.Count);
				byte kByte = kByteArray[rand];
				kByteArray.RemoveNoOrder(rand);

				// Set value
				data[i].A = kByte;
				sum_alpha += kByte;
			}


			// Save Image
			Texture2D texture = new Texture2D(GraphicsDevice, width, height);
			texture.SetData(data);
			FileStream saveStream = new FileStream(saveFilename + ".png", FileMode.Create);
			texture.SaveAsPng(saveStream, width, height);
			saveStream.Close();
		}


		private static void PopulateGameObjectNetFields()
		{
			GameStateObject.PopulateNetFieldsInAssembly(typeof(GameStateObject).Assembly);
			GameStateObject.PopulateNetFieldsInAssembly(TypeHelpers.GetGameCodeAssembly());
		}

		///////////////////////////////////////////////////////////////////////////
		// MonoGame Methods
		///////////////////////////////////////////////////////////////////////////
		protected override void Initialize()
		{
			// print out memory statistics before we do anything at all
			PrintMemoryStatistics("InversionGame.Initialize() start");


			base.Initialize();
			
			// Runs after base.Initialize and before GameLoopBase.Init, so net fields are
			// registered before any game thread starts.
			PopulateGameObjectNetFields();

			//set up global state
			Scene.SpritePoolElementType = typeof(GameSprite);

			IContentLoaderCreator kContentLoaderCreator = new DynamicCompiledContentLoaderCreator(Content.ServiceProvider, Content.RootDirectory);

			SetDefaultFontBasedOnLanguage();

			TwitchChatClient.TheTwitchClient = new TwitchChatClient(EThreadID.UI);

			GameLoopBase.Init(this, kContentLoaderCreator, CurrentDefaultFontName);
			InversionGameCode.Init(GameLoopBase);
			//can call any game thread code from here without fear of race conditions
			GameLoopBase.InitGameDependent(InversionGameCode);
			
			{
				Graphics.DeviceResetting += new EventHandler<EventArgs>(OnGraphicsDeviceLost);
				Graphics.DeviceReset += new EventHandler<EventArgs>(OnGraphicsDeviceRestored);

				// Find out how much memory we have remaining
				PrintMemoryStatistics("InversionGame.Initialize() end");
			}
		}

		protected override void LoadContent()
		{
			GameLoopBase.LoadContent(Content);

			SpriteBatch = new SpriteBatch(GraphicsDevice);
		}

		/// <summary>
		/// UnloadContent will be called once per game and is the place to unload
		/// all content.
		/// </summary>
		protected override void UnloadContent()
		{
		}

		[STAThread]
		protected override void Update(GameTime gameTime)
		{
			FrameStartTime = PerformanceTimer.GetCurrentTime();

			GameWork.Performance.EventTimings.MasterTimings.UpdateTimes.RecordStartTime();

			UpdateSafeZoneFromSystemSetting();

			var inputCfg = ((InversionInputConfig)EngineGlobalSettings.InputSettings);
			// MouseAiming is read every frame, so a changed setting takes effect without a
			// restart.
			GameLoopBase.bUseDeltaMousePosition = (EYesNo)inputCfg.MouseAiming == EYesNo.Yes;

			UpdateClipboard();

			// Steam callbacks are serviced once per frame before the game loop runs.
			SteamWork.RunCallbacks();
			base.Update(gameTime);
			GameLoopBase.MainLoop(gameTime);
			GameWork.Performance.EventTimings.MasterTimings.UpdateTimes.RecordEndTime();
		}

		private void UpdateClipboard()
		{
			try
			{
				ClipboardText = System.Windows.Forms.Clipboard.GetText();
			}
			catch (Exception)
			{
				//accessing the clipboard is buggy as heck unless you do it in the same thread that created the window
				//intermittent exceptions are being thrown that we can ignore
			}
			// The UI is only sent the text when it changes, and it is marked as sent only after
			// delivery, so a change made before the manager starts is still sent later.
			if (UIClipboardText != ClipboardText)
			{
				ThreadMessageManager messageManager = ThreadMessageManager.GetManager();
				if (messageManager.HasStarted)
				{
					messageManager.SendMessage(new GenericMessage("Clipboard", ClipboardText, EThreadID.Render, EThreadID.UI));
					UIClipboardText = ClipboardText;
				}
			}
		}

		protected override void Draw(GameTime gameTime)
		{
			// Draw runs on the render thread, which is marked here because the game and render
			// threads are tracked separately.
			ThreadHelpers.SetThreadID((int)EThreadID.Render);

			GameWork.Performance.EventTimings.MasterTimings.DrawTimes.RecordStartTime();
			GameLoopBase.Render();

			GameWork.Performance.EventTimings.MasterTimings.PresentTimes.RecordStartTime();
			base.Draw(gameTime);
			GameWork.Performance.EventTimings.MasterTimings.PresentTimes.RecordEndTime();
			GameWork.Performance.EventTimings.MasterTimings.DrawTimes.RecordEndTime();

			GameWork.Performance.EventTimings.MasterTimings.VSyncTimes.RecordStartTime();
			GameWork.Performance.EventTimings.MasterTimings.VSyncTimes.RecordEndTime();
		}

		/// <summary>
		/// Raised when the graphics device is being reset, e.g. when we pressed "ctrl + alt + del".
		/// Lets the scene release its device-dependent resources.
		/// </summary> 
		private void OnGraphicsDeviceLost(object sender, EventArgs args)
		{
			Scene.OnDeviceLost(sender, args);
		}


		/// <summary>
		/// Raised when we have recovered the graphics device after we have lost it.
		/// Lets the scene recreate its device-dependent resources.
		/// </summary>
		private void OnGraphicsDeviceRestored(object sender, EventArgs args)
		{
			Scene.OnDeviceRestored(sender, args);
		}

		protected override void Dispose(bool disposing)
		{
			// Routes disposal through OnExit so settings are saved and subsystems shut down even
			// if the Exiting event never fired; the bExited guard there keeps a second call from
			// doing it twice.
			OnExit();
		}


		///////////////////////////////////////////////////////////////////////////
		// Game Termination
		///////////////////////////////////////////////////////////////////////////
		public void OnExit(object sender, EventArgs args)
		{
			OnExit();
		}

		public void OnExit()
		{
			// Don't call OnExit twice
			if (bExited)
			{
				return;
			}

			bExited = true;

			// Runs synchronously on the calling thread rather than through SaveSettingsAsync, so
			// the write finishes before shutdown continues. Only audio, graphics, input and
			// control settings are written here, not progress or chat-stream settings.
			SaveSettings(CreatePopulatedSaveDataContainer());

			//Close the Twitch IRC Socket
			TwitchChatClient.TheTwitchClient.Kill();

			// Steam shutdown is queued on the thread pool, the same way InitSteamworks was
			// started, so the exit path does not wait on it.
			ThreadPool.QueueUserWorkItem(ShutdownSteamworks);

			// This is a hack to make sure that our game is completely derefed when we close
			if (InversionGameCode != null)
			{
				InversionGameCode.Exit();
				InversionGameCode = null;
			}

			AnalyticsSystem.OnGameplayEnd();
			// Gives the analytics thread up to 5 seconds to flush the end-of-gameplay event before
			// the thread is stopped.
			AnalyticsSystem.Wait(5);
			AnalyticsSystem.StopAnalyticsThread();
		}
		public void ExitProgram()
		{
			OnExit();
			Exit();
		}
	}
}
