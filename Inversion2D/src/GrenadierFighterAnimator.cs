/*
 * Animates a grenadier fighter as a no-op: resetting, jumping and skeleton updates do nothing, and
 * it never reports an attack or melee animation.
 */
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Collision;

namespace Inversion2D
{
	public class GrenadierFighterAnimator : FighterAnimator
	{
		/// <summary>
		/// `new` hides the base member, so base-class code reading its own Fighter field does not
		/// see this assignment.
		/// </summary>
		public new Fighter Fighter;
		protected FighterVisualProperties   Visuals;

		protected AIGrenadierController GrenadierController
		{
			// The cast throws if the fighter's controller is of any other type.
			get { return ( AIGrenadierController )Fighter.Controller; }
		}
		
		public GrenadierFighterAnimator( GrenadierVisualProperties visuals, Fighter fighter ) 
		{
			Fighter = fighter;
			Visuals = visuals;
		}

		public override void Reset() { }

		public override void Jump() { }

		
		public override void AnimateSkeleton( float deltaTime )
		{
		}

		public override bool IsPlayingAttackAnimation()
		{
			return false;
		}

		public override bool IsAttackAnimationFullyBlended( float threshold )
		{
			return false;
		}

		// Is chopping allowed?
		public override bool HasMeleeAnimation( Vector2 relativeAttackDir )
		{
			return false;
		}
	}
}
