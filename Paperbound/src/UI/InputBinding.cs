/*
 * Links a named input event to a keyboard key and a button.
 */
using GameWork.Input;

using Microsoft.Xna.Framework.Input;

namespace Inversion2D.UI
{
	public struct InputBinding
	{
		public string EventName;
		public Keys KeyBinding;
		public EInputButton ButtonBinding;

	}
}
