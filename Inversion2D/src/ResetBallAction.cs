/*
 * When activated during a soccer game, fetches the game's ball and runs the goal-scored handler on
 * the soccer data attached to it.
 */
using GameWork.Serialization;

namespace Inversion2D
{
	[EditorVisible]
	public class ResetBallAction : ScriptableAction
	{
		public override void Activate(GameWorld world, EActionStimulusEvent stimulusEvent, ScriptableObject owner, ScriptableObject source)
		{
			SoccerGameType	Soccer = world.TheGameType as SoccerGameType;
			// Under any other game type the action does nothing.
			if ( Soccer == null ) {
				return;
			}

			Projectile		Ball = Soccer.GetTheBall();

			SoccerBall.SoccerBallData	BallInfo = (SoccerBall.SoccerBallData)Ball.AdditionalData;
			BallInfo.OnGoalScored();
		}
	}
}
