namespace GameWork.Input
{
    /// <summary>
    /// Used by input receivers to determine what type of button press they wish to query.
    /// </summary>
    public enum EButtonPressType
    {
        /// <summary>
        /// Depressed and NotDepressed describe the current state. Pressed, Released and Tapped are
        /// edges. The Recently variants add a time window.
        /// </summary>
        Depressed,      // Button depressed
        NotDepressed,   // Button not pressed - could have no effect on input receiver unless this type of button request is pending (in which case may cause button release event)
        Pressed,        // Button pressed - causes a button active event until button released

        Released,       // Only occurs once when a Pressed/Tapped button is released.
        Tapped,         // Button pressed and released before a predefined amount of time

        PressedRecently,    // Within a certain tiem frame, button was last depressed
        ReleasedRecently,   // Within a certain time frame, button was pressed and released
        TappedRecently,     // Same as tapped, but within a time frame of last release

        /// <summary>
        /// Polling acts as a wildcard for receivers that query raw values.
        /// </summary>
        Polling,        // This isn't required, but can be used as a wildcard for buttons to query
    }
}
