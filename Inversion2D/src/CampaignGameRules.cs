/*
 * Campaign rules that turn on bRememberSpawnPoint and report the first player's fighter as the
 * only winner, whatever happened in the round.
 */
using GameWork;
using GameWork.Audio;
using GameWork.Input;

namespace Inversion2D
{
    /// <summary>
    /// Custom game rules for the campaign.
    /// </summary>
    public class CampaignGameRules : GameRules
    {
        public CampaignGameRules()
        {
            this.bRememberSpawnPoint = true;
        }

        public override DynamicArray<Fighter> GetWinners(GameWorld world)
        {
            DynamicArray<Fighter> winners = new DynamicArray<Fighter>(1);
            // Players must hold at least one entry.
            winners.Add(world.Players[0].Fighter);
            return winners;
        }
    }
}
