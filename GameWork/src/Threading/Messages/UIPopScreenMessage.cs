/*
 * Carries a request to pop screens to the UI thread: either the top screen or all screens, or
 * screens down to a named screen, optionally including it and optionally without transition.
 */
namespace GameWork.Threading.Messages
{
    /// <summary>
    /// Message from render thread telling the game thread to kill the screen.
    /// </summary>
    public class UIPopScreenMessage : ThreadMessage
    {
        public string ScreenName;
        public bool bImmediate;
        public bool bPopAll;
        public bool bInclusive;

        /// <summary>
        /// Pops the top screen, or every screen when popAll is set; ScreenName stays null.
        /// </summary>
        public UIPopScreenMessage(int source, bool popAll, bool immediate)
            : base((int)EThreadMessageClassID.UIPopScreen, source, (int)EThreadID.UI)
        {
            bImmediate = immediate;
            bPopAll = popAll;
        }

        /// <summary>
        /// Targets a named screen; bPopAll stays false.
        /// </summary>
        public UIPopScreenMessage(int source, string name, bool inclusive, bool immediate)
            : base((int)EThreadMessageClassID.UIPopScreen, source, (int)EThreadID.UI)
        {
            ScreenName = name;
            bInclusive = inclusive;
            bImmediate = immediate;
        }
    };
}
