/*
 * Player count from one to four; the values start at zero, so One is 0.
 */
using GameWork.Serialization;

// NCrunch pragmas
#pragma warning disable 1591   // Disable "missing XML comment" warning

namespace Inversion2D.Multiplayer
{
    public enum ENumPlayers
    {
        One,
        Two,
        Three,
        Four,
    }
}
