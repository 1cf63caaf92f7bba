using System;

namespace GameWork.Sort
{
	/// <summary>
	/// Comparers are tested against exact values 1 and -1 in QuickSort but by sign in the other
	/// sorts, so comparers used with QuickSort should return only -1, 0 or 1.
	/// </summary>
	public static class Sort<T>
	{

		public static void QuickSort( T[] sortArray, GameWork.Types.TypeComparer<T, T> comp )
		{
			QuickSort( sortArray, comp, 0, sortArray.Length - 1 );
		}

		public static void QuickSort( DynamicArray<T> sortArray, GameWork.Types.TypeComparer<T, T> comp )
		{
			// An empty DynamicArray gives a maximum index of -1, so the range is empty and nothing
			// happens.
			QuickSort( sortArray.Data, comp, sortArray.Count );
		}

		public static void QuickSort( T[] sortArray, GameWork.Types.TypeComparer<T, T> comp, int NumElementsToSort )
		{
			// The count is clamped to the array length so a count past the end sorts the whole
			// array rather than indexing out of range.
			QuickSort( sortArray, comp, 0, Math.Min( NumElementsToSort - 1, sortArray.Length - 1 ) );
		}

		/// <remarks>
		/// Quick sort the given range of this array.
		/// </remarks>
		/// <param name="sortArray"> Array of elements to be sorted.</param>
		/// <param name="comp"> TypeComparer instance.</param>
		/// <param name="minIndex"> Minimum index of array to be sorted</param>
		/// <param name="maxIndex"> Maximum index of array to be sorted</param>
		private static void QuickSort( T[] sortArray, GameWork.Types.TypeComparer<T, T> comp, int minIndex, int maxIndex )
		{
			// Both bounds are inclusive; a minIndex greater than maxIndex gives a length below 2
			// and returns.
			int arrayLength = maxIndex - minIndex + 1;

			// Rather obvious case(s), shortcut out.  WAS <=, but arrays of one can't be sorted, right?
			if ( arrayLength < 2 )
			{
				return;
			}

			// Second case - two elements, if out of order switch it!
			if ( 2 == arrayLength )
			{
				if ( 1 == comp.Compare( sortArray[minIndex], sortArray[maxIndex] ) )
				{
					T tempVar = sortArray[minIndex];
					sortArray[minIndex] = sortArray[maxIndex];
					sortArray[maxIndex] = tempVar;
				}
				return;
			}


			// Now we have the issue of a real array!

			int middleIndex = (minIndex + maxIndex) / 2;
			// The middle element is used as pivot and parked at maxIndex, so the partition scan
			// below covers only minIndex to maxIndex - 1.
			T pivotVal = sortArray[middleIndex];

			// move it to the end, out of our way
			sortArray[middleIndex] = sortArray[maxIndex];
			sortArray[maxIndex] = pivotVal;		// NOTE: currently, we do not dereference pos anywhere, so no need to update!

			int left = minIndex;
			int right = maxIndex - 1;


			// After the scans, elements left of left compare not greater than the pivot, and
			// elements right of right compare not less than it.
			while ( left < right )
			{
				while ( left < right )
				{
					if ( -1 != comp.Compare( sortArray[left], pivotVal ) )		// Left num >= middle num
						break;
					else
						left++;
				}

				while ( left < right )
				{
					if ( 1 == comp.Compare( sortArray[right], pivotVal ) && left < right )
						right--;
					else
						break;
				}

				if ( left < right )
				{
					T tempVar = sortArray[left];
					sortArray[left] = sortArray[right];
					sortArray[right] = tempVar;
					left++;
					right--;
				}
			}

			// Steps past right unless it is greater than the pivot, so the pivot lands just after
			// the last element not greater than it.
			middleIndex = right;
			int result = comp.Compare( sortArray[middleIndex], pivotVal );
			if ( 1 != result )
				middleIndex++;

			sortArray[maxIndex] = sortArray[middleIndex];
			sortArray[middleIndex] = pivotVal;

			// The pivot is in its final place and is excluded from both recursive calls.
			QuickSort( sortArray, comp, minIndex, middleIndex - 1 );
			QuickSort( sortArray, comp, middleIndex + 1, maxIndex );
		}


		public static void QuickSort( T[] sortArray, GameWork.Types.TypeRefComparer<T, T> comp )
		{
			QuickSort( sortArray, comp, 0, sortArray.Length - 1 );
		}

