using System;
using System.Linq;
using GameWork.Types;

namespace GameWork.Search
{
    /// <summary>
    /// Binary searches over arrays sorted in ascending order by comp. The code tests comparer
    /// results against exactly -1, 0 and 1, so comp must return only those values.
    /// </summary>
    public class Search<T, SearchType>
    {
        public static int BinarySearchExact(T[] searchArray, TypeComparer<T, SearchType> comp, SearchType ValToFind)
        {
            return BinarySearchExact(searchArray, comp, ValToFind, searchArray.Length);
        }
        public static int BinarySearchExact(DynamicArray<T> searchArray, TypeComparer<T, SearchType> comp, SearchType ValToFind)
        {
            return BinarySearchExact(searchArray.Data, comp, ValToFind, searchArray.Count);
        }
        /// <summary>
        /// Returns the corresponding index if VAL exactly matches the value at a given Index.
        /// Returns -1 if no value in the array matches.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="searchArray">array in which to search for ValToFind (binary search)</param>
        /// <param name="comp">comparer to use when looking for ValToFind</param>
        /// <param name="ValToFind">guaranteed val to fall precisely on an index (if present)</param>
        /// <param name="arrayLength">len of searchArray</param>
        /// <returns></returns>
        public static int BinarySearchExact(T[] searchArray, TypeComparer<T, SearchType> comp, SearchType ValToFind
            , int arrayLength)
        {
            // An arrayLength of 0 makes highValue -1; there is nothing to read, so -1 is returned.
            int lowValue = 0, highValue = arrayLength - 1;
            if (0 == arrayLength)
            {
                return -1;
            }
            int midpoint;
            int compareResult;
            // The loop exits while lowValue <= highValue in the normal case, so the single
            // remaining candidate is checked after the loop.
            while (lowValue < highValue)
            {
                midpoint = (lowValue + highValue) / 2;
                compareResult = comp.Compare(searchArray[midpoint], ValToFind);
                if (0 == compareResult)
                {
                    return midpoint;
                }
                // A result of -1 means the midpoint element is smaller than the key, so the answer
                // lies above it.
                if (-1 == compareResult)
                {
                    lowValue = midpoint + 1;
                }
                else
                {
                    highValue = midpoint - 1;
                }
            }
            compareResult = comp.Compare(searchArray[lowValue], ValToFind);
            if (0 == compareResult)
            {
                return lowValue;
            }
            return -1;
        }
        public static int BinarySearchLessThan(T[] searchArray, TypeComparer<T, SearchType> comp, SearchType ValToFind)
        {
            return BinarySearchLessThan(searchArray, comp, ValToFind, searchArray.Length);
        }
        public static int BinarySearchLessThan(DynamicArray<T> searchArray, TypeComparer<T, SearchType> comp, SearchType ValToFind)
        {
            return BinarySearchLessThan(searchArray.Data, comp, ValToFind, searchArray.Count);
        }
        /// <summary>
        /// Returns the corresponding index of the value in searchArray less than VAL.
        /// Returns -1 if every val in searchArray >= VAL.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="searchArray">array in which to search for ValToFind (binary search)</param>
        /// <param name="comp">comparer to use when looking for ValToFind</param>
        /// <param name="ValToFind">guaranteed val to fall precisely on an index (if present)</param>
        /// <param name="arrayLength">len of searchArray</param>
        /// <returns>Index of the item in searchArray whose value is less than VAL (none greater), will return -1 if none fit critera</returns>
        public static int BinarySearchLessThan(T[] searchArray, TypeComparer<T, SearchType> comp, SearchType ValToFind
            , int arrayLength)
        {
            int lowValue = 0, highValue = arrayLength - 1;
            if (0 == arrayLength)
            {
                return -1;
            }
            // we want node = | + _ | and if _ is odd then it adds 1
            int midpoint = (lowValue + highValue) / 2 + (lowValue + highValue) % 2; // we do this so that it will never be 0, the very last instance it will be 1 if there's only 2 elements
            int compareResult;
            while (lowValue < highValue)
            {
                compareResult = comp.Compare(searchArray[midpoint], ValToFind);
                if (-1 == compareResult)
                { // if the item at the midpoint is less than our value (item at midpoint should be <= the actual)
                    // The midpoint is kept as a candidate, since it is less than the key and may
                    // be the last element that is.
                    lowValue = midpoint;
                }
                else
                {
                    highValue = midpoint - 1;
                }
                midpoint = (lowValue + highValue) / 2 + (lowValue + highValue) % 2;
            }
            // Returns the index of the last element less than the key, or -1 if even the first
            // element is not less.
            compareResult = comp.Compare(searchArray[midpoint], ValToFind);
            if (-1 == compareResult)
            {
                return midpoint;
            }
            return -1;
        }
        public static int BinarySearchGreaterThan(T[] searchArray, TypeComparer<T, SearchType> comp, SearchType ValToFind)
        {
            return BinarySearchGreaterThan(searchArray, comp, ValToFind, searchArray.Length);
        }
        public static int BinarySearchGreaterThan(DynamicArray<T> searchArray, TypeComparer<T, SearchType> comp, SearchType ValToFind)
        {
            return BinarySearchGreaterThan(searchArray.Data, comp, ValToFind, searchArray.Count);
        }
        /// <summary>
        /// Returns the corresponding index of the value in searchArray greater than VAL.
        /// Returns arrayLength if every val in searchArray =< VAL.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="searchArray">array in which to search for ValToFind (binary search)</param>
        /// <param name="comp">comparer to use when looking for ValToFind</param>
        /// <param name="ValToFind">guaranteed val to fall precisely on an index (if present)</param>
        /// <param name="arrayLength">len of searchArray</param>
        /// <returns>Index of the first item in searchArray whose value is greater than VAL, will return arrayLength if none fit critera</returns>
        public static int BinarySearchGreaterThan(T[] searchArray, TypeComparer<T,SearchType> comp, SearchType ValToFind
            , int arrayLength)
        {
            int lowValue = 0, highValue = arrayLength - 1;
            if (0 == arrayLength)
            {
                return arrayLength;
            }
            // This rounds the midpoint down, the mirror of BinarySearchLessThan, so highValue =
            // midpoint always shrinks the range.
            int midpoint = (lowValue + highValue) / 2;
            int compareResult;
            while (lowValue < highValue)
            {
                compareResult = comp.Compare(searchArray[midpoint], ValToFind);
                if(1 == compareResult)
                { // if the item at the midpoint is greater than our item
                    // The midpoint is kept as a candidate, since it is greater than the key and
                    // may be the first element that is.
                    highValue = midpoint;
                }
                else
                {
                    lowValue = midpoint + 1;
                }
                midpoint = (lowValue + highValue) / 2;
            }
            // Returns the first element greater than the key; if none is greater, the result is
            // arrayLength.
            compareResult = comp.Compare(searchArray[midpoint], ValToFind);
            if (1 == compareResult)
            {
                return midpoint;
            }
              //NOTE: if the items are of different sizes this can create incorrect indicies, but
              // that is the caller's responsibility since the result of typecompare means little.
            return arrayLength;
        }
        public static int BinarySearchLow(T[] searchArray, TypeComparer<T, SearchType> comp, SearchType ValToFind)
        {
            return BinarySearchLow(searchArray, comp, ValToFind, searchArray.Length);
        }
        public static int BinarySearchLow(DynamicArray<T> searchArray, TypeComparer<T, SearchType> comp, SearchType ValToFind)
        {
            return BinarySearchLow(searchArray.Data, comp, ValToFind, searchArray.Count);
        }
        /// <summary>
        /// Returns the first element equal to the key if it sits right after the last smaller
        /// element; otherwise returns that last smaller index, which is -1 when none exists.
        /// </summary>
        public static int BinarySearchLow(T[] searchArray, TypeComparer<T, SearchType> comp, SearchType ValToFind
            , int arrayLength)
        {
            int result = BinarySearchLessThan(searchArray, comp, ValToFind, arrayLength);
            // When every element is smaller there is no next slot to check. For arrayLength 0 the
            // result is -1, which equals arrayLength-1, so the method returns -1 here.
            if (arrayLength - 1 == result)
            {
                return result;
            }
            int possible = result + 1;
            int compareResult = comp.Compare(searchArray[possible], ValToFind);
            if (0 == compareResult)
            {
                return possible;
            }
            return result;
        }
        public static int BinarySearchHigh(T[] searchArray, TypeComparer<T, SearchType> comp, SearchType ValToFind)
        {
            return BinarySearchHigh(searchArray, comp, ValToFind, searchArray.Length);
        }
        public static int BinarySearchHigh(DynamicArray<T> searchArray, TypeComparer<T, SearchType> comp, SearchType ValToFind)
        {
            return BinarySearchHigh(searchArray.Data, comp, ValToFind, searchArray.Count);
        }
        /// <summary>
        /// Returns the element just before the first greater one if it equals the key; otherwise
        /// returns the first greater index, which is arrayLength when none is greater.
        /// </summary>
        public static int BinarySearchHigh(T[] searchArray, TypeComparer<T, SearchType> comp, SearchType ValToFind
            , int arrayLength)
        {
            int result = BinarySearchGreaterThan(searchArray, comp, ValToFind, arrayLength);
            if (result < 1)
            { // 0 is the lowest return val that means success.
              // NOTE: binary search always returns the array length on failure, so there's a possibility of a
              // mistake with this.
                return result;
            }
            int possible = result - 1;
            int compareResult = comp.Compare(searchArray[possible], ValToFind);
            if (0 == compareResult)
            {
                return possible;
            }
            return result;
        }
    }
}
