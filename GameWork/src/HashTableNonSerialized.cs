using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;

namespace GameWork
{
    /// <summary>
    /// Hash table that does not play well with serialization.
    /// 
    /// Hashes to arrays of ints. Each int is either the index of the element stored in
    /// the allocation region, or -1 (if the hash bucket or allocation regions aren't full).
    /// This only supports references, so that STL style moving of elements from one container
    /// to another works, but it is up to the user of this class to make sure the key isn't
    /// doing something radical in the case of changing the value.
    /// 
    /// This is a hash table that only addresses references so we can have a list of sorted elements. 
    /// If you want serialization with sorted elements on the other side too, you must have a mirror hash
    /// table somewhere. As of right now, there is no cross reference.
    /// </summary>
    public partial class HashTableForReferences<T> : IEnumerable where T:class
    {
        /// <summary>
        /// Key is the full 32-bit hash, kept so the slot can be rehomed when elements move.
        /// </summary>
        public struct HashElement
        {
            public T Value;
            public UInt32 Key;
        }

        /// <summary>
        /// The first 5 entries of a bucket live inline; more go to a secondary array that grows 5
        /// at a time.
        /// </summary>
        public const int InitialHashGroupSize = 5;
        public const int CollisionDepthIncrement = 5;
        public const int ElementGrowthIncrement = 64;

        HashModulusGroup[] HashGroups;

        DynamicArray<HashElement[]> Elements;

        public readonly uint HashModulus;

        int TotalNumElements = 0;

        EnumeratorForHashTableForReferences<T> Enumerator;

        public HashTableForReferences(int HashTableSize)
        {
            HashModulus = (uint)HashTableSize;
            HashGroups = new HashModulusGroup[HashTableSize];
            Elements = new DynamicArray<HashElement[]>();
        }

        private struct HashModulusGroup
        {
            // set it to a chunk that looks good for a linear search
            public unsafe fixed int Elements[InitialHashGroupSize];

            public int[] SecondaryElements;
            public int NumElements;
            public int MaxSecondaryElements;
        }

        public int Count { get { return TotalNumElements; } }

        public void Set(string key, T value)
        {
            // Only the string's hash code is stored, so two strings with the same hash share one
            // entry.
            UInt32 hashKey = (UInt32)key.GetHashCode();
            Set(hashKey, value);
        }

        unsafe public void Set(UInt32 key, T value)
        {
            // Elements are stored densely in insertion order across 64-entry chunks; buckets hold
            // indices into that storage.
            UInt32 HashModulusInt = key % HashModulus;

            // Check if key exists
            int elementIndex = FindElementIndex(key);
            if(elementIndex != -1)
            {
                // If exists, set it to the new value and be done.
                int AllocationIndex = elementIndex / ElementGrowthIncrement;
                int AllocationSubIndex = elementIndex % ElementGrowthIncrement;
                Elements[AllocationIndex][AllocationSubIndex].Value = value;
                return;
            }

            // If not, just set it and deal with any memory resizing issues.
            int HashIndex = HashGroups[HashModulusInt].NumElements + 1 -  InitialHashGroupSize;

            if (HashIndex <= 0)
            {
                unsafe
                {
                    fixed (int* ptr = HashGroups[HashModulusInt].Elements)
                    {
                        ptr[HashGroups[HashModulusInt].NumElements] = TotalNumElements;
                    }
                }
            }
            else
            {
                if (HashIndex >= HashGroups[HashModulusInt].MaxSecondaryElements)
                {
                    // Expand the hash index array.
                    int[] OldHashArray = HashGroups[HashModulusInt].SecondaryElements;
                    int NewHashSize = HashGroups[HashModulusInt].MaxSecondaryElements + CollisionDepthIncrement;
                    HashGroups[HashModulusInt].SecondaryElements = new int[NewHashSize];
                    HashGroups[HashModulusInt].MaxSecondaryElements = NewHashSize;
                    if (OldHashArray != null)
                    {
                        Array.Copy(OldHashArray, HashGroups[HashModulusInt].SecondaryElements, HashGroups[HashModulusInt].NumElements - InitialHashGroupSize);
                    }
                }
                // Set value
                HashGroups[HashModulusInt].SecondaryElements[HashIndex - 1] = TotalNumElements;
            }

            int AllocationRegion = TotalNumElements / ElementGrowthIncrement;
            int AllocationSubRegion = TotalNumElements % ElementGrowthIncrement;
            int AllocationSize = Elements.Count;

            // If more memory needed, expand it.
            if (AllocationRegion == AllocationSize)
            {
                Elements.Add(new HashElement[ElementGrowthIncrement]);
            }

            // Set value
            Elements[AllocationRegion][AllocationSubRegion].Value = value;
            Elements[AllocationRegion][AllocationSubRegion].Key = key;
            HashGroups[HashModulusInt].NumElements++;
            TotalNumElements++;
        }

        public void Remove(string key)
        {
            UInt32 tableKey = (UInt32)key.GetHashCode();
            Remove(tableKey);
        }

        public void Remove(UInt32 key)
        {
            UInt32 HashModulusInt = key % HashModulus;
            int outIndex = 0, outOffset=0;
            FindElementWithinHashGroup(key, out outIndex, out outOffset);

            if (outIndex != -1)
            {
                // we need to move all the indexes down, including 
                // modifing the actual hash indexes to point
                // at the new lower element index. Look up the stored key of that
                // one and remove from the hash modulus group that query
                // returned before putting in the new one.
                int oldRangeLast = HashGroups[HashModulusInt].NumElements;
                // The bucket's last index is copied over the removed slot before the count drops.
                if (oldRangeLast > 1)
                {
                    MoveHashGroupElement(HashModulusInt, oldRangeLast - 1, outIndex);
                }

                // we remove this if we have less than the initial hash size
                if(HashGroups[HashModulusInt].NumElements-1 == InitialHashGroupSize)
                {
                    HashGroups[HashModulusInt].SecondaryElements = null;
                    HashGroups[HashModulusInt].MaxSecondaryElements = 0;
                }
                HashGroups[HashModulusInt].NumElements--;

                int eleAllocIndex = outOffset / ElementGrowthIncrement;
                int eleSubAllocIndex = outOffset % ElementGrowthIncrement;
                RemoveElement(eleAllocIndex, eleSubAllocIndex);
            }
        }


