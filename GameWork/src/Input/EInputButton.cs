namespace GameWork.Input
{
    /// <summary>
    /// Gets a normalization of button input. This button input should be platform independent.
    /// Different platforms will need to add additional buttons to make use of platform-specific input (e.g. Playstation4 may add Touchpad click)
    /// </summary>
    public enum EInputButton
    {
        /// <summary>
        /// The order of this enum is load-bearing. InputStaticData derives its ranges and counts
        /// from positions here, so inserting a value means updating those constants.
        /// </summary>
        NullButton = 0,

        // First Analog axis
        Left, Right,        // Left/right. 
        Up, Down,       // Up/Down

        // Direction (vector)
        Direction,  // 2D Direction input (analog)

        LeftTrigger, RightTrigger,  // Triggers (buttons)

        LeftAnalog_Left, LeftAnalog_Right,      // Left Analog Left/Right
        LeftAnalog_Up, LeftAnalog_Down,         // Left Analog Up/Down

        RightAnalog_Left, RightAnalog_Right,        // Right Analog Left/Right
        RightAnalog_Up, RightAnalog_Down,           // Right Analog Up/Down

        LeftAnalogStick,                        // Left analog direction input
        RightAnalogStick,                       // Right analog direction input

        /// <summary>
        /// MousePosition carries a value rather than a press.
        /// </summary>
        MousePosition,      // Vector2 position in client space
        MouseWheelUp, MouseWheelDown,           // Scrollwheel (though is it really just rotation?)

        // Digital buttons map XInput buttons directly
        A_Button, B_Button, X_Button, Y_Button,
        LeftShoulder, RightShoulder,
        LeftStickClick, RightStickClick,
        Back, Start,

        // Left face buttons
        DPad_Left, DPad_Right, DPad_Up, DPad_Down,

        // Mouse buttons
        MouseLeft, MouseRight, MouseMiddle, MouseXButton1, MouseXButton2,

        // Used by array sizers
        NumInputButtons
    }
}
