using System;

namespace GameWork.Types
{
    /// <summary>
    /// Allocates and returns objects from a fixed size pool.  You can return an object to the pool, or reset the system to clear all returned items.
    /// </summary> 
    public class ObjectPool<T> where T : class
    {
        public delegate void ClearItemDelegate(T item);
        
        DynamicArray<T> AvailableItems;
        DynamicArray<T> UsedItems;
        ClearItemDelegate ClearItem;
        
        /// <summary>
        /// Capacity is preallocated for total used items.  
        /// Additional items added through AddItem will also increase the capacity if they exceed it.
        /// Item will be cleared before it enters the pool by the function ClearFunc.  This is important to call because the object returned
        /// from the pool is assumed to be reset and ready for use.
        /// </summary>
        public ObjectPool(int capacity, ClearItemDelegate clearFunc)
        {
            AvailableItems = new DynamicArray<T>(capacity);
            UsedItems = new DynamicArray<T>(capacity);
            ClearItem = clearFunc;
        }

        /// <summary>
        /// Returns all of the UsedItems to the AvailableItems pool.
        /// </summary>
        public void Reset()
        {
            for (int i = 0; i < UsedItems.Count; ++i)
            {
                T item = UsedItems[i];
                // Items are cleared as they return, so GetItem can hand them out without clearing
                // them again.
                ClearItem(item);
                AvailableItems.Add( item );
            }
            UsedItems.Count = 0;
        }

        public bool HasOutstandingItems()
        {
            return !(0 == UsedItems.Count);
        }

        /// <summary>
        /// Adds the item to the pool of possibly returnable items.
        /// The object's memory will not be deallocated.
        /// </summary>
        public void AddItem(T item)
        {
            ClearItem(item);
            AvailableItems.Add(item);
        }

        /// <summary>
        /// Returns an available item for use in the caller system.  If nothing is available, it returns null.
        /// </summary>
        public T GetItem()
        {
            if (AvailableItems.Count > 0)
            {
                // Takes the last free item, which makes the pool behave as a stack and avoids
                // shifting elements.
                T item = AvailableItems.Last();
                AvailableItems.Count -= 1;
                UsedItems.Add( item );
                return item;
            }
            return null;
        }

        /// <summary>
        /// Returns an item to the pool of used items.  Make certain that the item is no longer being used in code from your caller when you do this.
        /// </summary>
        public void ReturnItem( T item )
        {
            // The item is cleared even when it is not in the used list, but it is only made
            // available again if it was found there, which stops double returns.
            ClearItem(item);
            bool bFound = ArrayHelpers.RemoveUniqueReference(UsedItems, item);
            if (bFound)
            {
                AvailableItems.Add(item);
            }
        }
    }
} // GameWork.Types