        public T Find(string key)
        {
            UInt32 tableKey = (UInt32)key.GetHashCode();
            return Find(tableKey);
        }

        public T Find(UInt32 key)
        {
            int index = FindElementIndex(key);
            if(index != -1)
            {
                int AllocationRegion = index / ElementGrowthIncrement;
                int AllocationSubRegion = index % ElementGrowthIncrement;

                return Elements[AllocationRegion][AllocationSubRegion].Value;
            }

            // not there.
            return null;
        }

        /// <summary>
        /// Presence is tested by hash key only.
        /// </summary>
        public bool HasKey(UInt32 key)
        {
            return (FindElementIndex(key) != -1);
        }

        public bool HasKey(string key)
        {
            UInt32 tableKey = (UInt32)key.GetHashCode();
            return HasKey(tableKey);
        }

        unsafe private void MoveHashGroupElement(UInt32 hashGroup, int sourceIndex, int destIndex)
        {
            int sourceIndexValue;
            fixed (int* ptr = HashGroups[hashGroup].Elements)
            {
                sourceIndexValue = 
                    (sourceIndex < InitialHashGroupSize) ? ptr[sourceIndex] : 
                    HashGroups[hashGroup].SecondaryElements[sourceIndex-InitialHashGroupSize];
                if (destIndex < InitialHashGroupSize)
                {
                    ptr[destIndex] = sourceIndexValue;
                }
                else
                {
                    HashGroups[hashGroup].SecondaryElements[destIndex-InitialHashGroupSize] = sourceIndexValue;
                }
            }
        }

        /// <summary>
        /// Swaps the last element into the removed slot and clears the moved-from reference, so the
        /// table does not keep the object alive.
        /// </summary>
        unsafe private void RemoveElement(int elementAllocationIndex, int elementSubAllocationIndex)
        {
            int AllocationSize = TotalNumElements - 1;
            int EndingHashElementAllocationIndex = (AllocationSize / ElementGrowthIncrement);
            int EndingHashElementSubAllocationIndex = AllocationSize % ElementGrowthIncrement;
            if (AllocationSize > 0)
            {
                if(EndingHashElementAllocationIndex != elementAllocationIndex ||
                    EndingHashElementSubAllocationIndex != elementSubAllocationIndex)
                {
                    // The moved element's bucket still points at the old last index and is updated
                    // next.
                    Elements[elementAllocationIndex][elementSubAllocationIndex] = Elements[EndingHashElementAllocationIndex][EndingHashElementSubAllocationIndex];
                    Elements[EndingHashElementAllocationIndex][EndingHashElementSubAllocationIndex].Value = null;

                    UInt32 Key = Elements[elementAllocationIndex][elementSubAllocationIndex].Key;
                    UInt32 hashGroup = Key % HashModulus;
                    int outIndex, outOffset;
                    FindElementWithinHashGroup(Key, out outOffset, out outIndex);
                    int indexValue = elementAllocationIndex * ElementGrowthIncrement + elementSubAllocationIndex;
                    // create the new hash index value
                    if (outOffset < InitialHashGroupSize)
                    {
                        fixed (int* ptr = HashGroups[hashGroup].Elements)
                        {
                            ptr[outOffset] = indexValue;
                        }
                    }
                    else
                    {
                        HashGroups[hashGroup].SecondaryElements[outOffset - InitialHashGroupSize] = indexValue;
                    }
                }
            }
            TotalNumElements--;
        }

        /// <summary>
        /// One enumerator instance is reused and reset on each call, so nested or concurrent
        /// enumerations of the same table share a position.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            if(Enumerator == null)
            {
                Enumerator = new EnumeratorForHashTableForReferences<T>(this, Elements);
            }
            Enumerator.Reset();
            return Enumerator;
        }
    }

    /// <summary>
    /// Walks the dense storage by index up to Count, so order is insertion order changed by removal
    /// swaps.
    /// </summary>
    public class EnumeratorForHashTableForReferences<T> : IEnumerator where T : class
    {
        int Position = -1;

        HashTableForReferences<T> EnumeratedHashTable;
        DynamicArray<HashTableForReferences<T>.HashElement[]> Elements;

        public bool bInProgress { get; private set; }

        public EnumeratorForHashTableForReferences(HashTableForReferences<T> inHashTable, DynamicArray<HashTableForReferences<T>.HashElement[]> inElements)
        {
            EnumeratedHashTable = inHashTable;
            Elements = inElements;
        }

        public bool MoveNext()
        {
            Position++;

            // Count is read on each step, so changes during enumeration change how far it goes.
            bool rv = (Position < EnumeratedHashTable.Count);
            bInProgress = rv;
            return rv;
        }

        public void Reset()
        {
            Position = -1;
        }

        public object Current
        {
            get
            {
                int AllocationRegion = Position / HashTableForReferences<T>.ElementGrowthIncrement;
                int AllocationSubRegion = Position % HashTableForReferences<T>.ElementGrowthIncrement;

                return Elements[AllocationRegion][AllocationSubRegion].Value;
            }
        }
    }
}
