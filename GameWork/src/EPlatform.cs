namespace GameWork
{
    /// <summary>
    /// Enumeration of all Game Platforms we might want to support.
    /// </summary>
    public enum EPlatform
    {
        /// <summary>
        /// Target platforms.
        /// </summary>
        WindowsPC,
        Xbox360,                
        Playstation4
    }
}
