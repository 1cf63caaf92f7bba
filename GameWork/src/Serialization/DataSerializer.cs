/*
 * Walks object graphs by reflection and passes every value through one set of abstract Serialize
 * overloads, storing each returned value back in place, so the same code path serves both writing
 * and reading. Subclasses choose the direction through IsWriteable and IsReadable and supply the
 * primitive encodings. Serialize(object, ...) dispatches on type to enums, DynamicArrayBase
 * arrays, native arrays, ArrayList or a field-by-field walk, and the field walk recurses back into
 * that dispatcher for nested structs and references. Reference identity is kept by writing an
 * index per object: WrittenObjectIndices hands out indices while writing, and ReadObjects turns an
 * index read back into an earlier instance. Null containers and null objects are encoded by
 * writing NullObjectToken in place of a count or index, and each container and field walk checks
 * for it before going further.
 */
using System;
using System.Reflection;
using System.Collections;
using Microsoft.Xna.Framework;

using GameWork;

using Microsoft.Build.Framework;

namespace GameWork.Serialization
{
	/// <summary>
	/// Generic data serialization class. Calls serialization functions on all fields of specified objects.
	/// </summary>
	public abstract class DataSerializer
	{
		/// <summary>
		/// Written in place of an element count, field count or object index to mark a null; the
		/// container serializers, the field walk and the reference check each test for it before
		/// going on.
		/// </summary>
		public const int NullObjectToken        = -1;
        /// <summary>
        /// First serializer version in which Color fields are written as their packed value through
        /// Serialize(uint); SerializeField compares SerializerVersion against it, and below it a
        /// Color goes through the generic struct path.
        /// </summary>
        public const int SerializerVersion_ColorIsElementaryType = 1;
        /// <summary>
        /// Initial value of SerializerVersion, so a new serializer takes the packed Color branch
        /// unless its version is lowered.
        /// </summary>
        public const int LatestSerializerVersion = 1;

        /// <summary>
        /// Combination of flags used when serializing an object's fields with reflection.
        /// </summary>
        public readonly BindingFlags SerializationBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

        /// <summary>
        /// The version of the serialize. Defaults to the latest version of this serializer (see LatestSerializerVersion).
        /// </summary>
        protected int               SerializerVersion = LatestSerializerVersion;
		protected bool              bAllowAssetSerialization;
        /// <summary>
        /// This mode triggers no reference sharing/lookup logic for value types.
        /// </summary>
        protected bool              bAlwaysFullySerializeValueTypes = true;
        /// <summary>
        /// hashtable used when writing to keep track of written objects
        /// </summary>
        protected Hashtable         WrittenObjectIndices;
        /// <summary>
        /// array of serialized/read top-level objects (used for references)
        /// </summary>
        protected DynamicArray<object> ReadObjects;
        /// <summary>
        /// number of references that were mapped to NULL
        /// </summary>
        public int                     NumNullReferencesSerialized;
        /// <summary>
        /// number of duplicate references serialized
        /// </summary>
        public int                     NumDuplicateReferencesSerialized;
        /// <summary>
        /// number of serialization indices serialized
        /// </summary>
        protected int               NumSerializationIndicesSerialized;
        /// <summary>
        /// Required field attribute.
        /// </summary>
        protected Type RequiredFieldAttribute;
        
        /// <summary>
        /// Returns whether the serializer is serializing to memory.
        /// </summary>
        public abstract bool IsWriteable();

        /// <summary>
        /// Returns whether the serializer is serializing from memory.
        /// </summary>
        public abstract bool IsReadable();

        /// <summary>
        /// Serialize an enumerated type.
        /// </summary>
        public abstract System.Enum SerializeEnum(System.Enum enumVal, Type enumType);

        /// <summary>
        /// Serialize a value.
        /// </summary>
        public abstract bool Serialize(bool val);
        /// <summary>
        /// Callers in this class always store the value these overloads return, so the returned
        /// value becomes the field or element content in both directions.
        /// </summary>
        public abstract byte Serialize(byte val);
        public abstract char Serialize(char val);
        public abstract short Serialize(short val);
        public abstract ushort Serialize(ushort val);
        public abstract int Serialize(int val);
        public abstract uint Serialize(uint val);
        public abstract long Serialize(long val);
        public abstract ulong Serialize(ulong val);
        public abstract float Serialize(float val);
        public abstract double Serialize(double val);

