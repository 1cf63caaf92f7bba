/*
 * Holds a FighterStatsCollection that the constructor creates.
 */
namespace Inversion2D
{
    public class PlayerStats
    {
        public FighterStatsCollection FighterStats;

        public PlayerStats()
        {
            FighterStats = new FighterStatsCollection();
        }
    }
}
