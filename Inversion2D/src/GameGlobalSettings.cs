/*
 * Game options kept in one static field shared process-wide.
 */
using GameWork;

namespace Inversion2D
{
    public static class GameGlobalSettings
    {
        public static GameLogicOptions GameOptions;
    }
}
