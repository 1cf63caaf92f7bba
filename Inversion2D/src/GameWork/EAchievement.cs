/*
 * Achievement indices passed to AchievementManager, which ignores values outside its configured
 * name list.
 */
using GameWork.Serialization;

namespace GameWork
{
    public enum EAchievement
    {
        Cleaver = 0,
        Minesweeper = 1,
        Deflector = 2,
        SnipTheRipstick = 3,
        KamikazeSupreme = 4,
        BorisBritvaliban = 8,
        MakingItRain = 10, // Should be last
    }
}
