namespace GameWork
{
    /// <summary>
    /// Axis-type enum (for stuff like mirroring, scaling, etc.)
    /// </summary>
    public enum EAxis
    {
        X_Axis,
        Y_Axis,
        Z_Axis,
        /// <summary>
        /// Invalid comes after the three real axes.
        /// </summary>
        Invalid
    };
}
