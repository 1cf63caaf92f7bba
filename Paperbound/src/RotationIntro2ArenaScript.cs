using GameWork;
using GameWork.Input;
using GameWork.Collision;

namespace Inversion2D
{
    // second arena in the campaign.
    //  touches on rotation collision as terrain
    public class RotationIntro2ArenaScript : ArenaScript
    {
        public RotationIntro2ArenaScript()
        {
        }

        public override void OnSpawn(Fighter fighter, GameWorld world)
        {
            // Only the base spawn handling; the level adds no spawn rules.
            base.OnSpawn(fighter, world);
        }
    }
}
