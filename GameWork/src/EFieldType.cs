namespace GameWork
{
    /// <summary>
    /// Types of fields that are supported for fast network serialization.
    /// </summary>
    public enum EFieldType
    {
        Invalid,
        Boolean,
        Byte,
        Char,
        Int16,
        UInt16,
        Int32,
        UInt32,
        Int64,
        UInt64,
        /// <summary>
        /// The field types are fixed-width so fields can be packed quickly. Array uses
        /// FieldNetData.ArrayElementType for its elements.
        /// </summary>
        Float16,
        Float32,
        Float64,
        Vector2,
        Vector3,
        Vector4,
        Quaternion,
        Matrix,
        Array,
        Object,
    };
}
