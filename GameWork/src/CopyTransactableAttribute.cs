using System;

namespace GameWork
{
    /// <summary>
    /// Marks a field as transactable by copying its value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class CopyTransactableAttribute : TransactableAttribute
    {
        public CopyTransactableAttribute()
        {
            // The only thing that sets this attribute apart from its base is the flag.
            bCopyTransactable = true;
        }
    }
} // GameWork
