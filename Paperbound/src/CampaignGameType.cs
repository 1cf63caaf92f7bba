using Inversion2D.GameLaunching;

namespace Inversion2D
{
	/// <summary>
	/// The old single-player campaign (EGameType.OldCampaign): campaign rules, and a completed
	/// arena leads on to the next one (ArenaCompletedAction keeps its first value, NextArena).
	/// </summary>
	public class CampaignGameType : GameType
	{
		public CampaignGameType(GameLaunchParameters launchParams)
			: base(launchParams)
		{
		}

		protected override GameRules CreateRules()
		{
			return new CampaignGameRules();
		}
	}
}
