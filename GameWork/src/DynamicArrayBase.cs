using System;

namespace GameWork
{
	/// <summary>
	/// Structure semantic for a contiguous growable array of pointers to items
	/// </summary>
	public abstract class DynamicArrayBase
	{
		/// <summary>
		/// Lets callers work with a generic array through object-typed access without knowing its
		/// element type.
		/// </summary>
		public abstract Type GetElementType();

		public abstract int GetCount();

		public abstract void SetCount(int size);

		public abstract void SetCapacity(int size);

		public abstract object GetValue(int index);

		public abstract void SetValue(object obj, int index);

	}
}
