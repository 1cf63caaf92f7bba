/*
 * Thread message telling a receiver which pause action to take, for which user, from which thread.
 */
using System;

using GameWork.Serialization;

namespace GameWork.Threading.Messages
{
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
