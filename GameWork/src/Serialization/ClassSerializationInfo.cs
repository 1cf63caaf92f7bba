using System.Reflection;

namespace GameWork.Serialization
{
    /// <summary>
    /// Helps us take a snapshot of what properties are reflected during disk 
    /// serialization, so that we can know which properties were backed by our code and 
    /// which ones were backed by field data as we're reading it in from disk
    /// </summary>
    public class ClassSerializationInfo
    {
        public string ClassName;
        /// <summary>
        /// Members are recorded in reflection order during serialization, so the order is
        /// meaningful when matching data read back from disk.
        /// </summary>
        public DynamicArray<MemberInfo> Members = new DynamicArray<MemberInfo>();

        // Debug DATA...
        public bool bCountBytes;
        /// <summary>
        /// These counters are only meant to be filled in when bCountBytes is set.
        /// </summary>
        public long BytesSerialized;
        public long InstancesSerialized;



    }


}//ns GameWork.Serialization
