/*
 * Declares more screen archetypes that hold screen settings and build their screens in
 * CreateInstance. The mutators archetype chooses a voting or a plain screen from a flag, and the
 * campaign-complete archetype reuses the continue-prompt settings while building its own screen.
 */
using GameWork;
using GameWork.UI;

namespace Inversion2D.UI
{
	public class UIMutatorsScreenArchetype : UIScreenArchetype
	{
		#region Public Methods
		public override UIScreen CreateInstance(UserInterface UI)
		{
			// DoVoting selects the voting screen, otherwise the plain mutators screen is built.
			// The cast makes both branches of the conditional the same type.
			return DoVoting == true ? new UIMutatorVotingScreen(this, UI) : new UIMutatorsScreen(this, UI) as UIScreen;
		}
		#endregion

		#region Public Members
		public bool DoLevelLoading = false;
		public bool DoVoting = false;
		#endregion
	}

	public class UIContinuePromptScreenArchetype : UIScreenArchetype
	{
		#region Public Methods
		public override UIScreen CreateInstance(UserInterface UI)
		{
			return new UIContinuePromptScreen(this, UI);
		}
		#endregion

		#region Public Members
		public bool RenderDoublePages;
		public EAutoPromptFrequency PromptFrequency;
		public string PromptCallback;
		#endregion
	}

	/// <summary>
	/// Inherits the prompt settings (double pages, frequency, callback) but builds the
	/// campaign-complete screen.
	/// </summary>
	public class UICampaignCompleteScreenArchetype : UIContinuePromptScreenArchetype
	{
		public override UIScreen CreateInstance(UserInterface UI)
		{
			return new UICampaignCompleteScreen(this, UI);
		}
	}

	public class UIRandomGameModesOptionsScreenArchetype : UIScreenArchetype
	{
		#region Public Methods
		public override UIScreen CreateInstance(UserInterface UI)
		{
			return new UIRandomGameModesOptionsScreen(this, UI);
		}
		#endregion

		#region Public Members
		public bool AllowPopping = true;
		#endregion
	}

	public class UITwitchOptionsScreenArchetype : UIScreenArchetype
	{
		public override UIScreen CreateInstance(UserInterface UI)
		{
			return new UITwitchOptionsScreen(this, UI);
		}
	}
}