		public static void QuickSort( DynamicArray<T> sortArray, GameWork.Types.TypeRefComparer<T, T> comp )
		{
			// Guards the empty case here; the non-ref overload relies on the range length check
			// instead.
			if( sortArray.Count == 0 )
			{
				return;
			}

			QuickSort( sortArray.Data, comp, sortArray.Count );
		}

		public static void QuickSort( T[] sortArray, GameWork.Types.TypeRefComparer<T, T> comp, int NumElementsToSort )
		{
			QuickSort( sortArray, comp, 0, Math.Min( NumElementsToSort - 1, sortArray.Length - 1 ) );
		}

		/// <remarks>
		/// Quick sort the given range of this array.
		/// </remarks>
		/// <param name="sortArray"> Array of elements to be sorted.</param>
		/// <param name="comp"> TypeRefComparer instance.</param>
		/// <param name="minIndex"> Minimum index of array to be sorted</param>
		/// <param name="maxIndex"> Maximum index of array to be sorted</param>
		private static void QuickSort( T[] sortArray, GameWork.Types.TypeRefComparer<T, T> comp, int minIndex, int maxIndex )
		{
			int arrayLength = maxIndex - minIndex + 1;

			// Rather obvious case(s), shortcut out.  WAS <=, but arrays of one can't be sorted, right?
			if ( arrayLength < 2 )
			{
				return;
			}

			// Second case - two elements, if out of order switch it!
			if ( 2 == arrayLength )
			{
				if ( 1 == comp.Compare( ref sortArray[minIndex], ref sortArray[maxIndex] ) )
				{
					T tempVar = sortArray[minIndex];
					sortArray[minIndex] = sortArray[maxIndex];
					sortArray[maxIndex] = tempVar;
				}
				return;
			}


			// Now we have the issue of a real array!

			int middleIndex = ( minIndex + maxIndex ) / 2;
			T pivotVal = sortArray[middleIndex];

			// move it to the end, out of our way
			sortArray[middleIndex] = sortArray[maxIndex];
			sortArray[maxIndex] = pivotVal;		// NOTE: currently, we do not dereference pos anywhere, so no need to update!

			int left = minIndex;
			int right = maxIndex - 1;


			while ( left < right )
			{
				while ( left < right )
				{
					if ( -1 != comp.Compare( ref sortArray[left], ref pivotVal ) )		// Left num >= middle num
						break;
					else
						left++;
				}

				while ( left < right )
				{
					if ( 1 == comp.Compare( ref sortArray[right], ref pivotVal ) && left < right )
						right--;
					else
						break;
				}

				if ( left < right )
				{
					T tempVar = sortArray[left];
					sortArray[left] = sortArray[right];
					sortArray[right] = tempVar;
					left++;
					right--;
				}
			}

			middleIndex = right;
			int result = comp.Compare( ref sortArray[middleIndex], ref pivotVal );
			if ( 1 != result )
				middleIndex++;

			sortArray[maxIndex] = sortArray[middleIndex];
			sortArray[middleIndex] = pivotVal;

			QuickSort( sortArray, comp, minIndex, middleIndex - 1 );
			QuickSort( sortArray, comp, middleIndex + 1, maxIndex );
		}


		public static void SelectionSort( DynamicArray<T> sortArray, GameWork.Types.TypeComparer<T, T> comp )
		{
			SelectionSort( sortArray.Data, sortArray.Count, comp );
		}

		public static void SelectionSort( T[] sortArray, GameWork.Types.TypeComparer<T, T> comp )
		{
			SelectionSort( sortArray, sortArray.Length, comp );
		}

		public static void SelectionSort( T[] sortArray, int numElementsToSort, GameWork.Types.TypeComparer<T, T> comp )
		{
			// Passes 0 to numElementsToSort - 2; the last element is already in place when the
			// loop ends. A count of 0 or 1 does nothing.
			int arrayLength = numElementsToSort - 1;

			for ( int k = 0 ; k < arrayLength ; k++ )
			{
				int minPos = k;

				for ( int j = k + 1 ; j < numElementsToSort ; j++ )
				{
					int result = comp.Compare( sortArray[j], sortArray[ minPos ] );
					// Take the min element
					if ( result < 0 )
					{
						minPos = j;
					}
				}

				// Swaps even when minPos equals k; the sort is not stable because the swap can
				// move an equal element past others.
				T temp = sortArray[ k];
				sortArray[ k] = sortArray[ minPos];
				sortArray[ minPos] = temp;
			}
		}

