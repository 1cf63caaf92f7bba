using System.Reflection;
using System.Threading;
using GameWork;
using Inversion2D;
using Inversion2D.MainLoop;
using Microsoft.Xna.Framework;
using Xunit;
using static Campaign.Tests.CampaignWinTests;

namespace Campaign.Tests
{
    // A campaign's capture-the-flag challenge won by the game's own rules: the human fighter is put
    // on the enemy quill (its touch takes it), then on its own quill at home (its touch scores a
    // capture), as a player walks there; the opponents die by the human's hand every 0.3 s (a kill
    // scores nothing in CTF) so that they don't take the human's quill. Ten captures end the round.
    public class CampaignCtfTests
    {
        // The campaign's current challenge (CampaignMetagame.Data.ChallengeIndex); with toCtf the
        // campaign moves to its first capture-the-flag challenge (-1: it has none), as the front
        // end's cheat moves it to its last.
        static int Challenge(bool toCtf)
        {
            int index = -1;
            OnGameThread(delegate
            {
                object campaign = ((Inversion2D.UI.InversionUserInterface)GameWork.UI.UIManager.GetManager().UserInterfaces[0]).GetMetagame();
                FieldInfo field = campaign.GetType().GetField("Data");
                object data = field.GetValue(campaign);
                FieldInfo at = data.GetType().GetField("ChallengeIndex");
                DynamicArray<CampaignChallenge> challenges = (DynamicArray<CampaignChallenge>)data.GetType().GetField("Challenges").GetValue(data);
                index = toCtf ? -1 : (int)at.GetValue(data);
                for (int i = 0; toCtf && index < 0 && i < challenges.Count; i++)
                    if (challenges[i].ChallengeType == ECampaignChallenge.CaptureTheFlag) { index = i; at.SetValue(data, i); field.SetValue(campaign, data); }
            });
            return index;
        }

        // On the game's thread: the live human fighter stands at the enemy quill or, holding it,
        // at its own (at home it scores; dropped, it goes home).
        static void WalkToQuill()
        {
            OnGameThread(delegate
            {
                object code = typeof(InversionGame).GetField("InversionGameCode", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(InversionGame.TheGame);
                GameWorld world = ((InversionGameCode)code).Simulation.TheWorld;
                CaptureTheFlagGameType ctf = world.TheGameType as CaptureTheFlagGameType;
                DynamicArray<Fighter> fighters = world.CollisionWorld.Fighters;
                for (int i = 0; ctf != null && i < fighters.Count; i++)
                {
                    if (fighters[i].Controller.IsAI() || !fighters[i].IsAlive()) continue;
                    CapturableFlag quill = ctf.GetFlag(1 - fighters[i].GetTeam());
                    if (quill.AttachedTo == fighters[i]) quill = ctf.GetFlag(fighters[i].GetTeam());
                    // A quill at home stands 1.5 above the floor; a fighter's location is its feet.
                    if (quill.IsActive()) fighters[i].Location = new Vector2(quill.Transform.Translation.X, quill.Transform.Translation.Y - 1.49f);
                }
            });
        }

        // A campaign at easy (begun again, up to four times, until it has a capture-the-flag
        // challenge) moves to that challenge; its level preview, left for the quit question and
        // back, sends the challenge to the game. Launched and won, the challenge's round-complete
        // screen shows; its Continue shows the level preview of the next challenge (after a
        // finished book, under the unlocked character); the campaign is then left.
        [Fact]
        public void CapturingQuillsWinsACaptureTheFlagChallenge()
        {
            string failed = null;
            int ctf = -1;
            for (int attempt = 0; attempt < 4 && failed == null && ctf < 0; attempt++)
            {
                failed = ToCharacterSelection();
                Thread.Sleep(2000);
                if (failed != null) { }
                else if (!KeyUntil("Return", "PushScreenImmediately - CampaignDifficultySelectionScreen", 5)) failed = "no difficulty selection";
                else if (!KeyUntil("Return", "PushScreenImmediately - CampaignLevelPreviewScreen", 3)) failed = "no level preview";
                Thread.Sleep(3000);
                if (failed == null) ctf = Challenge(true);
                if (failed == null && !KeyUntil("Escape", "PushScreenImmediately - ExitCampaignConfirmScreen", 5)) failed = "no quit question";
                else if (failed == null && !KeyUntil(ctf < 0 ? "Return" : "Escape", ctf < 0 ? "PushScreenImmediately - FrontEndMainScreen" : "DoScreenPop - ExitCampaignConfirmScreen", 3)) failed = "the quit question stayed";
            }
            string arena = null;
            bool won = false;
            if (failed != null) { }
            else if (ctf < 0) failed = "four campaigns without a capture-the-flag challenge";
            else if ((arena = LaunchChallenge()) == null || !Found.Contains("CTF")) failed = "no capture-the-flag challenge launched";
            for (int i = 0; failed == null && !won && i < 400; i++)
            {
                KillOpponents();
                WalkToQuill();
                // A key (a, move left) keeps the human fighter from counting as idle (idle humans do not respawn).
                won = KeyUntil(i % 10 == 0 ? "a" : null, "RoundCompleteScreen", 1, 3);
            }
            if (failed != null) { }
            else if (!won) failed = "the round in " + arena + " did not end: " + State;
            else if (!KeyUntil("Return", "PushScreenImmediately - CampaignLevelPreviewScreen", 5)) failed = "no level preview after the round";
            else if (Challenge(false) != ctf + 1) failed = "the round was lost";
            else if (KeyUntil(null, "PushScreenImmediately - UnlockedCharacterScreen", 1, 40) && !KeyUntil("Return", "DoScreenPop - UnlockedCharacterScreen", 3)) failed = "the unlocked character stayed";
            else if (!KeyUntil("Escape", "PushScreenImmediately - ExitCampaignConfirmScreen", 5) || !KeyUntil("Return", "PushScreenImmediately - FrontEndMainScreen", 3)) failed = "the campaign could not be left";
            Assert.True(failed == null, failed + ":\n" + Tail());
        }
    }
}
