/*
 * Carries round-completion results between threads as an ArenaCompleted message, adding the name
 * of the arena just finished to the base message's fields.
 */
using GameWork.Threading;
using Microsoft.Xna.Framework;
using GameWork;
using Inversion2D.GameLaunching;

namespace Inversion2D.ThreadMessages
{
    public class ArenaCompletedMessage : RoundCompletedMessage
    {
        public string   CurrentArenaName;

        /// <summary>
        /// The message type is fixed here, so callers pass only the payload and the threads.
        /// </summary>
        public ArenaCompletedMessage(string currentArenaName
            ,EGameType gameType
            ,GameType.WinnerDescription winnerDescription
            ,DynamicArray<int> winners
            ,Color winningTeamColor
            ,string nextArenaName
            , EThreadID source, EThreadID dest )
            : base(EThreadMessageTypes.ArenaCompleted, gameType, winnerDescription, winners, winningTeamColor, nextArenaName, source, dest )
        {
            CurrentArenaName = currentArenaName;
        }
    }
}
