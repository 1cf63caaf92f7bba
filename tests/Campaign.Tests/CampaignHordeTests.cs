using System.Threading;
using GameWork.UI;
using Inversion2D;
using Inversion2D.UI;
using Xunit;
using static Campaign.Tests.CampaignWinTests;

namespace Campaign.Tests
{
    public class CampaignHordeTests
    {
        // The front end's cheat (Right, Right, Left, Left, Tab) starts the campaign at its last
        // challenge, which at hard is a horde challenge (gatekeeper or stalwart) in about one draw
        // of three: a campaign whose last challenge is not is left at its level preview and begun
        // again. The horde challenge is won by its rules (every escaper of every wave dies by the
        // human's hand) to the campaign's round-complete screen, whose Continue completes the
        // campaign; the game is left at the front end through the unlocked character and credits.
        [Fact]
        public void HordeChallengeIsWonToRoundComplete()
        {
            string failed = ToCharacterSelection(true);
            if (failed == null && !KeyUntil("Escape", "DoScreenPop - CharacterSelectScreen", 3)) failed = "the character selection stayed";
            ECampaignChallenge challenge = ECampaignChallenge.ClassicVersus;
            for (int attempt = 0; attempt < 20 && failed == null; attempt++)
            {
                Thread.Sleep(1500);
                if (!KeyUntil("Return", "PushScreenImmediately - CharacterSelectScreen", 3)) { failed = "no character selection"; break; }
                Thread.Sleep(2000);
                if (!KeyUntil("Return", "PushScreenImmediately - CampaignDifficultySelectionScreen", 5) || !KeyUntil("Down", "", 1) || !KeyUntil("Down", "", 1) ||
                    !KeyUntil("Return", "PushScreenImmediately - CampaignLevelPreviewScreen", 3)) { failed = "no level preview at hard"; break; }
                OnGameThread(delegate
                {
                    object campaign = ((InversionUserInterface)UIManager.GetManager().UserInterfaces[0]).GetMetagame();
                    challenge = ((CampaignChallenge)campaign.GetType().GetMethod("GetCurrentChallenge").Invoke(campaign, null)).ChallengeType;
                });
                if (challenge == ECampaignChallenge.PreventEscape || challenge == ECampaignChallenge.NoneShallPass) break;
                Thread.Sleep(2000);
                if (!KeyUntil("Escape", "PushScreenImmediately - ExitCampaignConfirmScreen", 5) || !KeyUntil("Return", "PushScreenImmediately - FrontEndMainScreen", 3)) failed = "the campaign could not be left";
            }
            string arena = null;
            if (failed != null) { }
            else if (challenge != ECampaignChallenge.PreventEscape && challenge != ECampaignChallenge.NoneShallPass) failed = "no horde challenge dealt last";
            else if ((arena = LaunchChallenge()) == null) failed = "no launch";
            else if (!WinRound("PushScreenImmediately - CampaignTeamDeathmatchRoundCompleteScreen")) failed = challenge + " in " + arena + " did not end: " + State;
            // Continue after a won round completes the campaign (a lost one offers Retry); the
            // campaign-complete screen is shown 3 s into the level preview (see CampaignWinTests).
            else if (!KeyUntil("Return", "DoScreenPop - CampaignTeamDeathmatchRoundCompleteScreen", 3)) failed = "Continue did not leave the round-complete screen";
            else if (!KeyUntil(null, "PushScreenImmediately - CampaignCompleteVictoryScreen", 1) && !KeyUntil("Return", "PushScreenImmediately - CampaignCompleteVictoryScreen", 5)) failed = challenge + " was not won";
            else if (!KeyUntil("Return", "PushScreenImmediately - UnlockedCharacterScreen|PushScreenImmediately - CreditsScreen", 5) ||
                (Found.Contains("Unlocked") && !KeyUntil("Return", "PushScreenImmediately - CreditsScreen", 5)) || !EndCredits()) failed = "the completed campaign did not leave to the front end: " + State;
            Assert.True(failed == null, challenge + ": " + failed + ":\n" + Tail());
        }
    }
}
