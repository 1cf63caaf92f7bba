/*
 * Walks a DynamicArray by index: Position starts at -1, MoveNext advances it and compares against
 * the array's Count read on each call, and Current reads that slot.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace GameWork
{
	public struct EnumeratorForDynamicArray<T> : IEnumerator
	{
		int Position;
		DynamicArray<T> EnumeratedArray;

		public EnumeratorForDynamicArray(DynamicArray<T> inArray)
		{
			// Starting at -1 means the first MoveNext lands on index 0.
			Position = -1;
			EnumeratedArray = inArray;
		}

		public bool MoveNext()
		{
			Position++;

			return (Position < EnumeratedArray.Count);
		}

		public void Reset()
		{
			Position = -1;
		}

		public object Current
		{
			get
			{
				return EnumeratedArray[Position];
			}
		}

	}
}
