using System;

namespace Inversion2D
{
	/// <summary>
	/// Marks a class as an arena script (MP_Beans01ArenaScript). Arena scripts are found by name
	/// (Arena.cs, TypeHelpers.FindType), so nothing reads this mark.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class ScriptAttribute : Attribute
	{
	}
}
