/*
 * A campaign AI controller that treats as an enemy only fighters on the single enemy team given at
 * construction; fighters on any other team are not hostile.
 */
using Microsoft.Xna.Framework;
using GameWork;

namespace Inversion2D
{
    public class HordeFighterController : CampaignAIFighterController
    {
	    int EnemyTeam;
        public HordeFighterController(short owningClient, GameWorld world, FighterControllerSettings settings, AICharacter aiChar, int team, int enemyTeam)
            : base(owningClient, world, settings, aiChar, team)
        {
		    EnemyTeam = enemyTeam;
        }

	    public override bool IsEnemy(Fighter other)
	    {
		    return other.GetTeam() == EnemyTeam;
	    }
    }
}
