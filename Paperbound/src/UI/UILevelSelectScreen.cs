using System;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

using Inversion2D.Multiplayer;
using Inversion2D.GameLaunching;
using Inversion2D.ThreadMessages;
using Inversion2D.MainLoop;

using GameWork;
using GameWork.UI;
using GameWork.Input;
using GameWork.NetWork;
using GameWork.Callbacks;
using GameWork.Threading;

namespace Inversion2D.UI
{
	/// <summary>
	/// Lists the available arenas as text buttons. Activating one either stores it
	/// as the selected arena or stores it and launches a game on it.
	/// </summary>
	public class UILevelSelectScreen : UIScreen
	{
		String			MapListName;
		DynamicArray<ArenaDesc>		MapList;
		bool			bLaunchGame;

		public UILevelSelectScreen(UIScreenArchetype arch, UserInterface owner) : base(arch, owner)
		{
			var UILSArch = (UILevelSelectScreenArchetype) arch;
			
			MapListName = UILSArch.MapListName;
			bLaunchGame = UILSArch.LaunchGame;
			if( MapListName != null && MapListName.Length > 0 )
			{
				// a maplist was supplied, so let's use it.
				MapList = InversionGameCode.LoadArenaList_Old( MapListName );
			}
			else
			{
				// there was no maplist supplied, so let's just load all maps.
				MapList = FindAllMaps();
			}

			//stick a UI option on the screen for each one
			DynamicArray<String> MapNames = GetFormattedMapNames();
			for(int i = 0; i < MapNames.Count; ++i)
			{
				var NewButton = new UITextButtonDesc();
				NewButton.Text = MapNames[i];
				// The button name holds the friendly name, which SetSelectedArena later maps back
				// to a filename.
				NewButton.Name = MapNames[i];
				NewButton.SelectedColor = SelectedColor;
				NewButton.UnselectedColor = UnselectedColor;
				NewButton.SelectedTextHeight = SelectedTextHeight;
				NewButton.UnselectedTextHeight = UnselectedTextHeight;
				if(bLaunchGame)
				{
					NewButton.ActivationCallback = "LaunchArena";
				}
				else
				{
					NewButton.ActivationCallback = "SetSelectedArena";
				}
				
				AddItem( new UITextButton( NewButton, this ) );

			}

			// Selects the first entry only when at least one arena produced a button.
			if( Selectables.Count > 0 )
			{
				SelectNextItem();
			}
			
			// Select the map that's currently loaded
			GameLaunchParameters Params = InversionUserInterface.GetGameLaunchParameters();
			// A null, empty or whitespace LevelName skips the pre-selection and leaves the first
			// entry selected.
			if( !string.IsNullOrWhiteSpace( Params.LevelName ) )
			{
				string FriendlyName = InversionGameCode.GetFriendlyMapName( Params.LevelName, Params.GameType );
			
				// Select the map that is pre-selected in the params
				for( int i=0; i<GetNumItems(); ++i )
				{
					// Lower-cases only the button name, so a match needs FriendlyName to be lower
					// case already; on no match the first item stays selected.
					if( GetItem( i ).Name.ToLower(System.Globalization.CultureInfo.InvariantCulture).Equals( FriendlyName ) )
					{
						SelectItem( i );
						break;
					}
				}
			}
		}


		public override bool HandleInputEvent( InputReceiverEvent e )
		{
			return base.HandleInputEvent(e);
		}

