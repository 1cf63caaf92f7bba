using System.Reflection;
using System.Threading;
using GameWork;
using Inversion2D;
using Inversion2D.MainLoop;
using Xunit;
using static Campaign.Tests.CampaignWinTests;

namespace Campaign.Tests
{
    // A lost campaign challenge, driven in-process as CampaignWinTests drives a won one.
    public class CampaignRetryTests
    {
        // Plays the round until a round-complete screen: between frames every live fighter on the
        // human's side dies through Fighter.ForceDie with an opponent as killer (a bot's hit).
        static bool LoseRound()
        {
            for (int i = 0; i < 400; i++)
            {
                OnGameThread(delegate
                {
                    object code = typeof(InversionGame).GetField("InversionGameCode", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(InversionGame.TheGame);
                    GameWorld world = ((InversionGameCode)code).Simulation.TheWorld;
                    DynamicArray<Fighter> fighters = world.CollisionWorld.Fighters;
                    Fighter human = null, killer = null;
                    for (int f = 0; f < fighters.Count; f++) if (!fighters[f].Controller.IsAI()) human = fighters[f];
                    for (int f = 0; human != null && f < fighters.Count; f++) if (fighters[f].GetTeam() != human.GetTeam() && fighters[f].IsAlive()) killer = fighters[f];
                    for (int f = fighters.Count - 1; killer != null && f >= 0; f--)
                        if (fighters[f].GetTeam() == human.GetTeam() && fighters[f].IsAlive()) Kill(world, fighters[f], killer);
                });
                // A key keeps the human fighter from counting as idle (idle humans do not respawn).
                if (KeyUntil(i % 10 == 0 ? "Left" : null, "RoundCompleteScreen", 1, 3)) return true;
            }
            return false;
        }

        // Campaign at easy: its first challenge is lost, and the campaign's round-complete screen
        // stays on Escape; its Retry (selected first) starts the round again, twice; the retried
        // round pauses on Escape and, won, offers Continue, which goes to the next challenge's
        // level preview.
        [Fact]
        public void RetryStartsALostChallengeAgain()
        {
            string failed = ToCharacterSelection();
            string arena = null;
            // A capture-the-flag challenge is not lost by deaths: its campaign is left and begun again.
            for (int attempt = 0; attempt < 4 && failed == null && (arena == null || Found.Contains("CTF")); attempt++)
            {
                Thread.Sleep(arena == null ? 0 : 1500);
                if (arena != null && (!LeaveCampaign() || !KeyUntil("Return", "PushScreenImmediately - CharacterSelectScreen", 3))) failed = "the capture-the-flag campaign could not be left";
                else arena = BeginCampaign(out failed);
            }
            for (int loss = 0; loss < 2 && failed == null; loss++)
            {
                if (!LoseRound()) failed = "the round in " + arena + " was not lost";
                else if (KeyUntil("Escape", "DoScreenPop - Campaign", 2)) failed = "Escape left the round-complete screen";
                else if (!KeyUntil("Return", "DoScreenPop - Campaign", 5)) failed = "Retry did not leave the round-complete screen";
                else if (!KeyUntil("Escape", "PushScreenImmediately - CampaignPauseScreen", 5)) failed = "the retried round did not pause";
                else if (!KeyUntil("Return", "DoScreenPop - CampaignPauseScreen", 3)) failed = "Resume did not leave the pause screen";
            }
            if (failed != null) { }
            else if (!WinRound("RoundCompleteScreen")) failed = "the retried round in " + arena + " did not end: " + State;
            else if (!KeyUntil("Return", "PushScreenImmediately - CampaignLevelPreviewScreen", 5)) failed = "the retried round was not won";
            else if (!KeyUntil("Escape", "PushScreenImmediately - ExitCampaignConfirmScreen", 5) ||
                !KeyUntil("Return", "PushScreenImmediately - FrontEndMainScreen", 3)) failed = "the campaign could not be left";
            Assert.True(failed == null, failed + ":\n" + Tail());
        }
    }
}
