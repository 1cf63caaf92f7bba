/*
 * Hides skeleton bone 5 when a grenade is thrown, then shows it again once a countdown from
 * HeadRespawnTime runs out in AnimateSkeleton.
 */
using GameWork;

namespace Inversion2D
{
    public class PumpketonAnimator : GrenadierFighterAnimator
    {
        private PumpketonVisualProperties PumpketonVisuals
        {
            get { return (PumpketonVisualProperties)this.Visuals; }
        }
        float HeadRespawnTimer;

        public PumpketonAnimator(PumpketonVisualProperties visuals, Fighter fighter):
            base(visuals, fighter)
        {
        }

        public override void Reset()
        {
            this.Fighter.Skeleton.Bones[5].bHidden = false;
            HeadRespawnTimer = 0.0f;
        }

        public override void AnimateSkeleton(float deltaTime)
        {
            if (this.Fighter.Skeleton.Bones[5].bHidden)
            {
                // The countdown runs only while the bone is hidden; for example, 2.0 at 0.5 per
                // frame reveals it on the fourth frame.
                HeadRespawnTimer -= deltaTime;
                if (HeadRespawnTimer <= 0.0f)
                {
                    HeadRespawnTimer = 0.0f;
                    this.Fighter.Skeleton.Bones[5].bHidden = false;
                }
            }
        }

        public override void ThrowGrenade()
        {
            // A zero or negative respawn time leaves the bone shown and the timer untouched.
            if (PumpketonVisuals.HeadRespawnTime > 0.0f)
            {
                this.Fighter.Skeleton.Bones[5].bHidden = true;
                // Throwing again while hidden restarts the full countdown.
                HeadRespawnTimer = PumpketonVisuals.HeadRespawnTime;
            }
        }
    }
}
