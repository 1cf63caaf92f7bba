using System;

namespace Inversion2D
{
	/// <summary>
	/// Marks a class as visible in the editor
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class EditorVisibleAttribute : Attribute
	{
	}
}
