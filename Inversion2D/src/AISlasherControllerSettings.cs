using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Serialization;

namespace Inversion2D {
	public class AISlasherControllerSettings : AIFighterControllerSettings {
		[DiskSerializable]
		[Editable]
		public float				SlashAttemptRange = 4f; // Will try to use Slash when within this range.
		[DiskSerializable]
		[Editable]
		public float				AggressionRange = 10f; // Will target the player when within this range.
		[Editable]
		[DiskSerializable]
		public float				SlashSpeed = 25f; // Meters per second.
		[DiskSerializable]
		[Editable]
		public float				FocusedReactionTime = 0.1f; // How long it takes to initiate a bash after a command is issued (in seconds).
		[DiskSerializable]
		[Editable]
		public float				SlashDuration = 0.2f; // How long to keep slash active for. It ends when this reaches 0.
		[DiskSerializable]
		[Editable]
		public float				SlashCooldownDuration = 1f; // How long the wait is before she can slash again.
		[Editable]
		[DiskSerializable]
		public DamageDescriptor		SlashDamage;

		public override FighterController CreateController() {
			return new AISlasherController(this);
		}
	}
}
