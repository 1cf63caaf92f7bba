/*
 * Round-end rule for the escape mode. Fighters outside the friendly team that leave through a
 * portal are recorded. The round ends once more than MaxEscapers have escaped, or when no waves
 * remain and no horde members are alive. Only fighters outside the friendly team may use an exit,
 * and each exit is passed on to the game type's OnPortalExit. GetWinners picks the horde when the
 * escape limit was passed, and otherwise the friendly players' fighters.
 */
using GameWork;

namespace Inversion2D
{
	public class PreventEscapeFinishedCondition : ExitPortalConditionBase
    {
        protected HordeWavesGameType GameLogic;
        public readonly int MaxEscapers;
        public DynamicArray<Fighter> EscapeHistory;

        public PreventEscapeFinishedCondition( HordeWavesGameType gameLogic, int maxEscapers )
        {
			this.GameLogic = gameLogic;
            this.MaxEscapers = maxEscapers;
            this.EscapeHistory = new DynamicArray<Fighter>( 100 );
        }

		public override void BeginRound(GameWorld world)
        {
            base.BeginRound( world );
            // A new round starts with no recorded escapes.
            this.EscapeHistory.Count = 0;
        }

        public override bool IsMet(GameWorld world, double currentTime)
        {
            // Strictly greater: with MaxEscapers 3, the fourth escape ends the round and three do
            // not.
            if( this.EscapeHistory.Count > this.MaxEscapers )
            {
                return true;
            }

            if( this.GameLogic.GetRemainingWaveCount() > 0 )
            {
                return false;
            }
            
            if( this.GameLogic.CountLivingHordeMembers( world ) > 0 )
            {
                return false;
            }

            return true;
        }

        protected  override void ExitThroughPortal(GameWorld world, ExitPoint exitPoint, Fighter fighter)
        {
			base.ExitThroughPortal( world, exitPoint, fighter );
            // Friendly fighters are not counted as escapes, though the base exit handling and
            // OnPortalExit still run for them.
            if( fighter.GetTeam() != this.GameLogic.FriendlyTeam )
            {
                this.EscapeHistory.Add( fighter );
            }

			this.GameLogic.OnPortalExit( world, exitPoint, fighter );
        }

        public override bool CanUseExitPoint(ExitPoint exitPoint, Fighter fighter)
        {
            //team diff should be placed in Exit point, however we need this to be remote so we get the score correct for the escapers
            return ( fighter.GetTeam() != this.GameLogic.FriendlyTeam );
        }

        int GetNumEscaped()
        {
            return this.EscapeHistory.Count;
        }

		public override DynamicArray<Fighter> GetWinners( GameWorld world )
        {
            // Winners is reused across calls, so it is emptied before refilling.
            this.Winners.Count = 0;
            if( this.GetNumEscaped() > this.MaxEscapers )
            {
				// Every horde member's fighter is added, whether or not it escaped.
				DynamicArray<FighterController> hordeMembers = this.GameLogic.HordeMembers;
				for( int i = 0; i < hordeMembers.Count; ++i )
				{
					FighterController gnome = hordeMembers[i];
					this.Winners.Add( gnome.Fighter );
				}
            }
			else
			{
				DynamicArray<Player> players = world.Players;
				for( int i = 0; i < players.Count; ++i )
				{
					// Empty player slots and players without a fighter are skipped.
					if( players[i] != null && players[i].Fighter != null )
					{
						Fighter fighter = players[i].Fighter;
						if( fighter.GetTeam() == this.GameLogic.FriendlyTeam )
						{
							this.Winners.Add( fighter );
						}
					}
				}
			}
            return this.Winners;
        }

		public override int GetIndividualScore( Fighter fighter )
		{
			// Scoring counts kills in the current round, not escapes.
			return fighter.Stats.CurrentRound.KillCount;
		}
    }
}
