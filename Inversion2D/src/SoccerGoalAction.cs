/*
 * Scriptable action shown in the editor that holds a team number, marked disk-serializable and
 * editable.
 */
using GameWork.Serialization;

namespace Inversion2D
{
	[EditorVisible]
	public class SoccerGoalAction : ScriptableAction
	{
		[DiskSerializable]
		[GameWork.Editable]
		public int Team;

		public override void Activate(GameWorld world, EActionStimulusEvent stimulusEvent, ScriptableObject owner, ScriptableObject source)
		{
		}
	}
}
