using System;

namespace GameWork.Serialization
{
    /// <summary>
    /// The serializer will automatically determine how to serialize a field.
    /// However, if the field is a class that provides the serialized byte count (as must do if automatic serialization is to
    /// work), then this attribute needs to be placed on the class.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field )]
    public class SerializerCountsBytesAttribute : Attribute
    {
        public int MinFileVersion = 0;
    }

    /// <summary>
    /// Usually fields are automatically serialized/deserialized.
    /// This causes the field to be skipped.
    /// </summary>
    [AttributeUsage( AttributeTargets.Field )]
    public class NonSerializableAttribute : Attribute
    {

    }
}
