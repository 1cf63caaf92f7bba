using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork.Input;
using GameWork.UI;

namespace Inversion2D.UI
{
	/// <summary>
	/// Winners get one option; losers get retry and exit.
	/// </summary>
	public class UICampaignRoundCompleteScreen : UIRoundCompleteScreen
	{
		// Whether or not the friendly team won
		bool bVictory = false;
		// True once the round can enter into betting
		bool bCanCheckForBetting = false;

		/// <summary>
		/// Initalizes all of the needed variables.
		/// </summary>
		public UICampaignRoundCompleteScreen( UICampaignRoundCompleteScreenArchetype arch, UserInterface owner ) : base( arch, owner ) { }

		/// <summary>
		/// Adds the next item to be selected and the victory/defeat label.
		/// </summary>
		public override void OnActive()
		{
			// Add the victory/defeat label.
			AddNamedItem( "WinnerLabel" );

			CampaignMetagame metagameRef = (CampaignMetagame)( (InversionUserInterface)Owner ).GetMetagame();
			CampaignChallenge challengeRef = metagameRef.Data.GetCurrentChallenge();

			int[] teamArray = UIUtilityFunctions.GetPlayerTeams();

			GameResults results = (GameResults)UIDataStash.GetData( "DeathmatchGameResults", typeof( GameResults ) );
			// Only the first entry of Winners is checked; it indexes teamArray, so its value must
			// be a valid player index. A null or empty Winners counts as a defeat.
			bVictory = results.Winners != null && results.Winners.Count > 0 && challengeRef.FriendlyTeam == teamArray[ results.Winners[ 0 ] ];

			// Test for victory.
			if ( bVictory )
			{
				// Continue to the next challenge.
				AddNamedItem( "Continue To Next Challenge" );
			}
			else
			{
				// Add the rest of the repeat option.
				AddNamedItem( "Retry Challenge" );
				AddNamedItem( "Exit Challenge" );
			}

			// UpdateBetting may run before OnActive; until the result is known this flag keeps
			// betting off.
			bCanCheckForBetting = true;

			base.OnActive();
		}

		public override void PostGainedFocus()
		{
			base.PostGainedFocus();

			// An index of zero or less would leave the non-selectable "WinnerLabel", added first,
			// as the selection, so move past it.
			if ( CurrentSelectionIndex <= 0 )
            {
                SelectNextItem();
            }
		}

		/// <summary>
		/// Will update betting, unless the player won.
		/// </summary>
		protected override void UpdateBetting()
		{
			// Betting is skipped entirely after a victory.
			if ( bCanCheckForBetting && !bVictory )
			{
				base.UpdateBetting();
			}
		}
	}
}
