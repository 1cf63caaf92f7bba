/*
 * Controls a level AI fighter. Construction creates the fighter bound to this controller and
 * prepares it with the deathmatch multiplayer setup. Spawning is never auto-activated, and the
 * brain is told of a spawn after the base handling runs. Spawn effects play only for a queued
 * spawn that has a real spawn point.
 */
using GameWork;
using GameWork.Graphics;
using GameWork.Serialization;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public class CampaignAIFighterController : FighterController
    {
        public CampaignAIFighterController(short owningClient, GameWorld world, FighterControllerSettings settings, AICharacter aiChar, int team)
            : base(settings)
        {
	        bLevelAI = true;
			this.Fighter = Fighter.Create(owningClient, world, this, aiChar, aiChar.CharDef, team);
			DeathmatchGameType.InitFighterForMultiplayer(this.Fighter);
        }

        public override bool ShouldAutoActivate()
        {
            return false;
        }

        public override bool IsAI()
        {
			return true;
        }

        public override void OnSpawned(SpawnPoint sp)
        {
	        base.OnSpawned(sp);
	        Brain.OnSpawned();
        }

        public override void OnSpawnQueued(SpawnPoint sp)
        {
            base.OnSpawnQueued(sp);

            if(null != sp)
            {
				PlaySpawnEffects(sp);
            }
        }
    }
}
