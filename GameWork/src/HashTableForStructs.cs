/*
 * Stores struct values under uint keys, with string keys reduced to their GetHashCode, using two
 * linked structures. An array of hash groups, picked by key % HashModulus, holds flat element
 * indices, and a chunked store of 64-entry HashElement arrays holds each key and value. Each group
 * keeps its first five indices in an inline fixed buffer and spills the rest into a heap array
 * that grows five slots at a time. Removal keeps both structures dense: the group's last slot
 * moves into the hole, the last flat element moves into the freed position, and that element's
 * group entry is repointed. Enumeration walks the flat store in position order through one reused
 * enumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
namespace GameWork
{
public partial class HashTableForStructs<T> : IEnumerable where T : struct
{ 
    /// <summary>
    /// Inline index slots per group; a group's sixth and later indices go to SecondaryElements.
    /// </summary>
    public const int InitialHashGroupSize = 5;
    /// <summary>
    /// Number of slots added to a group's SecondaryElements each time it fills.
    /// </summary>
    public const int CollisionDepthIncrement = 5;
    /// <summary>
    /// Entries per element chunk; flat index i lives at chunk i / 64, slot i % 64, so index 130 is
    /// chunk 2, slot 2.
    /// </summary>
    public const int ElementGrowthIncrement = 64;

    /// <summary>
    /// HashTableSize is both the group count and the divisor for every key, so a size of zero makes
    /// Set, Find and Remove throw DivideByZeroException; the element store starts empty and gains
    /// chunks on demand.
    /// </summary>
    public HashTableForStructs(int HashTableSize)
    {
        HashModulus = (uint) HashTableSize;
        HashGroups = new HashModulusGroup[HashTableSize];
        Elements = new DynamicArray< HashElement[] >();
    }

    public int Count
    {
        get {return TotalNumElements;}
    }

    /// <summary>
    /// Two strings with equal hash codes map to the same uint key, so they read and overwrite the
    /// same entry.
    /// </summary>
    public void Set(string key, ref T value)
    {
        uint KeyHash = (uint) key.GetHashCode();
        Set(KeyHash, ref value);
    }
    public void Set(uint key, ref T value)
    {
        // An existing key is overwritten in place; only a new key touches the group and the
        // element store.
        uint Index = key % HashModulus;

        int ExistingElementIndex = FindElementIndex(key);
        if (ExistingElementIndex != -1)
        {
            int ElementAllocationIndex = ExistingElementIndex / ElementGrowthIncrement;
            int ElementSubAllocationIndex = ExistingElementIndex % ElementGrowthIncrement;
            Elements[ElementAllocationIndex][ElementSubAllocationIndex].Value = value;
        }
        else
        {
            // Positive once the new index no longer fits inline: with NumElements 4 it is 0 and
            // the index goes to inline slot 4; with 5 it is 1 and goes to SecondaryElements[0].
            int HashGroupRequiredIndex = HashGroups[Index].NumElements + 1 - InitialHashGroupSize;
            if (HashGroupRequiredIndex <= 0)
            {
                unsafe
                {
                    // Pins the group's fixed buffer inside the HashGroups array so it can be
                    // indexed by pointer.
                    fixed (int* fixedArrayPtr = HashGroups[Index].Elements)
                    {
                        fixedArrayPtr[HashGroups[Index].NumElements] = TotalNumElements;
                    }
                }
            }
            else
            {
                // Grows by CollisionDepthIncrement and copies the spilled indices across; the
                // first spill (NumElements 5, Max 0) allocates five slots and copies none.
                if (HashGroupRequiredIndex >= HashGroups[Index].MaxSecondaryElements)
                {
                    int[] OldSecondaryElements = HashGroups[Index].SecondaryElements;
                    int OldMax = HashGroups[Index].MaxSecondaryElements;
                    HashGroups[Index].SecondaryElements = new int[OldMax + CollisionDepthIncrement];
                    HashGroups[Index].MaxSecondaryElements = OldMax + CollisionDepthIncrement;
                    if (OldSecondaryElements != null)
                    {
                        System.Array.Copy(OldSecondaryElements, HashGroups[Index].SecondaryElements, HashGroups[Index].NumElements - InitialHashGroupSize);
                    }
                }

                
                // The new element's flat index is the current count, because elements are always
                // appended at the end of the store.
                HashGroups[Index].SecondaryElements[HashGroupRequiredIndex - 1] = TotalNumElements;
            }

            int CurTotalNumElements = TotalNumElements;
            int ElementAllocationIndex = CurTotalNumElements / ElementGrowthIncrement;
            int ElementSubAllocationIndex = CurTotalNumElements % ElementGrowthIncrement;
            int ElementsAllocationCount = Elements.Count;
            // Flat indices are dense, so a new chunk is needed exactly when the index reaches the
            // end of the last chunk, at 64, 128 and so on.
            if (ElementAllocationIndex == ElementsAllocationCount)
                Elements.Add(new HashElement[ElementGrowthIncrement]);
            Elements[ElementAllocationIndex][ElementSubAllocationIndex].Value = value;
            Elements[ElementAllocationIndex][ElementSubAllocationIndex].Key = key;

            HashGroups[Index].NumElements += 1;
            ++TotalNumElements;
        }
    }

    public void Remove(string key)
    {
        uint KeyHash = (uint)key.GetHashCode();
        Remove(KeyHash);
    }
    public void Remove(uint key)
    {
        uint Index = key % HashModulus;

        int HashGroupElement;
        int AllocationArrayIndex;
        // The first out value serves as the key's slot within its group (-1 when absent), the
        // second as its flat element index.
        FindElementWithinHashGroup(key, out AllocationArrayIndex, out HashGroupElement);

        if (AllocationArrayIndex != -1)
        {
            int EndIndex = HashGroups[Index].NumElements;
            // The group's last slot is copied over the removed one; when the removed slot is
            // itself the last, it is copied onto itself and the decrement below discards it.
            if (EndIndex > 1)
            {
                //move the end element into this spot
                MoveHashGroupElement(Index, EndIndex - 1, AllocationArrayIndex);
            }

            // When a group drops from six entries to five, every remaining index fits inline, so
            // the spill array is released; a later sixth key reallocates it.
            if (HashGroups[Index].NumElements - 1 == InitialHashGroupSize)
            {
                HashGroups[Index].SecondaryElements = null;
                HashGroups[Index].MaxSecondaryElements = 0;
            }

            --HashGroups[Index].NumElements;

            // The element store is compacted last, after the group no longer refers to the removed
            // index.
            int ElementAllocationIndex = HashGroupElement / ElementGrowthIncrement;
            int ElementSubAllocationIndex = HashGroupElement % ElementGrowthIncrement;
            RemoveElement(ElementAllocationIndex, ElementSubAllocationIndex);
        }
    }

    public T Find(string key)
    {
        uint KeyHash = (uint)key.GetHashCode();
        return Find(KeyHash);
    }

    /// <summary>
    /// Returns new T() for an absent key, which cannot be told apart from a stored default value;
    /// HasKey makes that distinction.
    /// </summary>
    public T Find(uint key)
    {
        int ElementIndex = FindElementIndex(key);
        if (ElementIndex != -1)
        {
            int ElementAllocationIndex = ElementIndex / ElementGrowthIncrement;
            int ElementSubAllocationIndex = ElementIndex % ElementGrowthIncrement;
            return Elements[ElementAllocationIndex][ElementSubAllocationIndex].Value;
        }
        else
        {
            return new T();
        }
    }

    public bool HasKey(uint key)
    {
        return FindElementIndex(key) != -1;
    }

    public bool HasKey(string key)
    {
        uint KeyHash = (uint)key.GetHashCode();
        return HasKey(KeyHash);
    }

    /// <summary>
    /// Key is kept beside the value so that, when this element is moved during removal, its group
    /// can be found again.
    /// </summary>
    public struct HashElement
    {
        public T Value;
        public uint Key;
    }

    /// <summary>
    /// Index bucket for one hash group; NumElements counts inline and spilled indices together.
    /// </summary>
    struct HashModulusGroup
    {
        public unsafe fixed int Elements[InitialHashGroupSize];
        public int[] SecondaryElements;//dynamically allocated
        public int NumElements;
        public int MaxSecondaryElements;
    }

    HashModulusGroup[] HashGroups;
    DynamicArray<HashElement[]> Elements;
    public readonly uint HashModulus;
    /// <summary>
    /// Also the next free flat index, and the bound the enumerator iterates to.
    /// </summary>
    int TotalNumElements = 0;


    EnumeratorForHashTableForStructs<T> Enumerator;
    /// <summary>
    /// Every call resets and returns the same enumerator instance, so two enumerations in progress
    /// at once share one position.
    /// </summary>
    public IEnumerator GetEnumerator()
    {
        if (Enumerator == null)
            Enumerator = new EnumeratorForHashTableForStructs<T>(this, Elements);
        Enumerator.Reset();
        return Enumerator;
    }

    /// <summary>
    /// Copies one group slot to another; slots below five address the inline buffer, and higher
    /// ones address SecondaryElements at slot - 5.
    /// </summary>
    void MoveHashGroupElement(uint hashGroup, int sourceIndex, int destIndex)
    {
        unsafe
        {
            fixed (int* fixedArrayPtr = HashGroups[hashGroup].Elements)
            {
                int value = sourceIndex < InitialHashGroupSize ? fixedArrayPtr[sourceIndex] : HashGroups[hashGroup].SecondaryElements[sourceIndex - InitialHashGroupSize];
                if (destIndex < InitialHashGroupSize)
                {
                    fixedArrayPtr[destIndex] = value;
                }
                else
                {
                    HashGroups[hashGroup].SecondaryElements[destIndex - InitialHashGroupSize] = value;
                }
            }
        }
    }

	void RemoveElement(int elementAllocationIndex, int elementSubAllocationIndex)
	{
        // Fills the hole with the last flat element so indices stay dense, then rewrites that
        // element's group entry with the hole's index; nothing moves when one element remains or
        // the removed element is the last.
        int endElementIndex = TotalNumElements - 1;
        int endElementAllocationIndex = endElementIndex / ElementGrowthIncrement;
        int endElementSubAllocationIndex = endElementIndex % ElementGrowthIncrement;
        if (endElementIndex > 0)
        {
            if (endElementAllocationIndex != elementAllocationIndex || endElementSubAllocationIndex != elementSubAllocationIndex)
            {
                Elements[elementAllocationIndex][elementSubAllocationIndex] = Elements[endElementAllocationIndex][endElementSubAllocationIndex];
                uint movingElementKey = Elements[elementAllocationIndex][elementSubAllocationIndex].Key;
                uint movingElementHashIndex = movingElementKey % HashModulus;

                int indexOfMovingElementInNewGroup;
                int allocationArrayIndexOfMovingElementInNewGroup;
                FindElementWithinHashGroup(movingElementKey, out allocationArrayIndexOfMovingElementInNewGroup, out indexOfMovingElementInNewGroup);
                
                // Rebuilds the hole's flat index; chunk 1, slot 3 gives 67.
                int newElementValue = elementAllocationIndex * ElementGrowthIncrement + elementSubAllocationIndex;
                if (allocationArrayIndexOfMovingElementInNewGroup < InitialHashGroupSize)
                {
                    unsafe
                    {
                        fixed (int* fixedArrayPtr = HashGroups[movingElementHashIndex].Elements)
                        {
                            fixedArrayPtr[allocationArrayIndexOfMovingElementInNewGroup] = newElementValue;
                        }
                    }
                }
                else
                {
                    HashGroups[movingElementHashIndex].SecondaryElements[allocationArrayIndexOfMovingElementInNewGroup - InitialHashGroupSize] = newElementValue;
                }
            }
        }
        --TotalNumElements;
	}
}


/// <summary>
/// Yields the Value of each element by flat position, from 0 to Count - 1, reading the table's
/// store directly, so the order is insertion order altered by the swaps done on removal.
/// </summary>
public class EnumeratorForHashTableForStructs<T> : IEnumerator where T : struct
{
    /// <summary>
    /// True while MoveNext lands on an element, false once it runs past the end.
    /// </summary>
    public bool bInProgress { get; private set;}
    HashTableForStructs<T> EnumeratedHashTable;

    DynamicArray<HashTableForStructs<T>.HashElement[]> Elements;
    int Position = -1;
    public EnumeratorForHashTableForStructs(HashTableForStructs<T> inHashTable, DynamicArray<HashTableForStructs<T>.HashElement[]> inElements)
    {
        EnumeratedHashTable = inHashTable;
        Elements = inElements; 
    }

	public bool MoveNext()
	{
        ++Position;
        // Checked against the table's live Count on every step.
        bool ret = Position < EnumeratedHashTable.Count;
        bInProgress = ret;
        return ret;
	}

	public void Reset()
	{
        Position = -1;
	}

    public object Current 
    {
        get
        {
            // Splits the flat position into chunk and slot the same way the table does; the value
            // is returned boxed.
            int ElementArrayIndex = Position / (HashTableForStructs<T>.ElementGrowthIncrement);
            int ElementIndex      = Position % (HashTableForStructs<T>.ElementGrowthIncrement);
            return Elements[ElementArrayIndex][ElementIndex].Value;
        }         
   }

}

}
