using GameWork;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Inversion2D
{
    public class DeathmatchGameRules : GameRules
    {
        /// <summary>
        /// The chosen scoring mode picks the win condition; a time limit is always added.
        /// </summary>
        public DeathmatchGameRules()
        {
            RoundCompletionConditions = new DynamicArray<GameLogicCondition>();
            GameRules rulesToWriteInto = this;

            if (EScoringMode.LastManStanding == GameGlobalSettings.GameOptions.ScoringMode)
            {
                LifeCountCondition rule = new LifeCountCondition(GameGlobalSettings.GameOptions.ScoreLimit, ELogicOperator.Or);
                rulesToWriteInto.AddCondition(rule);
            }
            else
            {
                //If the portal condition is used, all further win-condition tests are nested inside the portal rule set
                //A win is declared if the character matching the rule has exited the arena. The only way to win in this mode is to exit.
                if ((EYesNo.Yes == GameGlobalSettings.GameOptions.MustExitThroughTearToWin))
                {
                    ExitPortalCondition rule = new ExitPortalCondition();
                    rulesToWriteInto.AddCondition(rule);
                    rulesToWriteInto = rule.Rules;
                }
                
                //in Kingliness mode you win by time spent as king
                if (EScoringMode.Kingliness == GameGlobalSettings.GameOptions.ScoringMode)
                {
                    rulesToWriteInto.AddCondition(new KingTimeCondition(GameGlobalSettings.GameOptions.ScoreLimit, 0.25f, ELogicOperator.Or));
                }
                else//in the default Kills mode you can only win by getting the requisite amount of kills
                {
                    rulesToWriteInto.AddCondition(new KillCountCondition(GameGlobalSettings.GameOptions.ScoreLimit, ELogicOperator.Or));
                }
            }
                       
            // Added to whichever rule set is current, so under the exit rule the time limit is
            // nested as well.
            rulesToWriteInto.AddCondition(new TimeLimitCondition(GameGlobalSettings.GameOptions.TimeLimit, ELogicOperator.Or));
        }
    }
}
