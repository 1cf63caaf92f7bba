/*
 * Carries a playback request (a file name, a match index and whether input should end playback)
 * from a caller's thread to the simulation thread.
 */
namespace Inversion2D.ThreadMessages {
    /// <summary>
    /// Sent to tell game thread to playback
    /// </summary>
    public class StartPlaybackMessage : GameWork.Threading.ThreadMessage {
        public string PlaybackFilename;
        public int MatchIndex;
        public bool bExitOnInput;

        /// <summary>
        /// The caller supplies only the sender's thread ID; the destination is always the
        /// simulation thread.
        /// </summary>
        public StartPlaybackMessage(string filename, int matchIndex, int sourceThreadID, bool exitOnInput)
            : base(12, sourceThreadID, (int)GameWork.Threading.EThreadID.Simulation) {
            PlaybackFilename = filename;
            MatchIndex = matchIndex;
            bExitOnInput = exitOnInput;
        }
    }
}
