using GameWork;

namespace Inversion2D
{
    /// <summary>
    /// Flags; an exit point can serve both purposes.
    /// </summary>
    [BitField]
    public enum EExitPointPurpose
    {
        Normal      = 1 << 0,   // Players acting normally to score points w/ trophies
        Escapers    = 1 << 1,   // For the AI Escape Flag Game Type
    }
}