		public static void BubbleSort( T[] sortArray, int len, GameWork.Types.TypeComparer<T, T> comp )
		{
			int uboundSub1 = len - 1;
			int result;

			// Each pass bubbles the largest remaining element to index k; only adjacent elements
			// strictly greater are swapped, so it is stable.
			for ( int k = uboundSub1 ; k > 0 ; k-- )
			{
				for ( int j = 0 ; j < k ; j++)
				{
					result = comp.Compare( sortArray[ j], sortArray[ j+1 ] );
					if ( result > 0 )
					{
						T temp = sortArray[	j ];
						sortArray[ j] = sortArray[ j+1 ];
						sortArray[ j+1 ] = temp;
					}
				}
			}
		}

		public static void BubbleSort( T[] sortArray, GameWork.Types.TypeComparer<T, T> comp)
		{
			BubbleSort( sortArray, sortArray.Length, comp );
		}

		public static void BubbleSort( DynamicArray<T> sortArray, GameWork.Types.TypeComparer<T, T> comp )
		{
			BubbleSort( sortArray.Data, sortArray.Count, comp );
		}

		public static void FastStableSort( T[] sortArray, int len, GameWork.Types.TypeComparer<T, T> comp )
		{
			InPlaceStableSort<T> iss = new InPlaceStableSort<T>( sortArray, len, comp );
			iss.DoSort();
		}

		public static void FastStableSort( T[] sortArray, GameWork.Types.TypeComparer<T, T> comp )
		{
			InPlaceStableSort<T> iss = new InPlaceStableSort<T>( sortArray, sortArray.Length, comp );
			iss.DoSort();
		}

		public static void FastStableSort( DynamicArray<T> sortArray, GameWork.Types.TypeComparer<T, T> comp )
		{
			InPlaceStableSort<T> iss = new InPlaceStableSort<T>( sortArray.Data, sortArray.Count, comp );
			iss.DoSort();
		}

		public static void FastStableSort( T[] sortArray, int len, GameWork.Types.TypeRefComparer<T, T> comp )
		{
			InPlaceStableRefSort<T> iss = new InPlaceStableRefSort<T>( sortArray, len, comp );
			iss.DoSort();
		}

		public static void FastStableSort( T[] sortArray, GameWork.Types.TypeRefComparer<T, T> comp )
		{
			InPlaceStableRefSort<T> iss = new InPlaceStableRefSort<T>( sortArray, sortArray.Length, comp );
			iss.DoSort();
		}

		public static void FastStableSort( DynamicArray<T> sortArray, GameWork.Types.TypeRefComparer<T, T> comp )
		{
			InPlaceStableRefSort<T> iss = new InPlaceStableRefSort<T>( sortArray.Data, sortArray.Count, comp );
			iss.DoSort();
		}
	}

	// <summary>
	// InPlaceStableSort sorts an array into ascending order using the merge
	// sort algorithm.  This implementation sorts efficiently in place, i.e., using
	// a constant amount of extra memory, and it is stable.
	// <p>
	// Merge sort is typically implemented so that it is not an in-place algorithm.
	// This class employs a number of complex techniques for sorting in place.
	// It also uses insertion sort for small arrays to speed
	// up the sorting.  As insertion sort sorts small arrays efficiently, it provides
	// a significant speed up on the normal merge sort algorithm.
	// <p>
	// The order of equal records is not changed, i.e., the sort is "stable".
	// Equal records will remain in their original order.
	// <p>
	// To sort, the class must be provided a TypeComparer object that knows
	// how to compare two records.
	// </summary>

	#region Fast Stable Sort
	internal struct InPlaceStableSort<T>
	{
		/// <summary>
		/// The array is sorted in place; only the first Length elements are touched.
		/// </summary>
		readonly T[] SortArray;
		readonly int Length;
		readonly GameWork.Types.TypeComparer<T, T> Comp;

		public InPlaceStableSort( T[] sortArray, int len, GameWork.Types.TypeComparer<T, T> comp )
		{
			this.SortArray = sortArray;
			this.Length = len;
			this.Comp = comp;
		}

		/// <summary>
		/// Using binary search, finds location in [from .. to - 1] to insert record
		/// val such that it comes before any equal records in array.
		/// </summary>
		private int Lower( int from, int to, int val )
		{
			int len = to - from;

			while ( len > 0 )
			{
				int half = len / 2;
				int mid = from + half;

				// Strict less-than stops at the first element equal to val, which keeps the merge
				// stable.
				if ( Comp.Compare( SortArray[ mid ], SortArray[ val ] ) < 0 )
				{
					from = mid + 1;
					len = len - half - 1;
				}
				else
				{
					len = half;
				}
			}

			return from;
		}

