/*
 * Registers an arena script whose start-up only runs the base arena behaviour.
 */
using GameWork;
using Inversion2D;

namespace Inversion2D
{
	[Script]
	internal class MP_Beans01ArenaScript : ArenaScript
	{
		#region Public methods

		override public void Start(GameWorld world)
		{
			base.Start(world);
		}

		#endregion
	}
}
