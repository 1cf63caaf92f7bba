using System;
using System.Threading;
using Xunit;

namespace Game.Tests
{
    public class CampaignTests
    {
        // Runs Paperbound.exe as StartPathTests does and, with keys sent by xdotool, begins the
        // campaign at easy: character selection, difficulty, level preview (its challenge list
        // needs the shipped arenas, horde arenas among them), launch into the first challenge's
        // arena, pause there while its round plays. Quit goes back to the level preview, whose
        // exit confirmation returns to the front end, and the same is done at master.
        [Fact]
        public void CampaignAtEasyAndMasterReachesFirstChallengeArena()
        {
            using (GameRun game = new GameRun("-windowed").Start())
            {
                Func<int, string> campaign = delegate(int downs)
                {
                    Thread.Sleep(1500);
                    if (!game.KeyUntil("Return", "PushScreenImmediately - CharacterSelectScreen", 3)) return "no character selection";
                    Thread.Sleep(2000);
                    if (!game.KeyUntil("Return", "PushScreenImmediately - CampaignDifficultySelectionScreen", 5)) return "no difficulty selection";
                    game.Keys("Down", downs);
                    if (!game.KeyUntil("Return", "PushScreenImmediately - CampaignLevelPreviewScreen", 3)) return "no level preview";
                    if (!game.KeyUntil("Return", "LaunchIntoGame() - begin: Playground", 20)) return "no launch into the challenge's arena";
                    // A capture-the-flag challenge has a loading screen of its own.
                    if (!game.KeyUntil("Return", "DoScreenPop - ControlsLoadingScreen|DoScreenPop - CTFLoadingScreen", 10)) return "the loading screen stayed";
                    Thread.Sleep(2000);
                    if (!game.KeyUntil("Escape", "PushScreenImmediately - CampaignPauseScreen", 5)) return "the round could not be paused";
                    return null;
                };

                string failed = game.ToMainScreen();
                if (failed == null && (failed = campaign(0)) != null) failed = "easy: " + failed;
                if (failed == null)
                {
                    // Up from Resume selects Quit Match, which goes back to the level preview.
                    Thread.Sleep(1500);
                    game.Keys("Up");
                    if (!game.KeyUntil("Return", "PushScreenImmediately - CampaignLevelPreviewScreen", 3)) failed = "Quit Match did not go back to the level preview";
                    else
                    {
                        Thread.Sleep(2000);
                        if (!game.KeyUntil("Escape", "PushScreenImmediately - ExitCampaignConfirmScreen", 5) ||
                            !game.KeyUntil("Return", "PushScreenImmediately - FrontEndMainScreen", 3)) failed = "the campaign could not be left";
                        else if ((failed = campaign(3)) != null) failed = "master: " + failed;
                    }
                }
                game.Stop();
                game.Check(failed);
                Assert.DoesNotContain("Did not assign the correct number of horde mode challenges", game.Log);
                Assert.DoesNotContain("FATAL", game.Log);
            }
        }
    }
}
