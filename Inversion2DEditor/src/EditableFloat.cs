/*
 * Holds one float in a DummyEditableObject subclass, marked Editable.
 */
using GameWork;
namespace Inversion2DEditor
{
public class EditableFloat : DummyEditableObject
{
	[Editable]
	public float Value = 0.0f;
}
}
