/*
 * Fighter team membership: Blue, Red, or None for no team.
 */
namespace Inversion2D
{
    public enum EFighterTeam
    {
        Blue,
        Red,
        None,
    }
}
