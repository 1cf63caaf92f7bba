namespace GameWork.UI
{
    /// <summary>
    /// Tracks which transition animation is currently playing.
    /// </summary>
    public enum ESelectableAnimState
    {
        Default,        // Normal, nothing particularly special about this object
        Selected,       // Playing transition to selected
        Deselected,     // Playing transition to deselected
        Activated       // Playing the activated animation
    }
}
