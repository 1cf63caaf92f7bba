using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using GameWork;
using GameWork.Callbacks;
using GameWork.Input;
using GameWork.Threading;
using GameWork.UI;
using Inversion2D;
using Inversion2D.GameLaunching;
using Inversion2D.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Game.Tests;
using TwitchIrc;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Twitch.Tests
{
    // The game is made and initialized in-process (as tests/Game.Tests/ScreenPushTests does) and its
    // Twitch client meets the chat server stand-in on a free port: TwitchChatClient dials the constant
    // irc.twitch.tv, so the test makes the IrcClient that its Connect would make, on 127.0.0.1:<port>,
    // and hands it the chat callback that the game registers. Viewers are plain line clients.
    public class TwitchTests
    {
        static readonly StringWriter ServerLog = new StringWriter();
        static ChatServer Server;
        static InversionUserInterface UI;
        static double Seconds = 1;

        static InversionUserInterface Game()
        {
            if (UI != null) return UI;
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            GameAssemblies.Register();
            EngineGlobalSettings.Init(new string[] { "-windowed" });
            InversionGame game = new InversionGame(new string[] { "-windowed" });
            typeof(Microsoft.Xna.Framework.Game).GetMethod("Initialize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(game, null);
            ThreadHelpers.SetThreadID((int)EThreadID.UI);
            DropTwitchClient();
            ThreadMessageManager.GetManager().BeginProcessingMessages();
            Server = new ChatServer(0, ServerLog);
            UI = (InversionUserInterface)UIManager.GetManager().UserInterfaces[0];
            // The start-up messages (the saved Twitch settings among them) reach the UI first.
            Frames(30);
            return UI;
        }

        // Nothing may dial irc.twitch.tv: the Twitch client is stopped and unregistered, so Connect
        // commands find no Twitch thread until the test registers its own client.
        static void DropTwitchClient()
        {
            TwitchChatClient.TheTwitchClient.Kill();
            ThreadMessageManager.GetManager().UnregisterReceiver(TwitchChatClient.TheTwitchClient);
        }

        static void Frames(int count, Func<bool> until = null, double step = 1 / 60.0)
        {
            for (int i = 0; i < count && (until == null || !until()); i++)
            {
                Seconds += step;
                UIManager.GetManager().ProcessThreadMessages();
                UI.Update(new GameTime(TimeSpan.FromSeconds(Seconds), TimeSpan.FromSeconds(step)));
                Thread.Sleep(10);
            }
        }

        // What TwitchChatClient.Connect_Internal does, with the stand-in's port; then the game's
        // connection status handling joins the channel.
        static void ConnectToStandIn()
        {
            if (UI.TwitchStatus == ETwitchConnectionStatus.JoinedChannel) return;
            Frames(10);
            Thread.Sleep(500);
            TwitchSettings settings = InversionUserInterface.GetTwitchSettings();
            TwitchChatClient client = new TwitchChatClient(EThreadID.UI);
            IrcClient irc = new IrcClient();
            irc.Connect("127.0.0.1", Server.Port, settings.ChatbotUsername, settings.ChatbotOauth, "", null);
            typeof(TwitchChatClient).GetField("ChatProc", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(client,
                Delegate.CreateDelegate(typeof(TwitchChatClient.ChatProcessorFunc), UI, "ReceiveTwitchChatMessage"));
            typeof(IrcClient).GetField("MsgProc", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(irc,
                Delegate.CreateDelegate(typeof(IrcClient.ProcessChatMessage), client, "OnReceivedChatMessage"));
            typeof(TwitchChatClient).GetField("Client", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(client, irc);
            TwitchChatClient.TheTwitchClient = client;
            Frames(600, () => UI.TwitchStatus == ETwitchConnectionStatus.JoinedChannel);
            Assert.True(UI.TwitchStatus == ETwitchConnectionStatus.JoinedChannel, UI.TwitchStatus + "\n" + ServerLog);
        }

        static void UseSettings()
        {
            TwitchSettings settings = InversionUserInterface.GetTwitchSettings();
            if (!settings.IsValid())
            {
                settings.ChatbotUsername = "chatbot";
                settings.ChatbotOauth = "secret";
                settings.ChannelName = "paperchan";
            }
            settings.EnableMutatorVoting = true;
            settings.EnableWinnerBetting = true;
            settings.VoteDuration = 15;
        }

        class Viewer : IDisposable
        {
            readonly TcpClient Socket = new TcpClient("127.0.0.1", Server.Port);
            readonly StreamWriter Writer;
            readonly List<string> Lines = new List<string>();

            public Viewer(string nick)
            {
                Writer = new StreamWriter(Socket.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                StreamReader reader = new StreamReader(Socket.GetStream());
                new Thread(() => { try { string l; while ((l = reader.ReadLine()) != null) lock (Lines) Lines.Add(l); } catch (IOException) { } }) { IsBackground = true }.Start();
                Writer.WriteLine("PASS oauth:viewer");
                Writer.WriteLine("NICK " + nick);
                Writer.WriteLine("JOIN #paperchan");
                Assert.True(SpinWait.SpinUntil(() => Has("JOIN #paperchan"), 10000));
            }

            public void Say(string text) { Writer.WriteLine("PRIVMSG #paperchan :" + text); }
            public bool Has(string text) { lock (Lines) return Lines.Any(l => l.Contains(text)); }
            public string All() { lock (Lines) return string.Join("\n", Lines); }
            public void Dispose() { Socket.Close(); }
        }

        static UIScreen OpenVoting()
        {
            Game();
            UseSettings();
            ConnectToStandIn();
            Assert.Equal(ETwitchConnectionStatus.JoinedChannel, UI.TwitchStatus);
            // What InversionGameCode sends at a Versus launch when Twitch voting is on.
            UI.PushScreen("MutatorVotingScreen");
            Frames(60);
            Assert.Equal("UIMutatorVotingScreen", UI.ActiveScreen.GetType().Name);
            return UI.ActiveScreen;
        }

        // Twitch options: the fields typed (one corrected with the Backspace event of the shipped
        // .ism), voting and betting on, one Connect press; the status reaches "joined" and the chat
        // server was given PASS, NICK and JOIN with what was typed.
        [Fact]
        public void OneConnectPressJoinsWithTheTypedSettings()
        {
            if (Game().TwitchStatus != ETwitchConnectionStatus.NotConnected)
            {
                DropTwitchClient();
                UI.TwitchStatus = ETwitchConnectionStatus.NotConnected;
            }
            int logStart = ServerLog.ToString().Length;
            // A fresh profile: nothing saved, the fields show their item names.
            InversionUserInterface.SetTwitchSettings(new TwitchSettings());
            UI.PushScreen("TwitchOptionsScreen");
            Frames(90);
            UIScreen screen = Assert.IsType<UITwitchOptionsScreen>(UI.ActiveScreen);
            InputStateMachineArchetype handler = InputStateMachine.GetArchetype("InversionUserInterfaceInputHandler");
            string backspace = handler.States.SelectMany(s => s.ButtonEvents).First(e => e.Buttons.Any(b => b.RealKey == Keys.Back)).Name;
            Action<string, string> type = delegate(string field, string text)
            {
                screen.SelectItem((IUISelectableItem)screen.GetItem(field));
                foreach (char c in ((UITextEntryField)screen.GetItem(field)).Value ?? "")
                    screen.HandleInputEvent(new InputReceiverEvent() { Name = backspace, InstigatingButton = (int)EInputButton.NumInputButtons + (int)Keys.Back });
                foreach (char c in text)
                    screen.OnButtonPressed((int)EInputButton.NumInputButtons + (int)Keys.A + c - 'a');
            };
            type("BotUsername", "paperbotz");
            screen.HandleInputEvent(new InputReceiverEvent() { Name = backspace });
            type("oauthCode", "secret");
            type("channel_name", "paperchan");
            ((UIEnumSelectorButton)screen.GetItem("EnableMutatorVoting")).SetValue(1);
            ((UIEnumSelectorButton)screen.GetItem("EnableWinnerBetting")).SetValue(1);
            Frames(2);

            ((UIButton)screen.GetItem("ConnectToTwitch")).Activate(PlayerIndex.One);
            Frames(120, () => UI.TwitchStatus != ETwitchConnectionStatus.NotConnected);
            Assert.Equal(ETwitchConnectionStatus.Connecting, UI.TwitchStatus);
            TwitchSettings saved = InversionUserInterface.GetTwitchSettings();
            Assert.Equal("paperbot", saved.ChatbotUsername);
            Assert.True(saved.EnableMutatorVoting && saved.EnableWinnerBetting);

            ConnectToStandIn();
            Assert.Equal(ETwitchConnectionStatus.JoinedChannel, UI.TwitchStatus);
            string log = ServerLog.ToString().Substring(logStart);
            Assert.Contains("? > PASS oauth:****", log);
            Assert.Contains("? > NICK paperbot" + Environment.NewLine, log);
            Assert.Contains("paperbot > JOIN #paperchan", log);
            UI.PopScreen();
            Frames(60);
        }

        // Versus launch with voting on: two viewers' "vote 2" lines are counted and the second
        // option's mutator is applied to the launch parameters.
        [Fact]
        public void TwoViewersVotesPickTheMutator()
        {
            UIScreen screen = OpenVoting();
            using (Viewer one = new Viewer("viewer1"))
            using (Viewer two = new Viewer("viewer2"))
            {
                // One line a time: IrcClient takes one line per update while the socket has data.
                one.Say("vote 2");
                Frames(600, () => ((UITextLabel)screen.GetItem("VotingTally1")).Text == "Votes: 1");
                two.Say("vote 2");
                Frames(600, () => ((UITextLabel)screen.GetItem("VotingTally1")).Text == "Votes: 2");
                Assert.Equal("Votes: 2", ((UITextLabel)screen.GetItem("VotingTally1")).Text);
                Assert.Equal("Votes: 0", ((UITextLabel)screen.GetItem("VotingTally0")).Text);
            }
            // The vote ends; then the start button's callback applies the winner.
            Frames(2, null, 16.0);
            CallbackManager.GetManager().GetUICallback("UI", "ApplyMutatorAndStartGame")(screen, PlayerIndex.One);
            object options = screen.GetType().BaseType.GetField("AllOptionButtons", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(screen);
            object second = ((Array)options.GetType().GetProperty("Data").GetValue(options)).GetValue(1);
            Mutators.MutatorInfo winner = (Mutators.MutatorInfo)second.GetType().GetField("Mutator").GetValue(second);
            Assert.True(winner.FieldsToSet.Count > 0);
            for (int i = 0; i < winner.FieldsToSet.Count; i++)
                if (winner.FieldsToSet[i].Value != null) Assert.Equal(winner.FieldsToSet[i].Value, winner.FieldsToSet[i].Key.GetValue(InversionUserInterface.GetGameLaunchParameters().GameOptions));
        }

        // A vote that names no option gets the invalid-choice reply in chat.
        [Fact]
        public void BadVoteGetsTheInvalidChoiceReply()
        {
            OpenVoting();
            using (Viewer viewer = new Viewer("viewer3"))
            {
                viewer.Say("vote x");
                Frames(3000, () => viewer.Has("PRIVMSG #paperchan :viewer3: That is not a valid choice."));
                Assert.True(viewer.Has("PRIVMSG #paperchan :viewer3: That is not a valid choice."), viewer.All());
            }
        }

        // Winner betting opens once the vote has ended: a viewer's bet on player 1 is taken (no
        // error reply) and "balance" is answered, with readable chat texts.
        [Fact]
        public void BetIsTakenAndBalanceAnswered()
        {
            OpenVoting();
            InversionUserInterface.StorePlayingCharacters_AiInclusive(new[] { new AssetReference<CharacterDefinition>(new CharacterDefinition() { Name = "Eddy" }) });
            using (Viewer viewer = new Viewer("viewer4"))
            {
                Frames(2, null, 16.0);
                Frames(3000, () => viewer.Has("Betting on the winner has begun!"));
                viewer.Say("bet p1 100");
                Frames(300);
                viewer.Say("balance");
                Frames(3000, () => viewer.Has("viewer4 balance: 1000"));
                Assert.True(viewer.Has("PRIVMSG #paperchan :viewer4 balance: 1000"), viewer.All());
                Assert.False(viewer.Has(":viewer4: "), viewer.All());
            }
        }

        // A team bet names a team ("red" is team 1): with player 1 on red, red wins when player 1
        // wins, so the stake on red is paid from the one lost on blue.
        [Fact]
        public void TeamBetOnTheWinnersTeamIsPaid()
        {
            Game();
            object teamsBefore = UIDataStash.GetData("PlayerTeams", typeof(int[]));
            UIUtilityFunctions.SetPlayerTeams(new[] { 1, 0, 1, 0 });
            try
            {
                BettingManager betting = new BettingManager();
                int round = betting.BeginBetting(new GameLaunchParameters { GameType = EGameType.TeamDeathmatch }, 0f, 100f);
                betting.Update(0.1f);
                betting.ReceiveBet(":viewer5!viewer5@x PRIVMSG #paperchan :bet red 100");
                betting.ReceiveBet(":viewer6!viewer6@x PRIVMSG #paperchan :bet blue 100");
                DynamicArray<int> winners = new DynamicArray<int>(1);
                winners.Add(0);
                betting.ResolveBets(round, new GameResults { WinnerDescription = "Red", Winners = winners }, 0f);
                Dictionary<string, float> accounts = (Dictionary<string, float>)typeof(BettingManager).GetField("Accounts", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(betting);
                Assert.Equal(1100f, accounts["viewer5"]);
                Assert.Equal(900f, accounts["viewer6"]);
            }
            finally
            {
                UIDataStash.SetData("PlayerTeams", teamsBefore);
            }
        }
    }
}
