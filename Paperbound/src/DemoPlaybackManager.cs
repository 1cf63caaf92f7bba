/*
 * Runs an idle-triggered demo mode that plays recorded matches while nobody is giving input.
 * Update drains the input queue each frame, and HandleEvent resets the idle timer on every event.
 * While demo mode is on and nothing is playing back, Update adds up idle seconds. Once they pass
 * DemoTriggerIdleDuration, it takes the next index from a shuffled bag over PlaybackList and hands
 * that entry to LaunchPlayback. LaunchPlayback turns demo mode off and posts thread messages
 * asking the simulation thread to start the replay. Input during a demo replay makes HandleEvent
 * queue a game exit.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;

using GameWork;
using GameWork.GameLoop;
using GameWork.Graphics;
using GameWork.Input;
using static GameWork.MiscMath;
using GameWork.Threading;
using GameWork.Threading.Messages;

using Inversion2D.GameLaunching;
using Inversion2D.MainLoop;
using Inversion2D.ThreadMessages;

using Microsoft.Xna.Framework.Input;

namespace Inversion2D
{
    public class DemoPlaybackManager : InputReceiver
    {
        /// <summary>
        /// One playable recording: a display name, the file to replay and which match inside that
        /// file to start.
        /// </summary>
        public struct PlaybackEntry
        {
            public PlaybackEntry(string name, string file, int match)
            {
                FriendlyName = name;
                Filename = file;
                MatchIndex = match;
            }

            public string FriendlyName;
            public string Filename;
            public int MatchIndex;
        }

        public static DemoPlaybackManager ThePlaybackManager = null;

        /// <summary>
        /// Together these form a shuffle bag over PlaybackList positions: picks are popped from the
        /// unused list and moved to the used list, so each entry plays once before any repeats.
        /// </summary>
        public DynamicArray<int> UnusedPlaybackIndices = new DynamicArray<int>(20);
        public DynamicArray<int> UsedPlaybackIndices = new DynamicArray<int>(20);

        // Constructor for launching single random playback
        public DemoPlaybackManager(GameCode owner, string playbacksListFilename)
        {
            Owner = owner;

            PlaybackSys = PlaybackSystem.ThePlaybackSystem;
            PlaybacksListFilename = playbacksListFilename;

            // Fills PlaybackList at construction, so LaunchRandomPlayback has entries without a
            // separate load call.
            LoadPlaybacksList();
        }

        /// <summary>
        /// IdleTime is left as it is here; DisableDemoMode and HandleEvent are what reset it to
        /// zero.
        /// </summary>
        public void EnableDemoMode()
        {
            // Stand in the corner for demo trigger idle duration seconds to initiate triggering
            bDemoMode = true;
            bPlayingDemoModePlayback = false;
        }

        public void DisableDemoMode()
        {
            bDemoMode = false;
            bPlayingDemoModePlayback = false;
            IdleTime = 0;
        }

        public bool IsDemoModeActive()
        {
            return bDemoMode;
        }

        public bool IsPlayingDemoModePlayback()
        {
            return bPlayingDemoModePlayback;
        }

        /// <summary>
        /// Each *.rpl file in the game records folder becomes an entry whose friendly name and
        /// filename are both the full path returned by Directory.EnumerateFiles, with match index
        /// 0. PlaybackList is replaced before the search, so after any failure it is empty or
        /// partly filled, never null, and the exception is only logged.
        /// </summary>
        public void LoadPlaybacksList()
        {
            try
            {
                PlaybackList = new DynamicArray<PlaybackEntry>();

                string searchPath = FileHelpers.GetGameRecordsPath();
                IEnumerable<string> playbacks = Directory.EnumerateFiles(searchPath, "*.rpl");

                foreach (string playback in playbacks)
                {
                    PlaybackList.Add(new PlaybackEntry(playback, playback, 0));
                }

            }
            catch (Exception e)
            {
                Logger.LogFailure(e.ToString(), false);
            }
        }

        /// <summary>
        /// Parses lines of the form name,file,matchIndex; for example "Final,final.rpl,2" gives
        /// FriendlyName "Final", Filename "final.rpl" and MatchIndex 2. Empty pieces are dropped by
        /// the split, and reading stops at end of file or at the first empty line. A missing file,
        /// a line with fewer than three fields or a non-integer index is caught and printed to the
        /// console, and the entries read so far are returned.
        /// </summary>
        public static DynamicArray<PlaybackEntry> LoadPlaybackList(string playbacksListFilename)
        {
            DynamicArray<PlaybackEntry> playbackList = new DynamicArray<PlaybackEntry>();

            char[] trimChars = new char[] { ',' };

            try
            {
                using (StreamReader file = new StreamReader(playbacksListFilename))
                {
                    String line = file.ReadLine();
                    while (line != null && line.Length > 0)
                    {
                        string[] entry = line.Split(trimChars, StringSplitOptions.RemoveEmptyEntries);
                        playbackList.Add(new PlaybackEntry(entry[0], entry[1], int.Parse(entry[2], CultureInfo.InvariantCulture)));
                        line = file.ReadLine();
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
            }

            return playbackList;
        }

        /// <summary>
        /// Compares the filename exactly and case-sensitively together with the match index; every
        /// matching entry is launched, and nothing happens when none match.
        /// </summary>
        public void LaunchPlayback(string filename, int matchIndex)
        {
            for (int i = 0; i < PlaybackList.Count; ++i)
            {
                if (filename.Equals(PlaybackList[i].Filename) &&
                    matchIndex == PlaybackList[i].MatchIndex)
                {
                    LaunchPlayback(PlaybackList[i]);
                }
            }
        }

        public void LaunchPlayback(DemoPlaybackManager.PlaybackEntry match)
        {
            // DisableDemoMode clears bPlayingDemoModePlayback, so the flag must be set after it,
            // not before.
            DisableDemoMode();
            bPlayingDemoModePlayback = true;

            // Post a demo mode playback message to the sim thread - it will send back the match details

            ThreadMessageManager messageManager = ThreadMessageManager.GetManager();

            GenericMessage message = new GenericMessage("BeginDemoModePlayback", null, EThreadID.Simulation, EThreadID.Simulation);
            messageManager.SendMessage(message);

            // When the sim thread receives that message it can post back the playback

            int mySenderID = ThreadHelpers.GetThreadID();
            // The start request carries the entry's file and match index, with the calling
            // thread's ID as the sender.
            StartPlaybackMessage response = new StartPlaybackMessage(match.Filename, match.MatchIndex, mySenderID, true);
            messageManager.SendMessage(response);

            GenericMessage expireMessage = new GenericMessage("ReplayIsStarting", null, (EThreadID)mySenderID, EThreadID.Simulation);
            messageManager.SendMessage(expireMessage);

        }

        /// <summary>
        /// Worked example: with DemoTriggerIdleDuration at 15 and 1/60-second frames, about 900
        /// idle frames pass before the comparison below succeeds.
        /// </summary>
        public void Update(GameCode gameCode, float deltaTime)
        {
            ProcessInputEventQueue();

            if (!bDemoMode)
            {
                return;
            }

            // The launch goes through LaunchPlayback, which turns demo mode off, so later calls
            // return at the check above until EnableDemoMode is called again.
            if (IdleTime > DemoTriggerIdleDuration)
            {
                LaunchRandomPlayback();

                IdleTime = 0;
                return;
            }

            // No idle time builds up while the playback system is active.
            if (PlaybackSys.IsActive())
            {
                return;
            }

            InversionGameCode inversionGameCode = (InversionGameCode)gameCode;

            ReplaySystem replaySys = inversionGameCode.TheReplaySystem;
            // Idle time counts only when there is no replay system or it is not playing back, so a
            // running replay never triggers another one.
            if (replaySys == null || !replaySys.IsPlayingBack())
            {
                IdleTime += deltaTime;
            }
        }

        public void LaunchRandomPlayback()
        {
            // This check is needed because ChooseRandomPlaybackIndex takes a modulus by the list
            // size and reads PlaybackList without a null check.
            if (PlaybackList == null || PlaybackList.Count == 0)
            {
                return;
            }

            int playbackIndex = ChooseRandomPlaybackIndex();
            LaunchPlayback(PlaybackList[playbackIndex]);
        }

        /// <summary>
        /// Example with three playbacks: the bag is rebuilt as 0,1,2, swapped 100 times, and then
        /// the last value is popped on each call. After three calls the unused list is empty, so
        /// the fourth call reshuffles and starts a new round.
        /// </summary>
        public int ChooseRandomPlaybackIndex()
        {
            // The bag is rebuilt when PlaybackList has changed size since it was built, or when
            // every index has been used.
            if (PlaybackList.GetCount() != UsedPlaybackIndices.GetCount() + UnusedPlaybackIndices.GetCount()
                || UnusedPlaybackIndices.GetCount() == 0)
            {
                UsedPlaybackIndices.Count = 0;
                UnusedPlaybackIndices.Count = PlaybackList.Count;

                // make an array of every playback
                for (int i = 0; i < UnusedPlaybackIndices.Count; ++i)
                {
                    UnusedPlaybackIndices[i] = i;
                }

                // slam
                int MAGIC_NUM = 100;
                for (int i = 0; i < MAGIC_NUM; ++i)
                {
                    // Not 100% sure why we need the modulus on i for this to be effective,
                    // but it should be fine since swaps are cheap and this leaves it unpredictable
                    int aIndex = i % UnusedPlaybackIndices.Count;

                    // Each swap pairs a position that cycles through the list with a random
                    // position, so every slot is touched repeatedly across the 100 passes.
                    int bIndex = NonDeterministicRandomNumberGenerator.Next() % UnusedPlaybackIndices.Count;
                    UnusedPlaybackIndices.Swap(aIndex, bIndex);
                }
            }

            // The pick comes from the end of the shuffled unused list and is recorded as used,
            // which keeps the two counts summing to PlaybackList.Count.
            int playbackIndex = UnusedPlaybackIndices.PopLast();
            UsedPlaybackIndices.Add(playbackIndex);

            return playbackIndex;
        }


        /// <summary>
        /// Any input counts as activity, so the idle timer restarts before anything else is
        /// checked.
        /// </summary>
        public override bool HandleEvent(InputReceiverEvent e)
        {
            IdleTime = 0.0f;

            if (PlaybackSys.IsActive() && PlaybackSys.ShouldExitOnInput())
            {
                PlaybackSys.End(Owner);
            }

            InversionGameCode gameCode = (InversionGameCode)Owner;
            // The game exits only when all four conditions hold: the input arrived during a
            // replay-mode playback that LaunchPlayback started.
            if (gameCode.TheReplaySystem != null &&
                EReplayMode.Replay == gameCode.TheReplaySystem.InitialMode &&
                gameCode.TheReplaySystem.IsPlayingBack() &&
                bPlayingDemoModePlayback)
            {
                gameCode.QueueExitGame();
            }

            return true;
        }


        private readonly GameCode Owner;

        private bool bDemoMode = false;
        /// <summary>
        /// Set only by LaunchPlayback; EnableDemoMode and DisableDemoMode clear it.
        /// </summary>
        private bool bPlayingDemoModePlayback;

        private PlaybackSystem PlaybackSys;

        private string PlaybacksListFilename;

        public DynamicArray<PlaybackEntry> PlaybackList;

        // We will play random matches at the completion of the last playback after this much time has passed
        public float DemoTriggerIdleDuration = 15.0f;

        /// <summary>
        /// Seconds of idle time accumulated by Update while demo mode is on and nothing is playing
        /// back.
        /// </summary>
        private float IdleTime;
    }
}
