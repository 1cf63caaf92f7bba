using GameWork.Threading;

namespace Inversion2D.ThreadMessages
{
    public class UIExitGameMessage : ThreadMessage
    {
        /// <summary>
        /// Sent from the UI thread to the render thread.
        /// </summary>
        public UIExitGameMessage() : base(ThreadMessageId.UI_EXIT_GAME, ThreadRefIndex.UI, ThreadRefIndex.RENDER)
        {
        }
    }
}
