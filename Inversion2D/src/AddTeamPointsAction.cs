/*
 * When triggered, works out which fighter is behind the owner and awards Points to Team, then adds
 * a time bubble of duration 0.1 at time scale 0.75. Points go through that fighter when it is on
 * Team, and otherwise straight to the team.
 */
using GameWork;
using GameWork.Graphics;
using GameWork.Serialization;
using Serialization = GameWork.Serialization;

using Microsoft.Xna.Framework;

namespace Inversion2D
{
	[ EditorVisible ]
	public class AddTeamPointsAction : ScriptableAction
	{
		public override void Activate( GameWorld world, EActionStimulusEvent stimulusEvent, ScriptableObject owner, ScriptableObject source )
		{
			var fighter = owner as Fighter;
			if ( null == fighter && owner.AttachedTo != null )
			{
				fighter = owner.AttachedTo as Fighter;
			}

			// Checked after the attachment lookup, so for a projectile its Owner replaces any
			// fighter found above.
			var projectile = owner as Projectile;
			if ( null != projectile )
			{
				fighter = projectile.Owner;
			}

			if ( fighter != null && fighter.GetTeam() == Team )
			{
				world.TheGameType.AddTeamScore( fighter, Points );
			}
			else
			{
				world.TheGameType.AddTeamScore( world, Team, Points );
			}

			const float kDuration = 0.1f;
			const float kTimeScale = 0.75f;
			world.GameSpeedMgr.AddTimeBubble( kDuration, kTimeScale, float.MaxValue, float.MaxValue, default( Vector3 ) );
		}

		[ Editable, Serialization.DiskSerializable ]
		public int Points = 1;

		[ Editable, Serialization.DiskSerializable ]
		public int Team = 0;
	}
}
