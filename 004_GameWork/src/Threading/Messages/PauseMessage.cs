using System;

using GameWork.IO;
using GameWork.Core.Commands;
using GameWork.Serialization;
using GameWork.Core.Commands.Console;
using GameWork.Core.Commands.GameState;

namespace GameWork.Threading.Messages
{
    /// <summary>
    /// The numbers passed to the base constructor are fixed for every pause message; the thread id
    /// is stored there as an int.
    /// </summary>
    public class PauseMessage : ThreadMessage
    {
        public EPauseAction Action;
        public int UserIndex;
        
        public PauseMessage(EPauseAction action, EThreadID sourceThread, int userIndex) : base(4, (int)sourceThread, 1)
        {
            Action = action;
            UserIndex = userIndex;
        }
    }
}
