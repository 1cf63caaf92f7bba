using System;

namespace GameWork.GameLoop
{
    /// <summary>
    /// Limits given for creating a session. MaxLocalGamers is at least 1, MaxGamers is at most 31,
    /// and PrivateGamerSlots is below MaxGamers.
    /// </summary>
    public struct SessionCreationParameters
    {
        /// <summary>
        /// Type of session we will be creating.
        /// </summary>
        public NetworkSessionType SessionType;

        /// <summary>
        /// The maximum number of local players that can join. (minimum of 1)
        /// </summary>
        public int MaxLocalGamers;

        /// <summary>
        /// The maximum number of total players that can join (up to 31).
        /// </summary>
        public int MaxGamers;

        /// <summary>
        /// Maximum number of private slots (should be less than total slots).
        /// </summary>
        public int PrivateGamerSlots;

        /// <summary>
        /// Additional network parameters.
        /// </summary>
        public NetworkSessionProperties SessionProperties;
    }
}