		DynamicArray<ArenaDesc> FindAllMaps()
		{
			string MapPath = FileHelpers.GetGamePath();

			// The path from GetGamePath is overwritten here; only the data folder's "Arena"
			// subfolder is searched.
			MapPath = System.IO.Path.Combine( FileHelpers.GetGameDataPath(), "Arena" );
			String[] files = System.IO.Directory.GetFiles(MapPath, "*.inv");
			for( int i=0; i<files.Length; ++i )
			{
				// Searches for a forward slash first and falls back to a backslash, so either
				// separator style yields the bare file name.
				int idx = files[i].LastIndexOf('/');
				if(-1 == idx)
				{
					idx = files[i].LastIndexOf('\\');
				}
				if(idx >= 0)
				{
					files[i] = files[i].Substring(idx+1);
				}
				// Drops the last four characters, the ".inv" extension, e.g. "Arena/Pit.inv"
				// becomes "Pit".
				files[i] = files[i].Substring(0, files[i].Length-4);
			}

			DynamicArray<ArenaDesc> MapList = new DynamicArray<ArenaDesc>(files.Length);
			for(int i = 0; i < files.Length; ++i)
			{
				ArenaDesc map = new ArenaDesc();
				map.Filename = files[i];
				// Files found on disk have no separate display name, so the file name doubles as
				// the friendly name and the button text.
				map.FriendlyName = files[i];
				MapList.Add(map);
			}

			return MapList;
		}

		struct StringMatchPredicate
		{
			private string MatchStr;
			public StringMatchPredicate(string str)
			{
				this.MatchStr = str;
			}

			public bool Matches(string str)
			{
				return this.MatchStr.Equals(str);
			}
		};

		DynamicArray<String> GetFormattedMapNames()
		{
			DynamicArray<String> Names = new DynamicArray<string>(MapList.Count);

			for(int i = 0; i < MapList.Count; ++i)
			{
				string Name = MapList[i].FriendlyName;
				Names.Add( Name );
			}

			return Names;
		}

		public static void StaticInit()
		{
			CallbackManager Manager = CallbackManager.GetManager();
			// Both callbacks are registered by name, matching the ActivationCallback strings given
			// to the buttons.
			Manager.RegisterUICallback( "UI", SetSelectedArena );
			Manager.RegisterUICallback( "UI", LaunchArena );
		}
		
		// usually called from within the callback system as a response to the player 
		// activating a menu item. As a side effect, will pop the level select screen.
		public static void SetSelectedArena( UIScreen screen, PlayerIndex player )
		{
			var Params = InversionUserInterface.GetGameLaunchParameters();
			
			SetSelectedArena( Params, screen );
			
			// The screen is popped only after LevelName has been written.
			screen.Owner.PopScreen();

		}
		static void SetSelectedArena( GameLaunchParameters launchParams, UIScreen screen )
		{
			UILevelSelectScreen LevelSelect = (UILevelSelectScreen)screen;
			// Reads whichever item is currently highlighted, so the screen must hold at least one
			// item when this runs.
			UIRenderableItem Item = LevelSelect.GetItem( LevelSelect.CurrentSelectionIndex );
			String name = Item.Name;
			launchParams.LevelName = InversionGameCode.GetMapFilenameFromFriendlyName( name, launchParams.GameType );
		}

		// This function sets the selected arena, and then activates a launch game message.
		// This is usually called from within the callback system, as a response to the 
		// player clicking on a menu item.
		public static void LaunchArena( UIScreen screen, PlayerIndex player )
		{
			UILevelSelectScreen LevelSelect = (UILevelSelectScreen)screen;
			UIRenderableItem Item = LevelSelect.GetItem( LevelSelect.CurrentSelectionIndex );
			String name = Item.Name;

			GameLaunchParameters Params = InversionUserInterface.GetGameLaunchParameters();

			SetSelectedArena( Params, screen );

			// Every launch from this screen uses a system link session, whatever the game type.
			Params.SessionType = ESessionType.SystemLink;

			// Single player allows one player only, otherwise two to four.
			if( Params.GameType == EGameType.OldCampaign )
			{
				Params.MaxPlayers = Inversion2D.Multiplayer.ENumPlayers.One;
			}
			else
			{
				Params.MaxPlayers = Inversion2D.Multiplayer.ENumPlayers.Four;
			}

			// The message gets its own copy of the parameters rather than the shared instance.
			GameLaunchParameters params2 = new GameLaunchParameters( Params );
			UILaunchGameMessage launchMessage = new UILaunchGameMessage( params2 );
			ThreadMessageManager.GetManager().SendMessage( launchMessage );
		}
	}
}