        /// <summary>
        /// The array, list and field walkers test for exactly these five math types, along with the
        /// primitives above, before falling back to reflection.
        /// </summary>
        public abstract Vector2 Serialize(Vector2 val);
        public abstract Vector3 Serialize(Vector3 val);
        public abstract Vector4 Serialize(Vector4 val);
        public abstract Quaternion Serialize(Quaternion val);
        public abstract Matrix Serialize(Matrix val);
        /// <summary>
        /// Serialize a generic string.
        /// </summary>
        public abstract string Serialize(string val);

        /// <summary>
        /// Returns whether the passed in type is an elementary type that can be easily copied with memcpy.
        /// </summary>
        /// <param name="type"> Type to check. </param>
        /// <returns></returns>
        public virtual bool IsElementaryType(Type type)
        {
            // SerializeField calls this, so an override changes which field types are serialized
            // even when bSerializeReferences is false.
            return TypeHelpers.IsElementaryType(type);
        }        

        /// <summary>
		/// Reflection based serialization of an unknown object.
		/// This serializes fields for structs or various forms of arrays.
		/// </summary>
		public virtual object Serialize(Object obj, bool bSerializeReferences)
		{
            // The runtime type comes from obj itself, so obj must not be null here; callers that
            // may hold null use the overload taking an explicit type.
            Type objType = obj.GetType();
            return Serialize(obj, bSerializeReferences, objType);
        }

        /// <summary>
        /// Reflection based serialization of a known base type.
        /// This serializes fields for structs or various forms of arrays.
        /// </summary>
        public virtual object Serialize(Object obj, bool bSerializeReferences, Type objType)
        {
            // Enums are tested first because they are neither arrays nor ArrayList and would
            // otherwise reach the field walk.
            if (objType.IsSubclassOf(typeof(System.Enum)))
            {
                return SerializeEnum((System.Enum) obj, objType);
            }
            // DynamicArrayBase subclasses are checked before IsArray; because objType is given, a
            // null obj still reaches the container serializers, which write NullObjectToken as the
            // count.
            if (objType.IsSubclassOf(typeof(DynamicArrayBase)))
            {
                return SerializeDynamicArray(obj, bSerializeReferences, objType);
            }
            else if (objType.IsArray)
            {
                return SerializeNativeArray(obj, bSerializeReferences, objType);
            }
            else if (typeof(ArrayList) == objType)
            {
                return SerializeArrayList(obj, bSerializeReferences, objType);
            }
            else
            {
                // Structs and class instances alike go through the shared-reference check and then
                // the field walk.
                return SerializeObjectFields(obj, bSerializeReferences, objType);
            }
        }

