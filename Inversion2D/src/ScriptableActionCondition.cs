using GameWork;
using GameWork.Serialization;

namespace Inversion2D {
	/// <summary>
	/// Custom condition that is called on top of the action to check if the action may be performed
	/// </summary>
	public abstract class ScriptableActionCondition
	{
		/// <summary>
		/// Determines whether the condition is met with some context
		/// </summary>
		public abstract bool IsConditionMet(EActionStimulusEvent stimulusEvent, ScriptableObject owner, ScriptableObject source);
	}
}
