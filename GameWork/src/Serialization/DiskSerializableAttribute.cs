using System;



namespace GameWork.Serialization
{

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class DiskSerializableAttribute : Attribute
    {
        /// <summary>
        /// Marks a member that is still read from disk data but is no longer current.
        /// </summary>
        public bool bDeprecated;
    }
    
    /// <summary>
    /// Ignore this field during disk serialization
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class NonDiskSerializableAttribute : Attribute
    {
    }




}//ns GameWork.Serialization