		private void Exchange( int a, int b )
		{
			T t = SortArray[ a ];
			SortArray[ a ] = SortArray[ b ];
			SortArray[ b ] = t;
		}

		/// <summary>
		/// Using binary search, finds location in [from .. to - 1] to insert record
		/// val such that it comes after any equal records in array.
		/// </summary>
		private int Upper( int from, int to, int val )
		{
			int len = to - from;

			while ( len > 0 )
			{
				int half = len / 2;
				int mid = from + half;

				// Here val on the left of the comparison moves past equal elements, placing val
				// after them.
				if ( Comp.Compare( SortArray[ val ], SortArray[ mid ] ) < 0 )
				{
					len = half;
				}
				else
				{
					from = mid + 1;
					len = len - half - 1;
				}
			}

			return from;
		}

		private void Insert_Sort( int from, int to )
		{
			if ( to > from + 1 )
			{
				for ( int i = from + 1; i < to; i++ )
				{
					for ( int j = i; j > from; j-- )
					{
						// Stops at equal elements, so insertion sort keeps equal records in their
						// original order.
						if ( Comp.Compare( SortArray[ j ], SortArray[ j - 1 ] ) >= 0 )
						{
							break;
						}
						Exchange( j, j - 1 );
					}
				}
			}
		}

		/// <summary>
		/// Both bounds are inclusive, unlike the half-open ranges used elsewhere.
		/// </summary>
		private void Reverse( int from, int to )
		{
			while ( from < to )
			{
				Exchange( from++, to-- );
			}
		}

		private void Rotate( int from, int mid, int to )
		{
			// Three reversals swap the blocks [from, mid) and [mid, to) in place. Example: A B C |
			// D E becomes C B A E D, then D E A B C.
			Reverse( from, mid - 1 );
			Reverse( mid, to - 1 );
			Reverse( from, to - 1 );
		}

		/// <summary>
		/// Merges the adjacent sorted runs [from, pivot) and [pivot, to) without extra memory.
		/// </summary>
		private void Merge( int from, int pivot, int to, int len1, int len2 )
		{
			if ( len1 == 0 || len2 == 0 )
			{
				return;
			}

			if ( len1 + len2 == 2 )
			{
				// With one element in each run, they are swapped only when the second is strictly
				// less, keeping equal records in order.
				if ( Comp.Compare( SortArray[ pivot ], SortArray[ from ] ) < 0 )
				{
					Exchange( pivot, from );
				}
				return;
			}

			int first_cut, second_cut;
			int len11, len22;

			// Cuts the longer run in half and finds the matching cut in the other run, so
			// recursion depth stays logarithmic in its length.
			if ( len1 > len2 )
			{
				len11 = len1 / 2;
				first_cut = from + len11;
				second_cut = Lower( pivot, to, first_cut );
				len22 = second_cut - pivot;
			}
			else
			{
				len22 = len2 / 2;
				second_cut = pivot + len22;
				first_cut = Upper( from, pivot, second_cut );
				len11 = first_cut - from;
			}

			// After rotating, everything in [from, new_mid) is not greater than everything in
			// [new_mid, to), so the two halves merge independently.
			Rotate( first_cut, pivot, second_cut );
			int new_mid = first_cut + len22;
			Merge( from, first_cut, new_mid, len11, len22 );
			Merge( new_mid, second_cut, to, len1 - len11, len2 - len22 );
		}

		void DoSort( int from, int to )
		{
			// Ranges shorter than 12 use insertion sort, which is cheaper there than further
			// splitting.
			if ( to - from < 12 )
			{
				Insert_Sort( from, to );
				return;
			}
			// Despite its name, this is the split index between the two halves, not a length.
			int len = ( from + to ) / 2;
			DoSort( from, len );
			DoSort( len, to );
			Merge( from, len, to, len - from, to - len );
		}

		/// <summary>
		/// Sort the array of records.
		/// </summary>
		public void DoSort()
		{
			DoSort( 0, Length );
		}
	}

	// <summary>
	// InPlaceStableRefSort sorts an array into ascending order using the merge
	// sort algorithm.  This implementation sorts efficiently in place, i.e., using
	// a constant amount of extra memory, and it is stable.
	// <p>
	// Merge sort is typically implemented so that it is not an in-place algorithm.
	// This class employs a number of complex techniques for sorting in place.
	// It also uses insertion sort for small arrays to speed
	// up the sorting.  As insertion sort sorts small arrays efficiently, it provides
	// a significant speed up on the normal merge sort algorithm.
	// <p>
	// The order of equal records is not changed, i.e., the sort is "stable".
	// Equal records will remain in their original order.
	// <p>
	// To sort, the class must be provided a TypeRefComparer object that knows
	// how to compare two records.
	// </summary>

