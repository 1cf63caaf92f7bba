/*
 * Hands out the indices 0 to count-1 in a shuffled order and reshuffles once all have been used.
 * GetNextIndex peeks at the index under the cursor, and Advance moves past it. TryAlternate swaps
 * a later candidate into the cursor position, and ConsumeTargetIndex moves a chosen index to the
 * cursor before advancing.
 */
using System;
using System.Linq;

namespace GameWork.Sort
{
    /// <summary>
    /// As a struct, its copies share the SortOrder list but keep their own cursor.
    /// </summary>
    public struct RandomOrderer
    {
        private DynamicArray<int> SortOrder;
        private int NextRandomIndex;
        private int LookAhead;
        
        public RandomOrderer( int count )
        {
            SortOrder = null;
            NextRandomIndex = 0;
            LookAhead = 0;
            Init( count );
        }

        public void Init( int count )
        {
            NextRandomIndex = 0;
            LookAhead = 0;

            if( SortOrder == null )
            {
                SortOrder = new DynamicArray<int>( count );
            }

            SortOrder.Count = 0;
            for( int i = 0; i < count; i++ )
            {
                SortOrder.Add( i );
            }

            for( int loops = 0; loops < 2; loops++ )
            {
                for( int i = 0; i < count; i++ )
                {
                    SortOrder.Swap( i, MiscMath.DeterministicRand( count ) );
                }
            }
        }

        /// <summary>
        /// Reinitializes and reshuffles when count differs from the current list size.
        /// </summary>
        public int GetNextIndex( int count )
        {
            if( SortOrder == null || count != SortOrder.Count )
            {
                Init( count );
            }

            return SortOrder[ NextRandomIndex % count ];
        }

        public void Advance()
        {
            LookAhead = 0;

            int newRandomIndex = NextRandomIndex + 1;
            if( newRandomIndex < SortOrder.Count )
            {
                NextRandomIndex = newRandomIndex;   
            }
            else
            {
                Init( SortOrder.Count );
            }
        }

        /// <summary>
        /// Each call brings the next later candidate to the cursor; once past the end, it advances
        /// instead.
        /// </summary>
        public void TryAlternate()
        {
            LookAhead++;
            int lookIndex = NextRandomIndex + LookAhead;

            if( lookIndex < SortOrder.Count )
            {
                SortOrder.Swap( NextRandomIndex, lookIndex );
            }
            else
            {
                Advance();
            }
        }

        /// <summary>
        /// For example, with order [3,0,2,1] and the cursor at 1, consuming 1 swaps positions 1 and
        /// 3 and moves the cursor to 2.
        /// </summary>
        public void ConsumeTargetIndex( int index )
        {
            for( int i = NextRandomIndex; i < SortOrder.Count; i++ )
            {
                if( index == SortOrder[i] )
                {
                    SortOrder.Swap( NextRandomIndex, i );
                    break;
                }
            }

            Advance();
        }
    }
}
