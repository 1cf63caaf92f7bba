
/*
 * Chooses goals for an AIBrain, given the world and the elapsed time.
 */
namespace Inversion2D
{
    public interface IGoalChooser
    {
        void ChooseGoals( GameWorld world, AIBrain brain, float deltaTime );
    }
}