	internal struct InPlaceStableRefSort<T>
	{
		/// <summary>
		/// Same algorithm as InPlaceStableSort, except the comparer takes elements by reference.
		/// </summary>
		readonly T[] SortArray;
		readonly int Length;
		readonly GameWork.Types.TypeRefComparer<T, T> Comp;

		public InPlaceStableRefSort( T[] sortArray, int len, GameWork.Types.TypeRefComparer<T, T> comp )
		{
			this.SortArray = sortArray;
			this.Length = len;
			this.Comp = comp;
		}

		/// <summary>
		/// Using binary search, finds location in [from .. to - 1] to insert record
		/// val such that it comes before any equal records in array.
		/// </summary>
		private int Lower( int from, int to, int val )
		{
			int len = to - from;

			while ( len > 0 )
			{
				int half = len / 2;
				int mid = from + half;

				if( Comp.Compare( ref SortArray[mid], ref SortArray[val] ) < 0 )
				{
					from = mid + 1;
					len = len - half - 1;
				}
				else
				{
					len = half;
				}
			}

			return from;
		}

		private void Exchange( int a, int b )
		{
			T t = SortArray[ a ];
			SortArray[ a ] = SortArray[ b ];
			SortArray[ b ] = t;
		}

		/// <summary>
		/// Using binary search, finds location in [from .. to - 1] to insert record
		/// val such that it comes after any equal records in array.
		/// </summary>
		private int Upper( int from, int to, int val )
		{
			int len = to - from;

			while ( len > 0 )
			{
				int half = len / 2;
				int mid = from + half;

				if( Comp.Compare( ref SortArray[val], ref SortArray[mid] ) < 0 )
				{
					len = half;
				}
				else
				{
					from = mid + 1;
					len = len - half - 1;
				}
			}

			return from;
		}

		private void Insert_Sort( int from, int to )
		{
			if ( to > from + 1 )
			{
				for ( int i = from + 1; i < to; i++ )
				{
					for ( int j = i; j > from; j-- )
					{
						if ( Comp.Compare( ref SortArray[j], ref SortArray[j - 1]) >= 0 )
						{
							break;
						}
						Exchange( j, j - 1 );
					}
				}
			}
		}

		private void Reverse( int from, int to )
		{
			while ( from < to )
			{
				Exchange( from++, to-- );
			}
		}

		private void Rotate( int from, int mid, int to )
		{
			Reverse( from, mid - 1 );
			Reverse( mid, to - 1 );
			Reverse( from, to - 1 );
		}

		private void Merge( int from, int pivot, int to, int len1, int len2 )
		{
			if( len1 == 0 || len2 == 0 )
			{
				return;
			}

			if ( len1 + len2 == 2 )
			{
				if ( Comp.Compare( ref SortArray[pivot], ref SortArray[from] ) < 0 )
				{
					Exchange( pivot, from );
				}
				return;
			}

			int first_cut, second_cut;
			int len11, len22;

			// Cuts the longer run in half, as in InPlaceStableSort, so each merge step keeps equal
			// records in order.
			if ( len1 > len2 )
			{
				len11 = len1 / 2;
				first_cut = from + len11;
				second_cut = Lower( pivot, to, first_cut );
				len22 = second_cut - pivot;
			}
			else
			{
				len22 = len2 / 2;
				second_cut = pivot + len22;
				first_cut = Upper( from, pivot, second_cut );
				len11 = first_cut - from;
			}

			Rotate( first_cut, pivot, second_cut );
			int new_mid = first_cut + len22;
			Merge( from, first_cut, new_mid, len11, len22 );
			Merge( new_mid, second_cut, to, len1 - len11, len2 - len22 );
		}

		void DoSort( int from, int to )
		{
			// Ranges shorter than 12 use insertion sort.
			if ( to - from < 12 )
			{
				Insert_Sort( from, to );
				return;
			}
			int len = ( from + to ) / 2;
			DoSort( from, len );
			DoSort( len, to);
			Merge( from, len, to, len - from, to - len );
		}

		/// <summary>
		/// Sort the array of records.
		/// </summary>
		public void DoSort()
		{
			DoSort( 0, Length );
		}
	}
	#endregion
}
