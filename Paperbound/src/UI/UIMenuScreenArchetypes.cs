/*
 * Declares the screen archetypes for the menus: each one holds the settings for a screen and
 * builds the matching screen object when the user interface asks for one through CreateInstance.
 * Most of them only create a fixed screen type. The level preview archetype chooses among three
 * screen classes based on its flags, and the campaign round-complete archetype inherits from the
 * round-complete one while building its own screen.
 */
using GameWork;
using GameWork.Input;
using GameWork.Localization;
using GameWork.UI;

namespace Inversion2D.UI
{
	public class UIFrontEndMainScreenArchetype : UIScreenArchetype
	{
		#region Public Methods
		public override UIScreen CreateInstance(UserInterface UI)
		{
			return new UIFrontEndMainScreen(this, UI);
		}
		#endregion
	}

	public class UIGameTypeSelectionScreenArchetype : UIScreenArchetype
	{
		#region Public Methods
		public override UIScreen CreateInstance(UserInterface UI)
		{
			return new UIGameTypeSelectionScreen(this, UI);
		}
		#endregion
	}

	public class UIPauseScreenArchetype : UIScreenArchetype
	{
		#region Public Methods
		public override UIScreen CreateInstance(UserInterface UI)
		{
			return new UIPauseScreen(this, UI);
		}
		#endregion

		/// <summary>
		/// Defaults to true, so the pause screen can be popped unless the data turns this off.
		/// </summary>
		public bool AllowPopping = true;
	}

	public class UIControlsScreenArchetype : UIScreenArchetype
	{
		#region Public Members
		/// <summary>
		/// Defaults to false like any unset bool field.
		/// </summary>
		public bool AnyInputContinues;
		#endregion

		#region Public Methods
		public override UIScreen CreateInstance(UserInterface UI)
		{
			return new UIControlsScreen(this, UI);
		}
		#endregion
	}

	public class UILoadingScreenArchetype : UIScreenArchetype
	{
		#region Public Members
		public bool AnyInputContinues;
		#endregion

		#region Public Methods
		public override GameWork.UI.UIScreen CreateInstance(GameWork.UI.UserInterface UI)
		{
			return new UILoadingScreen(this, UI);
		}
		#endregion
	}

	public class UILevelSelectScreenArchetype : UIScreenArchetype
	{
		#region Public Methods
		public override UIScreen CreateInstance(UserInterface UI)
		{
			return new UILevelSelectScreen(this, UI);
		}
		#endregion

		public string MapListName;
		/// <summary>
		/// Defaults to true here, while the level preview archetype's LaunchGame defaults to false.
		/// </summary>
		public bool LaunchGame = true;
	}

	public class UILevelPreviewScreenArchetype : UIScreenArchetype
	{
		#region Public Methods
		public override UIScreen CreateInstance(UserInterface UI)
		{
			// The flags are checked in order, so UsingRandomOptions wins over IsCampaign when both
			// are set. With neither set, the plain preview screen is built.
			if (UsingRandomOptions)
			{
				return new UIRandomOptionsLevelPreviewScreen(this, UI);
			}
			else if (IsCampaign)
			{
				return new UICampaignLevelPreviewScreen(this, UI);
			}
			return new UILevelPreviewScreen(this, UI);
		}
		#endregion

		public string MapListName;
		public bool LaunchGame;
		public bool IsCampaign;
		public bool UsingRandomOptions;
	}

	public class UILaunchGameScreenArchetype : UIScreenArchetype
	{
		#region Public Methods
		public override UIScreen CreateInstance(UserInterface UI)
		{
			return new UILaunchGameScreen(this, UI);
		}
		#endregion
	}

	public class UIOptionsScreenArchetype : UIScreenArchetype
	{
		#region Public methods
		public override UIScreen CreateInstance(UserInterface UI)
		{
			return new UIOptionsScreen(this, UI);
		}

		/// <summary>
		/// Chooses which group of options the built screen deals with.
		/// </summary>
		public OptionsScreenType ScreenType;
		#endregion

		public enum OptionsScreenType
		{
			Input,
			Video,
			Audio,
			Miscellaneous
		}
	}

	public class UIGameLogicOptionsScreenArchetype : UIScreenArchetype
	{
		#region Public methods
		public override UIScreen CreateInstance(UserInterface UI)
		{
			return new UIGameLogicOptionsScreen(this, UI);
		}
		#endregion
	}

	public class UICharacterSelectScreenArchetype : UIScreenArchetype
	{
		#region Public Methods
		public override UIScreen CreateInstance(UserInterface UI)
		{
			return new UICharacterSelectScreen(this, UI);
		}
		#endregion
	}

	public class UIRoundCompleteScreenArchetype : UIScreenArchetype
	{
		public override GameWork.UI.UIScreen CreateInstance(GameWork.UI.UserInterface UI)
		{
			return new UIRoundCompleteScreen(this, UI);
		}
	}

	/// <summary>
	/// Derives from the round-complete archetype, so it can be used wherever that type is expected,
	/// but it builds the campaign screen.
	/// </summary>
	public class UICampaignRoundCompleteScreenArchetype : UIRoundCompleteScreenArchetype
	{
		public override GameWork.UI.UIScreen CreateInstance(GameWork.UI.UserInterface UI)
		{
			return new UICampaignRoundCompleteScreen(this, UI);
		}
	}
	
	public class UICheatsScreenArchetype : UIScreenArchetype
	{
		public override UIScreen CreateInstance(UserInterface UI)
		{
			return new UICheatsScreen(this, UI);
		}
	}

	public class UICreditsScreenArchetype : UIScreenArchetype
	{
		public bool Scrolling;
		public override UIScreen CreateInstance(UserInterface UI)
		{
			return new UICreditsScreen(this, UI);
		}
	}

	public class UIUnlockedCharacterScreenArchetype : UIScreenArchetype
	{
		public override UIScreen CreateInstance(UserInterface UI)
		{
			return new UIUnlockedCharacterScreen(this, UI);
		}
	}
}
