namespace Inversion2D.ThreadMessages {
    /// <summary>
    /// Sent to player thread to force it to kill itself.
    /// Requested by UI thread.
    /// </summary>
    public class UIKillPlayerMessage : GameWork.Threading.ThreadMessage {
        /// <summary>
        /// Set once by the constructor; the player thread reads it after the message has crossed
        /// threads.
        /// </summary>
        public readonly Microsoft.Xna.Framework.PlayerIndex PlayerToKill;
        public readonly bool bRestartArena;

        /// <summary>
        /// The base is given 9 and 3, fixed here, so callers cannot choose either value.
        /// </summary>
        public UIKillPlayerMessage(Microsoft.Xna.Framework.PlayerIndex player, bool restartArena)
            : base(9, 3, (int)GameWork.Threading.EThreadID.Simulation) {
            PlayerToKill = player;
            bRestartArena = restartArena;
        }
    }
}