        /// <summary>
        /// Serializes an standard dynamic array.
        /// </summary>
        protected virtual object SerializeDynamicArray(Object obj, bool bSerializeReferences, Type arrayType)
        {
            DynamicArrayBase arr = (DynamicArrayBase) obj;
            // A null array gives -1, which equals NullObjectToken, so the null marker is written
            // as the count.
            int count = (null != arr) ? arr.GetCount() : -1;
            count     = Serialize(count);
            // When reading, a count of -1 from the stream returns null without creating an array.
            if (DataSerializer.NullObjectToken == count)
            {
                return null;
            }
            if (IsReadable())
            {
                // nonPublic true lets the array type have a non-public parameterless constructor;
                // on a read the passed-in obj is replaced by this new instance.
                arr = (DynamicArrayBase) System.Activator.CreateInstance(arrayType, true);
                // The count read from the stream is set before the element loops, which address
                // indices 0 to count-1.
                arr.SetCount(count);
            }

            // The element type is taken from the array instance, so on a read it is only queried
            // after the new array exists. Enum elements go through the byte overload, not
            // SerializeEnum.
            Type elementType = arr.GetElementType();
            if (elementType.IsSubclassOf(typeof(System.Enum)))
            {
                for (int i = 0; i < count; i++)
                {
                    arr.SetValue(Serialize((byte)arr.GetValue(i)), i);
                }
            }
            else if (typeof(bool) == elementType)
            {
                // Each typed branch repeats one shape: read element i, pass it through the
                // matching overload, store the result at i.
                for (int i = 0; i < count; i++)
                {
                    arr.SetValue(Serialize((bool)arr.GetValue(i)), i);
                }
            }
            else if (typeof(byte) == elementType)
            {
                for (int i = 0; i < count; i++)
                {
                    arr.SetValue(Serialize((byte)arr.GetValue(i)), i);
                }
            }
            else if (typeof(char) == elementType)
            {
                for (int i = 0; i < count; i++)
                {
                    arr.SetValue(Serialize((char)arr.GetValue(i)), i);
                }
            }
            else if (typeof(short) == elementType)
            {
                for (int i = 0; i < count; i++)
                {
                    arr.SetValue(Serialize((short)arr.GetValue(i)), i);
                }
            }
            else if (typeof(ushort) == elementType)
            {
                for (int i = 0; i < count; i++)
                {
                    arr.SetValue(Serialize((ushort)arr.GetValue(i)), i);
                }
            }
            else if (typeof(int) == elementType)
            {
                for (int i = 0; i < count; i++)
                {
                    arr.SetValue(Serialize((int)arr.GetValue(i)), i);
                }
            }
            else if (typeof(uint) == elementType)
            {
                for (int i = 0; i < count; i++)
                {
                    arr.SetValue(Serialize((uint)arr.GetValue(i)), i);
                }
            }
            else if (typeof(long) == elementType)
            {
                for (int i = 0; i < count; i++)
                {
                    arr.SetValue(Serialize((long)arr.GetValue(i)), i);
                }
            }
            else if (typeof(ulong) == elementType)
            {
                for (int i = 0; i < count; i++)
                {
                    arr.SetValue(Serialize((ulong)arr.GetValue(i)), i);
                }
            }
            else if (typeof(float) == elementType)
            {
                for (int i = 0; i < count; i++)
                {
                    arr.SetValue(Serialize((float)arr.GetValue(i)), i);
                }
            }
            else if (typeof(double) == elementType)
            {
                for (int i = 0; i < count; i++)
                {
                    arr.SetValue(Serialize((double)arr.GetValue(i)), i);
                }
            }
            else if (typeof(Vector2) == elementType)
            {
                for (int i = 0; i < count; i++)
                {
                    arr.SetValue(Serialize((Vector2)arr.GetValue(i)), i);
                }
            }
            else if (typeof(Vector3) == elementType)
            {
                for (int i = 0; i < count; i++)
                {
                    arr.SetValue(Serialize((Vector3)arr.GetValue(i)), i);
                }
            }
            else if (typeof(Vector4) == elementType)
            {
                for (int i = 0; i < count; i++)
                {
                    arr.SetValue(Serialize((Vector4)arr.GetValue(i)), i);
                }
            }
            else if (typeof(Quaternion) == elementType)
            {
                for (int i = 0; i < count; i++)
                {
                    arr.SetValue(Serialize((Quaternion)arr.GetValue(i)), i);
                }
            }
            else if (typeof(Matrix) == elementType)
            {
                for (int i = 0; i < count; i++)
                {
                    arr.SetValue(Serialize((Matrix)arr.GetValue(i)), i);
                }
            }
            else if (bSerializeReferences)
            {
                // Any other element type is visited only when bSerializeReferences is set,
                // recursing through Serialize with the declared element type so nested structs,
                // arrays and references are dispatched again; otherwise the count is serialized
                // but the elements are not.
                for (int i = 0; i < count; i++)
                {
                    object val = arr.GetValue(i);
                    arr.SetValue(Serialize(val, bSerializeReferences, elementType), i);
                }
            }
            // On a read this is the newly created instance, not the obj passed in.
            return arr;
        }

