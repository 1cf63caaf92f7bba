/*
 * Carries the result of a finished round from one thread to another: game type, winner
 * description, winner list, winning team colour and next arena name. All of these are set once at
 * construction through Init.
 */
using Microsoft.Xna.Framework;
using GameWork.Threading;
using Inversion2D.GameLaunching;
using GameWork;
using GameWork.Types;

namespace Inversion2D.ThreadMessages
{
    public class RoundCompletedMessage : ThreadMessage 
    {
        public string       NextArenaName;
        public EGameType    GameType;
        public GameType.WinnerDescription   WinnerDescription;
        public DynamicArray<int> Winners;
        // If only one team won, then the winning team should be passed up for effects and what not
        public Color        WinningTeamColor;

        public RoundCompletedMessage(EGameType gameType, GameType.WinnerDescription winnerDescription, DynamicArray<int> winners, Color winningTeamColor, string nextArenaName, EThreadID source, EThreadID dest)
            : base((int)EThreadMessageTypes.RoundCompleted, (int)source, (int)dest)
        {
            Init(gameType, ref winnerDescription, winners, ref winningTeamColor, nextArenaName);
        }


        /// <summary>
        /// Lets derived messages reuse the same payload under their own message type id.
        /// </summary>
        protected RoundCompletedMessage(EThreadMessageTypes msgType,
            EGameType gameType, GameType.WinnerDescription winnerDescription, DynamicArray<int> winners, Color winningTeamColor, string nextArenaName,
            EThreadID source, EThreadID dest)
            : base((int)msgType, (int)source, (int)dest)
        {
            Init(gameType, ref winnerDescription, winners, ref winningTeamColor, nextArenaName);
        }

        /// <summary>
        /// Shared by both constructors, so the payload is filled the same way whichever message
        /// type is sent.
        /// </summary>
        private void Init(EGameType gameType, ref GameType.WinnerDescription winnerDescription, DynamicArray<int> winners, 
            ref Color winningTeamColor, string nextArenaName)
        {
            this.GameType = gameType;
            this.WinnerDescription = winnerDescription;
            // Keeps the result of ArrayHelpers.Copy rather than the caller's reference.
            this.Winners = ArrayHelpers.Copy(winners);
            this.WinningTeamColor = winningTeamColor;
            this.NextArenaName = nextArenaName;
        }
    } // RoundCompletedMessage
}
