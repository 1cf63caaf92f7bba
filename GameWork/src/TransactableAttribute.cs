/*
 * An attribute for fields and properties holding one flag, bCopyTransactable, false unless set.
 */
using System;
using System.Reflection;

namespace GameWork
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class TransactableAttribute : Attribute
	{
		public bool bCopyTransactable = false;

		public static void CheckValidity(FieldInfo fi)
		{
		}
	}
}
