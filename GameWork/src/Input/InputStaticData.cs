namespace GameWork.Input
{
    // Some static data for input axii (and some additional meta information)
    internal struct InputStaticData
    {
        // These are determined purely by the ordering (and should be maintained as such)
        public const EInputButton FirstBinaryInput = EInputButton.A_Button;
        /// <summary>
        /// Binary inputs run from A_Button to MouseXButton2, which is 19 values in the current enum
        /// order.
        /// </summary>
        public const EInputButton LastBinaryInput = EInputButton.MouseXButton2;
        public const int NumBinaryInputs = 19;

        public const EInputButton FirstAnalogInput = EInputButton.Left;
        public const EInputButton LastAnalogInput = EInputButton.MouseWheelDown;
        /// <summary>
        /// Analog inputs run from Left to MouseWheelDown, which is 20 values. The counts must be
        /// updated whenever the enum order changes.
        /// </summary>
        public const int NumAnalogInputs = 20;

        /// <summary>
        /// Keyboard keys take the slots after the last button: FirstKeyboardInput + (int)Keys.
        /// </summary>
        public const EInputButton FirstKeyboardInput = EInputButton.NumInputButtons;

        public const EInputButton FirstMouseInput = EInputButton.MouseLeft;
        public const EInputButton LastMouseInput = EInputButton.MouseXButton2;
    }
}
