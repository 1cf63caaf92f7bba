/*
 * A field attribute extending TransactableAttribute with optional type name, friendly name, and
 * Min/Max bounds.
 */
using System;

namespace GameWork
{
	[AttributeUsage(AttributeTargets.Field)]
	public class EditableAttribute : TransactableAttribute
	{
		public string SelectableType = null;
		public string FriendlyName = null;
		public double Min = 0;
		public double Max;
	}
}
