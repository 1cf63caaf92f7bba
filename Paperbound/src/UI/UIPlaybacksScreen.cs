using System;

using Microsoft.Xna.Framework;

using GameWork;
using GameWork.UI;
using GameWork.Input;
using GameWork.Graphics;
using GameWork.Callbacks;

namespace Inversion2D.UI
{
	/// <summary>
	/// A UIScreenArchetype for the Playbacks screen
	/// </summary>
	public class UIPlaybacksScreenArchetype : UIScreenArchetype
	{
		/// <summary>
		/// The identifier for which playback list to load
		/// </summary>
		public string PlaybackListName;

		public override UIScreen CreateInstance(UserInterface UI)
		{
			return new UIPlaybacksScreen(this, UI);
		}
	}

	public class UIPlaybacksScreen : UIScreen
	{
		/// <summary>
		/// The name of the playback list
		/// </summary>
		string PlaybacksListName;
		
		/// <summary>
		/// A list of all the allowed playbacks
		/// </summary>
		protected DynamicArray<DemoPlaybackManager.PlaybackEntry> PlaybackList;

		public UIPlaybacksScreen(UIScreenArchetype arch, UserInterface owner)
			: base(arch, owner)
		{
		}

		public override void PreGainedFocus()
		{
			base.PreGainedFocus();

			UIPlaybacksScreenArchetype playbackArch = (UIPlaybacksScreenArchetype)Archetype;
			PlaybacksListName = playbackArch.PlaybackListName;

			// The list is reloaded every time the screen gains focus, so changes on disk show up.
			PlaybackList = DemoPlaybackManager.LoadPlaybackList(PlaybacksListName);

			// Load all the the replay buttons
			// Also load all the record buttons
			System.IO.DirectoryInfo records = new System.IO.DirectoryInfo(GameWork.FileHelpers.GetGameRecordsPath());
			System.IO.FileInfo[] recordFiles = records.GetFiles();
		
			GameWork.FileTimeComparer nameSorter = new GameWork.FileTimeComparer();
			
			// Files are ordered with FileTimeComparer before buttons are added, which sets the
			// order of the recorded-match buttons.
			GameWork.Sort.Sort<System.IO.FileInfo>.QuickSort(recordFiles, nameSorter);
			
			foreach (System.IO.FileInfo replayFile in recordFiles)
			{
				// If we're at least 25KB
				if (replayFile.Length >= 25600 && replayFile.Name.EndsWith(".rpl"))
				{
					// The button name holds the full path; LaunchPlayback passes it to
					// EnqueueReplay.
					AddTextButton(replayFile.FullName, replayFile.Name, "LaunchPlayback", null);
				}
			}

			for (int i = 0; i < PlaybackList.Count; i++)
			{
				// Predefined playbacks come after the recorded files in the menu.
				AddTextButton(PlaybackList[i].Filename, PlaybackList[i].FriendlyName, "LaunchPlayback", null);
			}

			// Because we add stuff after we re-init, we have to make sure that we select the next item manually
			if (Selectables.Count > 0)
			{
				SelectNextItem();
			}
		}
		
		public override bool HandleInputEvent(InputReceiverEvent e)
		{
			return base.HandleInputEvent(e);
		}

        public static void StaticInit()
        {
            // Register our custom UI callback
            CallbackManager.GetManager().RegisterUICallback("UI", LaunchPlayback);
        }
        
        public static void LaunchPlayback(UIScreen screen, Microsoft.Xna.Framework.PlayerIndex player)
        {
			UIPlaybacksScreen playbackMenu = (UIPlaybacksScreen)screen;

            UITextButton button = (UITextButton) playbackMenu.GetItem(playbackMenu.CurrentSelectionIndex);
            string name = button.Name;
			string replayName = button.Text;

			// Provide some checks in order to manage which levels to run and the parameters that are needed
			// This when we go over our predefined list of levels that we would like to show for a playback
			int specificManagerIndex = 0;
			for (int i = 0; i < playbackMenu.PlaybackList.Count; i++)
			{
				// Both the filename and the friendly name must match. If several entries match,
				// the last one wins.
				if (name.Equals(playbackMenu.PlaybackList[i].Filename) && replayName.Equals(playbackMenu.PlaybackList[i].FriendlyName))
				{
					specificManagerIndex = playbackMenu.PlaybackList[i].MatchIndex;
				}
			}

			InversionUserInterface iui = (InversionUserInterface)screen.Owner;
            iui.EnqueueReplay(name, specificManagerIndex);
        }
	}
}
