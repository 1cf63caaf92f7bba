namespace GameWork
{
    /// <summary>
    /// Every field needs to be serialized for network transmission (so we aren't slamming full objects accross).
    /// </summary>
    public struct FieldNetData
    {
        /// <summary>
        /// NetIndex identifies the field and orders updates. ArrayElementType applies only when
        /// FieldType is Array.
        /// </summary>
        public ushort NetIndex; // The ID for a field class (used for sorting)
        public EFieldType FieldType;

        /// <summary>
        /// Additional characterization of arrays.
        /// </summary>
        public EFieldType ArrayElementType;

        /// <summary>
        /// The actual value field.
        /// </summary>
        public object Data;                   
    }
}
