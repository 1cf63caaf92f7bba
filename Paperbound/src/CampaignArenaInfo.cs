/*
 * Pairs an arena's description with the game modes it supports.
 */
using GameWork;
using Inversion2D.GameLaunching;
using Inversion2D.MainLoop;

namespace Inversion2D
{
    public struct CampaignArenaInfo
    {
        public ArenaDesc Desc;
        public DynamicArray<EGameType> SupportedGameModes;
    }
}
