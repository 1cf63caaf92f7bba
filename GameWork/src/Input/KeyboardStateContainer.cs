namespace GameWork.Input
{
    /// <summary>
    /// Wrapper/Adapter class so that custom input devices can generate an standard XNA KeyboardState for processing.
    /// </summary>
    public class KeyboardStateContainer
    {
        /// <summary>
        /// Exposed as a public field so that producers can overwrite the whole state at once.
        /// </summary>
        public Microsoft.Xna.Framework.Input.KeyboardState KeyState;
    }
}
