// Part of the XNA Framework stand-in (stubs/Xna, see README.md): the type readers for the values and
// collections .xnb files hold, under the names XNA/MonoGame write for them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Microsoft.Xna.Framework.Content
{
    internal class BooleanReader : ContentTypeReader<bool> { protected internal override bool Read(ContentReader input, bool existing) { return input.ReadBoolean(); } }
    internal class ByteReader : ContentTypeReader<byte> { protected internal override byte Read(ContentReader input, byte existing) { return input.ReadByte(); } }
    internal class CharReader : ContentTypeReader<char> { protected internal override char Read(ContentReader input, char existing) { return input.ReadChar(); } }
    internal class Int16Reader : ContentTypeReader<short> { protected internal override short Read(ContentReader input, short existing) { return input.ReadInt16(); } }
    internal class UInt16Reader : ContentTypeReader<ushort> { protected internal override ushort Read(ContentReader input, ushort existing) { return input.ReadUInt16(); } }
    internal class Int32Reader : ContentTypeReader<int> { protected internal override int Read(ContentReader input, int existing) { return input.ReadInt32(); } }
    internal class UInt32Reader : ContentTypeReader<uint> { protected internal override uint Read(ContentReader input, uint existing) { return input.ReadUInt32(); } }
    internal class Int64Reader : ContentTypeReader<long> { protected internal override long Read(ContentReader input, long existing) { return input.ReadInt64(); } }
    internal class UInt64Reader : ContentTypeReader<ulong> { protected internal override ulong Read(ContentReader input, ulong existing) { return input.ReadUInt64(); } }
    internal class SingleReader : ContentTypeReader<float> { protected internal override float Read(ContentReader input, float existing) { return input.ReadSingle(); } }
    internal class DoubleReader : ContentTypeReader<double> { protected internal override double Read(ContentReader input, double existing) { return input.ReadDouble(); } }
    internal class StringReader : ContentTypeReader<string> { protected internal override string Read(ContentReader input, string existing) { return input.ReadString(); } }
    internal class TimeSpanReader : ContentTypeReader<TimeSpan> { protected internal override TimeSpan Read(ContentReader input, TimeSpan existing) { return new TimeSpan(input.ReadInt64()); } }
    internal class Vector2Reader : ContentTypeReader<Vector2> { protected internal override Vector2 Read(ContentReader input, Vector2 existing) { return input.ReadVector2(); } }
    internal class Vector3Reader : ContentTypeReader<Vector3> { protected internal override Vector3 Read(ContentReader input, Vector3 existing) { return input.ReadVector3(); } }
    internal class Vector4Reader : ContentTypeReader<Vector4> { protected internal override Vector4 Read(ContentReader input, Vector4 existing) { return input.ReadVector4(); } }
    internal class MatrixReader : ContentTypeReader<Matrix> { protected internal override Matrix Read(ContentReader input, Matrix existing) { return input.ReadMatrix(); } }
    internal class QuaternionReader : ContentTypeReader<Quaternion> { protected internal override Quaternion Read(ContentReader input, Quaternion existing) { return input.ReadQuaternion(); } }
    internal class ColorReader : ContentTypeReader<Color> { protected internal override Color Read(ContentReader input, Color existing) { return input.ReadColor(); } }

    internal class RectangleReader : ContentTypeReader<Rectangle>
    {
        protected internal override Rectangle Read(ContentReader input, Rectangle existing)
        {
            int x = input.ReadInt32(), y = input.ReadInt32(), width = input.ReadInt32(), height = input.ReadInt32();
            return new Rectangle(x, y, width, height);
        }
    }

    internal class BoundingSphereReader : ContentTypeReader<BoundingSphere>
    {
        protected internal override BoundingSphere Read(ContentReader input, BoundingSphere existing)
        {
            Vector3 center = input.ReadVector3();
            return new BoundingSphere(center, input.ReadSingle());
        }
    }

    internal class BoundingBoxReader : ContentTypeReader<BoundingBox>
    {
        protected internal override BoundingBox Read(ContentReader input, BoundingBox existing)
        {
            Vector3 min = input.ReadVector3();
            return new BoundingBox(min, input.ReadVector3());
        }
    }

    internal class EnumReader<T> : ContentTypeReader<T>
    {
        private ContentTypeReader underlyingReader;

        protected internal override void Initialize(ContentTypeReaderManager manager)
        {
            underlyingReader = manager.GetTypeReader(Enum.GetUnderlyingType(typeof(T)));
        }

        protected internal override T Read(ContentReader input, T existing)
        {
            return (T)Enum.ToObject(typeof(T), underlyingReader.Read(input, null));
        }
    }

    internal class NullableReader<T> : ContentTypeReader<T?> where T : struct
    {
        private ContentTypeReader elementReader;

        protected internal override void Initialize(ContentTypeReaderManager manager)
        {
            elementReader = manager.GetTypeReader(typeof(T));
        }

        protected internal override T? Read(ContentReader input, T? existing)
        {
            if (!input.ReadBoolean())
                return null;
            return input.ReadObject<T>(elementReader);
        }
    }

    internal class ArrayReader<T> : ContentTypeReader<T[]>
    {
        private ContentTypeReader elementReader;

        protected internal override void Initialize(ContentTypeReaderManager manager)
        {
            elementReader = manager.GetTypeReader(typeof(T));
        }

        protected internal override T[] Read(ContentReader input, T[] existing)
        {
            int count = input.ReadInt32();
            T[] array = new T[count];
            for (int i = 0; i < count; i++)
                array[i] = input.ReadObject<T>(elementReader);
            return array;
        }
    }

    internal class ListReader<T> : ContentTypeReader<List<T>>
    {
        private ContentTypeReader elementReader;

        protected internal override void Initialize(ContentTypeReaderManager manager)
        {
            elementReader = manager.GetTypeReader(typeof(T));
        }

        protected internal override List<T> Read(ContentReader input, List<T> existing)
        {
            int count = input.ReadInt32();
            List<T> list = existing ?? new List<T>(count);
            for (int i = 0; i < count; i++)
                list.Add(input.ReadObject<T>(elementReader));
            return list;
        }
    }

    internal class DictionaryReader<TKey, TValue> : ContentTypeReader<Dictionary<TKey, TValue>>
    {
        private ContentTypeReader keyReader, valueReader;

        protected internal override void Initialize(ContentTypeReaderManager manager)
        {
            keyReader = manager.GetTypeReader(typeof(TKey));
            valueReader = manager.GetTypeReader(typeof(TValue));
        }

        protected internal override Dictionary<TKey, TValue> Read(ContentReader input, Dictionary<TKey, TValue> existing)
        {
            int count = input.ReadInt32();
            Dictionary<TKey, TValue> dictionary = existing ?? new Dictionary<TKey, TValue>(count);
            for (int i = 0; i < count; i++)
            {
                TKey key = input.ReadObject<TKey>(keyReader);
                dictionary.Add(key, input.ReadObject<TValue>(valueReader));
            }
            return dictionary;
        }
    }

    /// <summary>
    /// Reads a type member by member, as XNA's reflective serializer writes it: the base type's members
    /// first, then properties, then fields, each in declaration order. A member counts if it carries
    /// [ContentSerializer], or is public (a property with a public getter and setter, a field not
    /// read-only), and has no [ContentSerializerIgnore].
    /// </summary>
    internal class ReflectiveReader<T> : ContentTypeReader<T>
    {
        private ContentTypeReader baseReader;
        private readonly List<KeyValuePair<MemberInfo, ContentTypeReader>> members = new List<KeyValuePair<MemberInfo, ContentTypeReader>>();

        protected internal override void Initialize(ContentTypeReaderManager manager)
        {
            Type type = typeof(T);
            if (type.BaseType != null && type.BaseType != typeof(object) && type.BaseType != typeof(ValueType))
                baseReader = manager.GetTypeReader(type.BaseType);
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (PropertyInfo property in type.GetProperties(flags))
            {
                if (property.GetIndexParameters().Length > 0 || !property.CanRead || property.IsDefined(typeof(ContentSerializerIgnoreAttribute), false))
                    continue;
                bool attributed = property.IsDefined(typeof(ContentSerializerAttribute), false);
                if (!attributed && (property.GetGetMethod() == null || property.GetSetMethod() == null))
                    continue;
                members.Add(new KeyValuePair<MemberInfo, ContentTypeReader>(property, manager.GetTypeReader(property.PropertyType)));
            }
            foreach (FieldInfo field in type.GetFields(flags))
            {
                if (field.IsDefined(typeof(ContentSerializerIgnoreAttribute), false) || field.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false))
                    continue;
                bool attributed = field.IsDefined(typeof(ContentSerializerAttribute), false);
                if (!attributed && (!field.IsPublic || field.IsInitOnly))
                    continue;
                members.Add(new KeyValuePair<MemberInfo, ContentTypeReader>(field, manager.GetTypeReader(field.FieldType)));
            }
        }

        /// <summary>
        /// Every member is read inline with ReadObject; XNA's reader reads members marked as shared
        /// resources through ReadSharedResource instead, which this stub cannot tell apart.
        /// </summary>
        protected internal override T Read(ContentReader input, T existing)
        {
            object result = existing;
            if (result == null)
                result = typeof(T).IsValueType ? Activator.CreateInstance(typeof(T)) : Activator.CreateInstance(typeof(T), true);
            if (baseReader != null)
                baseReader.Read(input, result);
            foreach (KeyValuePair<MemberInfo, ContentTypeReader> member in members)
            {
                PropertyInfo property = member.Key as PropertyInfo;
                if (property != null)
                {
                    // A member without a setter (e.g. a collection) is read into the object it already holds.
                    MethodInfo setter = property.GetSetMethod(true);
                    object value = input.ReadObject<object>(member.Value, setter == null ? property.GetValue(result, null) : null);
                    if (setter != null)
                        setter.Invoke(result, new[] { value });
                }
                else
                {
                    FieldInfo field = (FieldInfo)member.Key;
                    field.SetValue(result, input.ReadObject<object>(member.Value, null));
                }
            }
            return (T)result;
        }
    }
}
