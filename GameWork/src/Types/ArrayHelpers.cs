using System;
using System.Collections.Generic;
using System.Linq;

namespace GameWork.Types
{
    /// <summary>
    /// Linear-search helpers over DynamicArray. The "Unique" methods keep at most one copy of a
    /// value, so they cost O(n) per call.
    /// </summary>
    public static class ArrayHelpers
    {
        /// <summary>
        /// Returns the index of the first instance of the value found in the array.
        /// If no instances found it returns -1
        /// </summary>
        /// <param name="intArray"></param>
        /// <param name="val"></param>
        public static int FindUniqueInteger(DynamicArray<int> intArray, int val)
        {
            for (int i = 0; i < intArray.Count; i++)
            {
                if (val == intArray[i])
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Returns the index of the first instance of the value found in the array.
        /// If no instances found it returns -1
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="valArray"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static int FindUniqueItem<T>(this DynamicArray<T> valArray, T val)
            where T : IComparable
        {
            for (int i = 0; i < valArray.Count; i++)
            {
                if (0 == val.CompareTo(valArray[i]))
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Same first-match search, but equality is decided by the comparer returning 0, so the
        /// stored type and the key type may differ.
        /// </summary>
        public static int FindUniqueItem<T,T2>(this DynamicArray<T> valArray, T2 val, TypeComparer<T,T2> comp)
        {
            for (int i = 0; i < valArray.Count; i++)
            {
                if (0 == comp.Compare(valArray[i], val))
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Returns the index of the first reference found in the list.
        /// If none found it returns -1.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="valArray"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static int FindUniqueReference<T>(this DynamicArray<T> valArray, T val)
            where T : class
        {
            for (int i = 0; i < valArray.Count; i++)
            {
                // This is reference identity, not Equals; two equal but distinct objects are
                // treated as different entries.
                if (val == valArray[i])
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Returns the index of the item in the array.  
        /// If it's not already there, it will be added and the index returned.
        /// </summary>
        /// <param name="intArray"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static int AddUniqueInteger(DynamicArray<int> intArray, int val)
        {
            // If the value is already present, its existing index is returned and the array is
            // left unchanged.
            int index = ArrayHelpers.FindUniqueInteger(intArray, val);
            if (-1 == index)
            {
                index = intArray.Count;
                intArray.Add(val);
            }
            return index;
        }
        /// <summary>
        /// Returns the index of the item in the array.  
        /// If it's not already there, it will be added and the index returned.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="valArray"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static int AddUniqueItem<T>(DynamicArray<T> valArray, T val)
            where T : IComparable
        {
            int index = ArrayHelpers.FindUniqueItem<T>(valArray, val);
            if (-1 == index)
            {
                index = valArray.Count;
                valArray.Add(val);
            }
            return index;
        }
        /// <summary>
        /// Returns the index of the item in the array.  
        /// If it's not already there, it will be added and the index returned.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="valArray"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static int AddUniqueReference<T>(this DynamicArray<T> valArray, T val)
            where T : class
        {
            int index = ArrayHelpers.FindUniqueReference<T>(valArray, val);
            if (-1 == index)
            {
                index = valArray.Count;
                valArray.Add(val);
            }
            return index;
        }
        /// <summary>
        /// Inserts the integer into the intArray at the given index if it's 
        /// not already present in the array.
        /// </summary>
        /// <param name="intArray"></param>
        /// <param name="val"></param>
        /// <param name="index"></param>
        public static void InsertUniqueInteger(DynamicArray<int> intArray, int val, int index)
        {
            // When the value is already present nothing is inserted, even if its current position
            // differs from index.
            int i = ArrayHelpers.FindUniqueInteger(intArray, val);
            if (-1 == i)
            {
                intArray.Insert(val, index);
            }
        }
        /// <summary>
        /// Inserts the value into valArray at the given index if it's 
        /// not already present in the array.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="valArray"></param>
        /// <param name="val"></param>
        /// <param name="index"></param>
        public static void InsertUniqueItem<T>(DynamicArray<T> valArray, T val, int index)
            where T : IComparable
        {
            int i = ArrayHelpers.FindUniqueItem<T>(valArray, val);
            if (-1 == i)
            {
                valArray.Insert(val, index);
            }
        }
        /// <summary>
        /// Inserts the value into vArray at the given index if it's 
        /// not already present in the array.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="valArray"></param>
        /// <param name="val"></param>
        /// <param name="index"></param>
        public static void InsertUniqueReference<T>(DynamicArray<T> valArray, T val, int index)
            where T : class
        {
            int i = ArrayHelpers.FindUniqueReference<T>(valArray, val);
            if (-1 == i)
            {
                valArray.Insert(val, index);
            }
        }
        /// <summary>
        /// Removes a uniquely occurring integer from an array.
        /// If the integer is not found in the array the return value is false.
        /// If the integer is found and removed the return value is true.
        /// </summary>
        /// <param name="intArray">array of integers</param>
        /// <param name="val">integer to remove from the arrray</param>
        public static bool RemoveUniqueInteger(DynamicArray<int> intArray, int val)
        {
            int index = ArrayHelpers.FindUniqueInteger(intArray, val);
            if (-1 != index)
            {
                // Only the first match is removed; any later duplicates stay in the array.
                intArray.Remove(index);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Removes a uniquely occurring value from an array.
        /// If the value is not found in the array the return value is false.
        /// If the value is found and removed the return value is true.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="valArray">array of values</param>
        /// <param name="val">value to remove from the arrray</param>
        public static bool RemoveUniqueItem<T>(DynamicArray<T> valArray, T val)
            where T : IComparable
        {
            int index = ArrayHelpers.FindUniqueItem<T>(valArray, val);
            if (-1 != index)
            {
                valArray.Remove(index);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Removes a uniquely occurring value from an array using a type comparer
        /// If the value is not found in the array the return value is false.
        /// If the value is found and removed the return value is true.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="T2"></typeparam>
        /// <param name="valArray"></param>
        /// <param name="val"></param>
        /// <param name="comp"></param>
        /// <returns></returns>
        public static bool RemoveUniqueItem<T,T2>(DynamicArray<T> valArray, T2 val, TypeComparer<T,T2> comp)
        {
            // Removes only the first element for which the comparer returns 0.
            for (int i = 0; i < valArray.Count; i++)
            {
                if (0 == comp.Compare(valArray[i],val))
                {
                    valArray.Remove(i);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Removes a uniquely occurring object reference from an array.
        /// If the reference is not found in the array the return value is false.
        /// If the value is found and removed the return value is true.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="valArray">array</param>
        /// <param name="val">reference to remove from the arrray</param>
        public static bool RemoveUniqueReference<T>(this DynamicArray<T> valArray, T val)
            where T : class
        {
            int index = ArrayHelpers.FindUniqueReference<T>(valArray, val);
            if (-1 != index)
            {
                valArray.Remove(index);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Inserts a value into an already-sorted array so it remains in order
        /// according to the comparer.  Does not check for duplicates.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="orderedArray">Array of T in order from smallest to largest</param>
        /// <param name="val">val to insert.</param>
        /// <param name="comp">comparer to compare vals</param>
        public static void InsertInOrder<T>(DynamicArray<T> orderedArray, T val, TypeComparer<T,T> comp)
        {
            // The scan stops at the first element val is greater than or equal to, so the array
            // stays sorted largest first. For example, inserting 5 into [9,5,2] gives [9,5,5,2],
            // with the new 5 placed ahead of the equal one.
            int i = 0;
            for (; i < orderedArray.Count; i++)
            {
                int comparison = comp.Compare(val, orderedArray[i]);
                if (comparison >= 0)
                {
                    orderedArray.Insert(val, i);
                    return;
                }
            }
            // Reached when val is smaller than every element, or when the array is empty, so val
            // goes at the end.
            orderedArray.Insert(val, i);
        }
        /// <summary>
        /// Adds the value to the already-sorted array so it remains in order
        /// according to the comparer.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="orderedArray"></param>
        /// <param name="val"></param>
        /// <param name="comp"></param>
        public static void AddUniqueItemInOrder<T>(this DynamicArray<T> orderedArray, T val, TypeComparer<T,T> comp)
        {
            // Unlike InsertInOrder, a value equal to one already in the array is not added:
            // adding 5 to [9,5,2] leaves it as it is.
            int i = 0;
            for (; i < orderedArray.Count; i++)
            {
                int comparison = comp.Compare(val, orderedArray[i]);
                if (comparison == 0)
                {
                    return;
                }
                if (comparison > 0)
                {
                    orderedArray.Insert(val, i);
                    return;
                }
            }
            orderedArray.Insert(val, i);
        }
        /// <summary>
        /// Copies a native array of T to a DynamicArray of T without changing
        /// the capacity of the destination.  If the destination array does not
        /// have enough capacity it will be increased to the numElements
        /// and the count will be set to numElements.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source">source array</param>
        /// <param name="numElements">num from the source array to copy</param>
        public static void Copy<T>(DynamicArray<T> dest, T[] source, int numElements)
        {
            // Capacity only grows here, never shrinks. Count is then set to numElements, which
            // drops any extra elements dest held before.
            if (dest.Capacity < numElements)
            {
                dest.Capacity = numElements;
            }
            dest.Count = numElements;
            for (int i = 0; i < numElements; i++)
            {
                // source must hold at least numElements items, otherwise this indexing throws.
                dest[i] = source[i];
            }
        }
        /// <summary>
        /// Copies a native array of T to a DynamicArray of T without changing
        /// the capacity of the destination.  If the destination array does not
        /// have enough capacity it will be increased to the source length
        /// and the count will be set to source length.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source">source array</param>
        public static void Copy<T>(DynamicArray<T> dest, T[] source)
        {
            ArrayHelpers.Copy<T>(dest, source, source.Length);
        }
        /// <summary>
        /// Copies one DynamicArray of T to another without changing the capacity of the destination.  
        /// If the destination array does not
        /// have enough capacity it will be increased to the source.Count, 
        /// and the destination count will be set to source.Count.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dest">destination array</param>
        /// <param name="source">source array</param>
        public static void Copy<T>(this DynamicArray<T> dest, DynamicArray<T> source)
        {
            // Only the first source.Count slots of source.Data are copied, so unused backing
            // storage is ignored.
            ArrayHelpers.Copy<T>(dest, source.Data, source.Count);
        }
        /// <summary>
        /// Copies a native array of T to a DynamicArray of T.
        /// The destination array will be sized to the source length.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source">source array</param>
        /// <param name="numElements">num from the source array to copy</param>
        /// <returns></returns>
        public static DynamicArray<T> Copy<T>(T[] source, int numElements)
        {
            DynamicArray<T> result = new DynamicArray<T>(numElements);
            ArrayHelpers.Copy<T>(result, source, numElements);
            return result;
        }
        /// <summary>
        /// Copies a native array of T to a DynamicArray of T.
        /// The destination array will be sized to the source length.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source">source array</param>
        /// <returns></returns>
        public static DynamicArray<T> Copy<T>(T[] source)
        {
            // A null source gives a null result here, while the overloads that take dest do not
            // check for null.
            if (null == source)
            {
                return null;
            }
            return ArrayHelpers.Copy<T>(source, source.Length);
        }
        /// <summary>
        /// Copies a DynamicArray of T to a new DynamicArray of T.
        /// The destination array will be sized to the destination's .Count.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source">source array</param>
        /// <returns></returns>
        public static DynamicArray<T> Copy<T>(DynamicArray<T> source)
        {
            if (null == source)
            {
                return null;
            }
            // The new array's capacity equals source.Count, not source's capacity.
            return ArrayHelpers.Copy<T>(source.Data, source.Count);
        }
        /// <summary>
        /// Copies a DynamicArray of T to a native array of T.
        /// The destination array will be sized to the source length.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static T[] CopyToNativeArray<T>(this DynamicArray<T> source)
        {
            int numElements = source.Count;
            T[] result = new T[numElements];
            for (int i = 0; i < numElements; i++)
            {
                result[i] = source[i];
            }
            return result;
        }
        /// <summary>
        /// Merges sourceB into sourceA producing a unique (by compareTo) set whose
        /// ordering is unknown.  
        /// Copies sourceA to a new DynamicArray and returns it.  
        /// Inserts the items from sourceB that aren't already there from sourceA
        /// into the resulting array.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dest">destination array</param>
        /// <param name="source">source array from which items are inserted</param>
        public static void MergeComparablesInto<T>(DynamicArray<T> dest, DynamicArray<T> source)
            where T : IComparable
        {
            // Each source item is added only if dest does not already contain an equal one, so a
            // duplicate already inside dest stays. Appended items keep their order from source.
            for (int i = 0; i < source.Count; i++)
            {
                ArrayHelpers.AddUniqueItem<T>(dest, source[i]);
            }
        }
        public static DynamicArray<T> MergeComparables<T>(DynamicArray<T> sourceA, DynamicArray<T> sourceB)
            where T : IComparable
        {
            // sourceA is copied first so neither input is modified. If sourceA is null, Copy
            // returns null and the merge then fails.
            DynamicArray<T> result = ArrayHelpers.Copy<T>(sourceA);
            ArrayHelpers.MergeComparablesInto<T>(result, sourceB);
            return result;
        }
        public static void MergeObjectsInto<T>(DynamicArray<T> dest, DynamicArray<T> source)
            where T : class
        {
            for (int i = 0; i < source.Count; i++)
            {
                ArrayHelpers.AddUniqueReference<T>(dest, source[i]);
            }
        }
        public static DynamicArray<T> MergeObjects<T>(DynamicArray<T> sourceA, DynamicArray<T> sourceB)
            where T : class
        {
            DynamicArray<T> result = ArrayHelpers.Copy<T>(sourceA);
            ArrayHelpers.MergeObjectsInto<T>(result, sourceB);
            return result;
        }
        /// <summary>
        /// Reverses the elements in an array.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="array"></param>
        /// <param name="startIndex">index of the item to swap with the item at endIndex -1</param>
        /// <param name="endIndex">index of the item to swap with the item at startIndex - 1</param>
        public static void Reverse<T>(T[] array, int startIndex, int endIndex)
        {
            // endIndex is inclusive. For start=2 and end=6, length is 5 and halfLength is 2, so it
            // swaps 2 with 6 and 3 with 5, and the middle element 4 stays put.
            int length = endIndex - startIndex + 1;
            int halfLength = length/2;
            int max = startIndex + halfLength;
            T temp;
            int j;
            for (int i = startIndex; i < max; i++)
            {
                temp = array[i];
                // j mirrors i from the end of the range, giving endIndex for the first swap, then
                // endIndex-1, and so on.
                j = endIndex - (i - startIndex);
                array[i] = array[j];
                array[j] = temp;
            }
        }
        /// <summary>
        /// Reverses the elements in an array.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="array"></param>
        /// <param name="startIndex">index of the item to swap with the item at endIndex - 1</param>
        /// <param name="endIndex">index of the item to swap with the item at startIndex - 1</param>
        public static void Reverse<T>(DynamicArray<T> array, int startIndex, int endIndex)
        {
            ArrayHelpers.Reverse<T>(array.Data, startIndex, endIndex);
        }
        /// <summary>
        /// Reverses the elements in an array.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="array"></param>
        /// <param name="startIndex">index of the item to swap with the item at length - 1</param>
        /// <param name="endIndex">index of the item to swap with the item at 0</param>
        public static void Reverse<T>(T[] array)
        {
            ArrayHelpers.Reverse<T>(array, 0, array.Length - 1);
        }
        /// <summary>
        /// Reverses the elements in an array.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="array"></param>
        /// <param name="startIndex">index of the item to swap with the item at length - 1</param>
        /// <param name="endIndex">index of the item to swap with the item at 0</param>
        public static void Reverse<T>(DynamicArray<T> array)
        {
            // Only the Count live elements are reversed. With Count 0 the end index is -1, so the
            // length works out to 0 and nothing is swapped.
            ArrayHelpers.Reverse<T>(array.Data, 0, array.Count - 1);
        }
    }
}