        /// <summary>
        /// Serializes an array.
        /// </summary>
        protected virtual object SerializeNativeArray(Object obj, bool bSerializeReferences, Type arrayType)
        {
            Array arr = (Array)obj;
            // A null obj gives count -1, written as the null marker.
            int count = (null != arr) ? arr.Length : -1;
            count     = Serialize(count);
            if (DataSerializer.NullObjectToken == count)
            {
                return null;
            }
            // The element type comes from arrayType rather than the instance because on a read obj
            // may be null when the new array is built.
            Type elementType = arrayType.GetElementType();
            if (IsReadable())
            {
                // Creates a single-dimension array of the read length, for example a float[3] for
                // a count of 3; in both directions arr.Length then equals the serialized count, so
                // the loops use it.
                arr = Array.CreateInstance(elementType, count);
            }

            if (elementType.IsSubclassOf(typeof(System.Enum)))
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    arr.SetValue(Serialize((byte)arr.GetValue(i)), i);
                }
            }
            else if (typeof(bool) == elementType)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    arr.SetValue(Serialize((bool)arr.GetValue(i)), i);
                }
            }
            else if (typeof(byte) == elementType)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    arr.SetValue(Serialize((byte)arr.GetValue(i)), i);
                }
            }
            else if (typeof(char) == elementType)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    arr.SetValue(Serialize((char)arr.GetValue(i)), i);
                }
            }
            else if (typeof(short) == elementType)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    arr.SetValue(Serialize((short)arr.GetValue(i)), i);
                }
            }
            else if (typeof(ushort) == elementType)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    arr.SetValue(Serialize((ushort)arr.GetValue(i)), i);
                }
            }
            else if (typeof(int) == elementType)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    arr.SetValue(Serialize((int)arr.GetValue(i)), i);
                }
            }
            else if (typeof(uint) == elementType)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    arr.SetValue(Serialize((uint)arr.GetValue(i)), i);
                }
            }
            else if (typeof(long) == elementType)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    arr.SetValue(Serialize((long)arr.GetValue(i)), i);
                }
            }
            else if (typeof(ulong) == elementType)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    arr.SetValue(Serialize((ulong)arr.GetValue(i)), i);
                }
            }
            else if (typeof(float) == elementType)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    arr.SetValue(Serialize((float)arr.GetValue(i)), i);
                }
            }
            else if (typeof(double) == elementType)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    arr.SetValue(Serialize((double)arr.GetValue(i)), i);
                }
            }
            else if (typeof(Vector2) == elementType)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    arr.SetValue(Serialize((Vector2)arr.GetValue(i)), i);
                }
            }
            else if (typeof(Vector3) == elementType)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    arr.SetValue(Serialize((Vector3)arr.GetValue(i)), i);
                }
            }
            else if (typeof(Vector4) == elementType)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    arr.SetValue(Serialize((Vector4)arr.GetValue(i)), i);
                }
            }
            else if (typeof(Quaternion) == elementType)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    arr.SetValue(Serialize((Quaternion)arr.GetValue(i)), i);
                }
            }
            else if (typeof(Matrix) == elementType)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    arr.SetValue(Serialize((Matrix)arr.GetValue(i)), i);
                }
            }
            else if (bSerializeReferences)
            {
                // Same fallback as the dynamic array: elements of any other type recurse only when
                // bSerializeReferences is set.
                for (int i = 0; i < arr.Length; i++)
                {
                    object val = arr.GetValue(i);
                    arr.SetValue(Serialize(val, bSerializeReferences, elementType), i);
                }
            }
            return arr;
        }

        /// <summary>
        /// Serializes an array list.
        /// </summary>
        protected virtual object SerializeArrayList(Object obj, bool bSerializeReferences, Type arrayType)
        {
            ArrayList arrayList = (ArrayList) obj;
            // A null list gives count -1, written as the null marker.
            int       count     = (null != arrayList) ? arrayList.Count : -1;

            count    = Serialize(count);
            if (DataSerializer.NullObjectToken == count)
            {
                return null;
            }
            
            // ArrayList is not an array type, so GetElementType returns null for it and
            // elementType becomes object; with object none of the typed branches match, and
            // elements go only through the reference branch, which needs bSerializeReferences.
            Type elementType = arrayType.GetElementType() ?? typeof(object);
            if      (null == arrayList)
            {
                // A null list that got past the null check is replaced by a new instance of
                // arrayType.
                arrayList = (ArrayList) System.Activator.CreateInstance(arrayType, true);
            }
            if (IsReadable())
            {
                // Existing contents are discarded and count null slots added, so the loops below,
                // which run to arrayList.Count, visit exactly count elements.
                arrayList.Clear();
                for (int i = 0; i < count; i++)
                {
                    arrayList.Add(null);
                }
            }

            if (elementType.IsSubclassOf(typeof(System.Enum)))
            {
                for (int i = 0; i < arrayList.Count; i++)
                {
                    arrayList[i] = Serialize((byte)arrayList[i]);
                }
            }
            else if (typeof(bool) == elementType)
            {
                for (int i = 0; i < arrayList.Count; i++)
                {
                    arrayList[i] = Serialize((bool)arrayList[i]);
                }
            }
            else if (typeof(byte) == elementType)
            {
                for (int i = 0; i < arrayList.Count; i++)
                {
                    arrayList[i] = Serialize((byte)arrayList[i]);
                }
            }
            else if (typeof(char) == elementType)
            {
                for (int i = 0; i < arrayList.Count; i++)
                {
                    arrayList[i] = Serialize((char)arrayList[i]);
                }
            }
            else if (typeof(short) == elementType)
            {
                for (int i = 0; i < arrayList.Count; i++)
                {
                    arrayList[i] = Serialize((short)arrayList[i]);
                }
            }
            else if (typeof(ushort) == elementType)
            {
                for (int i = 0; i < arrayList.Count; i++)
                {
                    arrayList[i] = Serialize((ushort)arrayList[i]);
                }
            }
            else if (typeof(int) == elementType)
            {
                for (int i = 0; i < arrayList.Count; i++)
                {
                    arrayList[i] = Serialize((int)arrayList[i]);
                }
            }
            else if (typeof(uint) == elementType)
            {
                for (int i = 0; i < arrayList.Count; i++)
                {
                    arrayList[i] = Serialize((uint)arrayList[i]);
                }
            }
            else if (typeof(long) == elementType)
            {
                for (int i = 0; i < arrayList.Count; i++)
                {
                    arrayList[i] = Serialize((long)arrayList[i]);
                }
            }
            else if (typeof(ulong) == elementType)
            {
                for (int i = 0; i < arrayList.Count; i++)
                {
                    arrayList[i] = Serialize((ulong)arrayList[i]);
                }
            }
            else if (typeof(float) == elementType)
            {
                for (int i = 0; i < arrayList.Count; i++)
                {
                    arrayList[i] = Serialize((float)arrayList[i]);
                }
            }
            else if (typeof(double) == elementType)
            {
                for (int i = 0; i < arrayList.Count; i++)
                {
                    arrayList[i] = Serialize((double)arrayList[i]);
                }
            }
            else if (typeof(Vector2) == elementType)
            {
                for (int i = 0; i < arrayList.Count; i++)
                {
                    arrayList[i] = Serialize((Vector2)arrayList[i]);
                }
            }
            else if (typeof(Vector3) == elementType)
            {
                for (int i = 0; i < arrayList.Count; i++)
                {
                    arrayList[i] = Serialize((Vector3)arrayList[i]);
                }
            }
            else if (typeof(Vector4) == elementType)
            {
                for (int i = 0; i < arrayList.Count; i++)
                {
                    arrayList[i] = Serialize((Vector4)arrayList[i]);
                }
            }
            else if (typeof(Quaternion) == elementType)
            {
                for (int i = 0; i < arrayList.Count; i++)
                {
                    arrayList[i] = Serialize((Quaternion)arrayList[i]);
                }
            }
            else if (typeof(Matrix) == elementType)
            {
                for (int i = 0; i < arrayList.Count; i++)
                {
                    arrayList[i] = Serialize((Matrix)arrayList[i]);
                }
            }
            else if (bSerializeReferences)
            {
                // serialize object references.
                for (int i = 0; i < arrayList.Count; i++)
                {
                    object val      = arrayList[i];
                    // The declared elementType is passed, not the element's runtime type;
                    // SerializeObjectFields switches to the runtime type for non-null reference
                    // values.
                    arrayList[i]  = Serialize(val, bSerializeReferences, elementType);
                }
            }
            return arrayList;
        }

        /// <summary>
        /// Determines whether the fields of an object still need to be serialized.
        /// </summary>
        protected bool ShouldSerializeObjectFields(ref Object obj, Type objType)
        {

            bool bPreviouslySerialized = false;
            // With bAlwaysFullySerializeValueTypes set, which is the default, value types write no
            // index, so each struct is serialized in full every time and never resolved as a
            // shared reference.
            bool bForceFullSerialization = bAlwaysFullySerializeValueTypes && objType.IsValueType;
            int objectIndex = -1;
            if (!bForceFullSerialization)
            {
                // Writes or reads the object's index; -1 means the reference was null.
                objectIndex = GetSerializationIndex(obj, ref bPreviouslySerialized);
                if (DataSerializer.NullObjectToken == objectIndex)
                {
                    NumNullReferencesSerialized++;
                    // obj is a ref parameter, so the caller sees null and returns it without
                    // touching any fields.
                    obj = null;
                    return false;
                }
            }

            bool bIsWriteable = IsWriteable();

            // If we don't need to serialize and we are reading, we need
            // to reconstruct a pointer from the serialization index.
            if (bPreviouslySerialized)
            {
                if (false == bIsWriteable)
                {
                    // On a read, a back-reference replaces obj with the instance recorded in
                    // ReadObjects at that index; on a write the index alone stands for the earlier
                    // occurrence, so nothing more is emitted.
                    obj = ReadObjects[objectIndex];
                }

                return false;
            }
            // True means a first occurrence or a forced value type, whose fields must follow in
            // the stream.
            return true;
        }

        /// <summary>
        /// Serializes the fields of an unknown object.
        /// </summary>
        protected virtual Object SerializeObjectFields(Object obj, bool bSerializeReferences, Type objType)
        {

            // Null and repeated references return here with obj already set by
            // ShouldSerializeObjectFields.
            if (!ShouldSerializeObjectFields(ref obj, objType))
            {
                return obj;
            }

            // if it is a reference type, use the actual type - it can change between saving & loading - as long as actual class follows requirements
            if (null != obj && !objType.IsValueType)
            {
                // For example, a field declared as a base class holding a derived instance is
                // walked with the derived type's fields, so the declared type need not match the
                // stored one.
                objType = obj.GetType();
            }

            FieldInfo[] infos = null;
            int numFields = -1;
            if (null != obj)
            {
                // With SerializationBindingFlags, GetFields returns public and non-public instance
                // fields, including inherited public and protected ones but not private fields of
                // base classes; the order returned is the order the fields take in the stream.
                infos = objType.GetFields(SerializationBindingFlags);
                numFields = infos.Length;
            }
            // The field count doubles as a null marker, -1 for a null obj; apart from that check
            // the loop is driven by the reflected field list, not by the count read back.
            numFields = Serialize(numFields);
            if (DataSerializer.NullObjectToken == numFields)
            {
                return null;
            }

            foreach (FieldInfo fi in infos)
            {
                // With no RequiredFieldAttribute set, every reflected field is serialized; with
                // one set, only fields carrying that attribute are.
                if (null == RequiredFieldAttribute || null != Attribute.GetCustomAttribute(fi, RequiredFieldAttribute))
                {
                    // Fields are serialized in place on obj; for a boxed struct the changes land
                    // in that box, which is what this method returns.
                    SerializeField(obj, bSerializeReferences, fi);
                }
            }

            return obj;
        }

		/// <summary>
        /// Serializes object index, checks if it is a serialized reference.
		/// </summary>
		protected virtual int GetSerializationIndex(Object obj, ref bool bPreviouslySerialized)
        {
			// Stays -1 for a null object on a write, so the null marker is serialized as the
			// index.
			int		objectIdx	= DataSerializer.NullObjectToken;

			bPreviouslySerialized = false;

			// get hashtable index for writing
			if( IsWriteable() && obj != null )
			{
				// Hashtable matches keys with the object's Equals and GetHashCode, so distinct
				// objects that compare equal share one index.
				object hashIndex = WrittenObjectIndices[obj];

                if (null != hashIndex)
                {
                    bPreviouslySerialized = true;
                    objectIdx = (int) hashIndex;
                }
                else
                {
                    // New objects are numbered in order of first appearance: the first gets 0 and
                    // the second 1, and a later repeat of the first finds 0 in the table and is
                    // flagged as previously serialized.
                    objectIdx = WrittenObjectIndices.Count;
                    WrittenObjectIndices[obj] = objectIdx;
                }
            }

            // serialize
            objectIdx = Serialize(objectIdx);

            // check whether this is a cross-reference
            if (IsReadable())
            {
                // When reading, an index counts as a back-reference only if ReadObjects already
                // has an entry for it; with two objects recorded, index 1 resolves to an earlier
                // instance while index 2 is treated as new.
                bPreviouslySerialized = (objectIdx >= 0 && objectIdx < ReadObjects.Count);
            }

            if (bPreviouslySerialized)
            {
                // These counters are statistics only and do not change what is written or read.
                NumDuplicateReferencesSerialized++;
            }
            NumSerializationIndicesSerialized++;

            return objectIdx;
		}

		/// <summary>
		/// Serializes a field.
		/// </summary>
		protected virtual void SerializeField(Object obj, bool bSerializeReferences, MemberInfo mi)
        {
            // Make sure that NonSerializable fields are bypassed.
            if (null != Attribute.GetCustomAttribute (mi, typeof(NonSerializableAttribute)))
            {
                return;
            }

			Type fieldType = null;

			// Only FieldInfo and PropertyInfo are handled; any other MemberInfo fails the
			// PropertyInfo cast below.
			if( mi is FieldInfo )
            {
				fieldType = ((FieldInfo) mi).FieldType;
			}
            else
            {
				fieldType = ((PropertyInfo) mi).PropertyType;
			}

			// Elementary types and non-class types such as structs and enums are always
			// serialized; class-typed fields, including string unless IsElementaryType accepts it,
			// are visited only when bSerializeReferences is set, and skipped fields are neither
			// written nor read.
			if ( IsElementaryType(fieldType) || !fieldType.IsClass || bSerializeReferences)
			{
				if (fieldType.IsSubclassOf(typeof(System.Enum)))
				{
					// Enums go through SerializeEnum with the field's declared type, and the
					// result is stored back like every other branch.
					Enum e = (Enum) GetMemberValue(mi, obj);
					e = SerializeEnum(e, fieldType);
					SetMemberValue(mi, obj, e);
				}
				else if (typeof(bool) == fieldType)
				{
					SetMemberValue(mi, obj, Serialize((bool)GetMemberValue(mi, obj)));
				}
				else if (typeof(byte) == fieldType)
				{
					SetMemberValue(mi, obj, Serialize((byte)GetMemberValue(mi, obj)));
				}
				else if (typeof(char) == fieldType)
				{
					SetMemberValue(mi, obj, Serialize((char)GetMemberValue(mi, obj)));
				}
				else if (typeof(short) == fieldType)
				{
					SetMemberValue(mi, obj, Serialize((short)GetMemberValue(mi, obj)));
				}
				else if (typeof(ushort) == fieldType)
				{
					SetMemberValue(mi, obj, Serialize((ushort)GetMemberValue(mi, obj)));
				}
				else if (typeof(int) == fieldType)
				{
					SetMemberValue(mi, obj, Serialize((int)GetMemberValue(mi, obj)));
				}
                else if (typeof(uint) == fieldType)
				{
					SetMemberValue(mi, obj, Serialize((uint)GetMemberValue(mi, obj)));
				}
				else if (typeof(long) == fieldType)
				{
					SetMemberValue(mi, obj, Serialize((long)GetMemberValue(mi, obj)));
				}
				else if (typeof(ulong) == fieldType)
				{
					SetMemberValue(mi, obj, Serialize((ulong)GetMemberValue(mi, obj)));
				}
				else if (typeof(float) == fieldType)
				{
					SetMemberValue(mi, obj, Serialize((float)GetMemberValue(mi, obj)));
				}
				else if (typeof(double) == fieldType)
				{
					SetMemberValue(mi, obj, Serialize((double)GetMemberValue(mi, obj)));
				}
				else if (typeof(Vector2) == fieldType)
				{
					SetMemberValue(mi, obj, Serialize((Vector2) GetMemberValue(mi, obj)));
				}
				else if (typeof(Vector3) == fieldType)
				{
					SetMemberValue(mi, obj, Serialize((Vector3) GetMemberValue(mi, obj)));
				}
				else if (typeof(Vector4) == fieldType)
				{
					SetMemberValue(mi, obj, Serialize((Vector4) GetMemberValue(mi, obj)));
				}
				else if (typeof(Quaternion) == fieldType)
				{
					SetMemberValue(mi, obj, Serialize((Quaternion) GetMemberValue(mi, obj)));
				}
				else if (typeof(Matrix) == fieldType)
				{
					SetMemberValue(mi, obj, Serialize((Matrix) GetMemberValue(mi, obj)));
				}
				else if (typeof(string) == fieldType)
				{
					SetMemberValue(mi, obj, Serialize((string)GetMemberValue(mi, obj)));
				}
                else if (SerializerVersion >= DataSerializer.SerializerVersion_ColorIsElementaryType && typeof(Color) == fieldType)
                {
                    // Reached only when SerializerVersion is at least
                    // SerializerVersion_ColorIsElementaryType; at lower versions a Color field
                    // falls through to the struct walk below, so the two versions lay out a Color
                    // differently.
                    Color col = (Color) GetMemberValue(mi, obj);
                    // The whole colour travels as its packed value through the uint overload, and
                    // the changed copy is stored back because Color is a struct.
                    col.PackedValue = Serialize(col.PackedValue);
                    SetMemberValue(mi, obj, col);
                }
				else // structures & referenced objects
				{
					// Structs, arrays and, when allowed, references recurse through the dispatcher
					// with the declared field type; the result, which on a read may be a new or
					// back-referenced instance, replaces the field.
					object memberObj = Serialize(GetMemberValue(mi, obj), bSerializeReferences, fieldType);
					SetMemberValue(mi, obj, memberObj);
				}
			}
		}

		/// <summary>
		/// Gets a member's value, safely (no exceptions for getting values of write-only fields)
		/// </summary>
		public static Object GetMemberValue(MemberInfo mi, Object source)
        {
			// Fields are read directly; anything else is treated as a property and read through
			// its getter with no index arguments.
			FieldInfo fi = mi as FieldInfo;
			if( null != fi )
            {
				return fi.GetValue(source);
			}
			PropertyInfo pi = (PropertyInfo) mi;		
			return pi.GetValue(source, null);
		}

		/// <summary>
		/// Safely sets the member's value
		/// </summary>
		public static void SetMemberValue(MemberInfo mi, Object target, Object val)
        {
			FieldInfo fi = mi as FieldInfo;
			if (null != fi)
            {
				// For a value-type target passed boxed, SetValue changes the box, not any variable
				// it was copied from.
				fi.SetValue(target, val);
				return;
			}

			PropertyInfo pi = (PropertyInfo) mi;

			// don't try to set val on read-only fields
			if (null != pi.GetSetMethod())
            {
				// GetSetMethod without arguments returns only a public setter, so a property whose
				// setter is missing or non-public keeps its value and the serialized value is
				// dropped.
				pi.SetValue(target, val, null);
			}
		}
	}
}
