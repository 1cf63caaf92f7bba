/*
 * Holds one Vector3 in a DummyEditableObject subclass, marked Editable.
 */
using GameWork;
using Microsoft.Xna.Framework;
namespace Inversion2DEditor
{
public class EditableVector3 : DummyEditableObject
{
	[Editable]
	public Vector3 Value = new Vector3(); 
}
}
