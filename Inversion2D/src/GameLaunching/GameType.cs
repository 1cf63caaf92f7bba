using GameWork;

namespace Inversion2D.GameLaunching
{
    /// <summary>
    /// OldCampaign maps to Campaign in EGameTypeMask.
    /// </summary>
    public enum EGameType
    {
        OldCampaign,
        Deathmatch,
        TeamDeathmatch,
        CaptureTheFlag,
        PreventEscape,
        NoneShallPass,
        Soccer,
        /// <summary>
        /// No game type chosen; Inventory hides the ammo HUD for it.
        /// </summary>
        None
    }
	
	/// <summary>
	/// Bit 5 is skipped, and NoneShallPass has no bit of its own, so only All includes it. All is
	/// -1, which sets every bit.
	/// </summary>
	[BitField]
	public enum EGameTypeMask
	{
	    Campaign = 1 << 0,
		Deathmatch = 1 << 1,
		TeamDeathmatch = 1 << 2,
		CaptureTheFlag = 1 << 3,
		PreventEscape = 1 << 4,
		Soccer = 1 << 6,
		All = -1
	}

    public enum EReplayMode
    {
        None,
        Record,
        Replay
    }
}
