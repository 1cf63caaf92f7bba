using System;
using GameWork;
using GameWork.Geometry;
using GameWork.Graphics;
using GameWork.Serialization;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
	/// <summary>
	/// Base for fighter animation; the abstract members must be implemented, and the virtual hooks
	/// do nothing unless overridden.
	/// </summary>
	public abstract class FighterAnimator
	{
		#region abstract

		//Reset any necessary values for a new phase in the gameworld
		public abstract void Reset();

		///<summary>
		///Animate the defining skeleton for a given fighter. Normally this will be a 2D single branch representation of a fighter. However, give a fighter the right animator and character skeleton, one could animate a 3D skeleton too
		///</summary>
		public abstract void AnimateSkeleton(float deltaTime);

		//Start and end some abstract actions

		public abstract void Jump();

		//Queries

		public abstract bool IsPlayingAttackAnimation();
		//There are cases where we deliberately want to idle animate when an attack animation is partially blended out. e.g. we attack with the tail, the body swings around in the reversal of the direction of the attack, and we stop attacking
		//At this point during our attack blend out, we will blend in the idle.
		public abstract bool IsAttackAnimationFullyBlended(float threshold);
		/// <summary>
		/// Lets callers check for a melee animation in a given direction before starting one.
		/// </summary>
		public abstract bool HasMeleeAnimation(Vector2 relativeAttackDir);
		//State management that can be overriden, if needed
		//Triggered any time the fighter with this controller changes ground state
		public virtual void OnChangeGroundState(Fighter.EGroundInteractionState newGroundState, Fighter.EGroundInteractionState previousGroundState)
		{
		}

		//Allow the character to express the state at a visual level. If not overriden, these states don't control anything at the animation level
		//(e.g. you can play a shoot-back shooting animation without the character actually firing at the same time)
		public virtual void StartShooting()
		{
		}
		public virtual void StopShooting()
		{
		}
		public virtual void CancelShooting()
		{
		}
		
		public virtual void ThrowGrenade()
		{
		}
		
		//Dependent on the MeleeAttackDir. Assume that there can be multiple types of melee attacks. The MeleeAttackDir can then also assume to be the mechanism that chooses another melee attack. In cases where the dir is ambiguous, this can further be specified inside the controller
		public virtual void BeginMeleeAttack(Vector2 relativeAttackDir)
		{
		}
		public virtual void StopMeleeAttack()
		{

		}

		public virtual void SetMeleeAttackToDeflected()
		{

		}
		//Handle extra pieces (e.g. weapon joint information), for the FighterController
		public virtual bool UsesPreauthoredSkeletalAnimation()
		{
			// By default no preauthored skeletal animation, no joint names, a zero weapon offset
			// and a facing of 1.
			return false;
		}

		public virtual Vector2 GetMeleeWeaponAttachmentOffset()
		{
			return new Vector2();
		}
		public virtual String GetMeleeWeaponJointName()
		{
			return null;
		}
		public virtual String GetProjectileWeaponJointName()
		{
			return null;
		}
	
		//return the target facing for a given animator
		public virtual float GetFacing()
		{
			return 1.0f;
		}
#endregion
	}
}
