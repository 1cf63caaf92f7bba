namespace GameWork.Threading.Messages
{
    /// <summary>
    /// This message is used to push a new UI screen entity onto the UI entity stack
    /// </summary>
    public class UIPushScreenMessage : ThreadMessage
    {
        public string ScreenName; // Name of the screen entity
        public bool bPopAllOtherScreens;  // Pop all other UI screens off the stack?
        public bool bPopImmediate; // Pop other screens off immediately?
        public bool bPushIsImmediate; // Just push the item right now ignoring update-thread safety?
        public bool bIgnoreIfAlreadyTop;  // Don't push onto the stack if this screen is already the top UI screen
        public object InstantiationData;  // Instantiation data to push into the entity (passed to ctor)

        /// <summary>
        /// Message type 3 is sent to destination 3, and the other flags default to false.
        /// </summary>
        public UIPushScreenMessage(int source, string screenName, object instantiationData = null)
            : base(3, source, 3)
        {
            ScreenName = screenName;
            InstantiationData = instantiationData;
        }

        public UIPushScreenMessage(
            int source,
            string screenName,
            bool popOtherScreens,
            bool popIsImmediate,
            bool pushIsImmediate,
            bool ignoreIfAlreadyTop = true,
			object instantiationData = null
        )
            : base(3, source, 3)
        {
            // The screen name must not be empty or whitespace. The shorter constructor does not
            // check this.
            Logger.Assert(
                !string.IsNullOrWhiteSpace(screenName),
                "no screen specified in screen push message"
            );

            ScreenName = screenName;
            bPopAllOtherScreens = popOtherScreens;
            bPopImmediate = popIsImmediate;
            bPushIsImmediate = pushIsImmediate;
            bIgnoreIfAlreadyTop = ignoreIfAlreadyTop;
			InstantiationData = instantiationData;
        }
    }
}
