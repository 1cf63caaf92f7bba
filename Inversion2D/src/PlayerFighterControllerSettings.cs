using GameWork.Serialization;

namespace Inversion2D
{
	public class PlayerFighterControllerSettings : FighterControllerSettings
	{
		[ DiskSerializable ]
		public bool bAutoAim = false;

		[ DiskSerializable ]
		public float AutoAimDiagonalThreshold = 20.0f;

		/// <summary>
		/// Not serialized; it has to be worked out from the degree threshold above before use.
		/// </summary>
		public float AutoAimDiagonalCosineThreshold;

		[ DiskSerializable ]
		public float AutoAimHorizontalThreshold = 5.0f;

		public float AutoAimHorizontalCosineThreshold;

		[ DiskSerializable ]
		public float JumpQueueDuration = 0.15f;

		// Players get their owner and world from Player.cs, which builds the controller itself.
		public override FighterController CreateController()
		{
			return new PlayerFighterController( null, null, this );
		}
	}
}
