/*
 * Finds where a uint key is stored in two partial hash tables that run the same search. The key
 * picks a bucket by key % HashModulus. Each bucket entry is a flat element index, and the entries
 * are walked in order until the referenced element's Key equals the key. FindElementIndex wraps
 * the search and drops the position within the bucket.
 */
namespace GameWork
{
    /// <summary>
    /// Lookup half of HashTableForStructs: a key's bucket is searched for the element whose stored
    /// key matches.
    /// </summary>
    public partial class HashTableForStructs<T>
    {
        int FindElementIndex(uint key)
        {
            int hashGroupIndex, elementIndex;
            FindElementWithinHashGroup(key, out hashGroupIndex, out elementIndex);
            return elementIndex;
        }

        /// <summary>
        /// Gives the key's position within its bucket and its flat element index, or -1 for both.
        /// </summary>
        void FindElementWithinHashGroup(uint key, out int hashGroupIndex, out int elementIndex)
        {
            // The remainder lies in 0..HashModulus-1, and keys with the same remainder share a
            // bucket, so only the Key compare below tells them apart.
            uint group = key % HashModulus;
            for (int i = 0; i < HashGroups[group].NumElements; ++i)
            {
                int element;
                unsafe
                {
                    // The first entries sit in an inline fixed-size buffer, which has to be pinned
                    // before it can be indexed through a pointer.
                    fixed (int* fixedArrayPtr = HashGroups[group].Elements)
                    {
                        // Past the inline slots the entries continue in SecondaryElements; if
                        // InitialHashGroupSize were 8, entry 10 would be SecondaryElements[2].
                        element = i < InitialHashGroupSize ? fixedArrayPtr[i] : HashGroups[group].SecondaryElements[i - InitialHashGroupSize];
                    }
                }
                // Elements is split into chunks of ElementGrowthIncrement; with 16, element 37 is
                // chunk 2, slot 5.
                if (Elements[element / ElementGrowthIncrement][element % ElementGrowthIncrement].Key == key)
                {
                    hashGroupIndex = i;
                    elementIndex = element;
                    return;
                }
            }
            // Reached on an empty bucket or when no entry matches.
            hashGroupIndex = -1;
            elementIndex = -1;
        }
    }

    /// <summary>
    /// Lookup half of HashTableForReferences, the same search as HashTableForStructs.
    /// </summary>
    public partial class HashTableForReferences<T>
    {
        int FindElementIndex(uint key)
        {
            int hashGroupIndex, elementIndex;
            FindElementWithinHashGroup(key, out hashGroupIndex, out elementIndex);
            return elementIndex;
        }

        void FindElementWithinHashGroup(uint key, out int hashGroupIndex, out int elementIndex)
        {
            uint group = key % HashModulus;
            for (int i = 0; i < HashGroups[group].NumElements; ++i)
            {
                int element;
                unsafe
                {
                    fixed (int* ptr = HashGroups[group].Elements)
                    {
                        element = i < InitialHashGroupSize ? ptr[i] : HashGroups[group].SecondaryElements[i - InitialHashGroupSize];
                    }
                }
                if (Elements[element / ElementGrowthIncrement][element % ElementGrowthIncrement].Key == key)
                {
                    hashGroupIndex = i;
                    elementIndex = element;
                    return;
                }
            }
            hashGroupIndex = -1;
            elementIndex = -1;
        }
    }
}
