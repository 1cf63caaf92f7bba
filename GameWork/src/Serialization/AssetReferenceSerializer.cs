/*
 * Subclass of DataSerializer that returns every primitive unchanged and acts only on
 * AssetReferenceBase objects. Each reference it meets may be re-pointed by CustomAssetSerialize
 * and, unless it is in-place, is recorded in SerializedAssets under its path. RecurseDepth limits
 * how many external assets deep the walk goes: at zero, an external reference is recorded but not
 * entered. AssetLoader runs it once without a hook to gather references and once with a hook to
 * resolve them.
 */
using System;
using System.Collections;
using System.Reflection;

using Microsoft.Xna.Framework;

namespace GameWork.Serialization
{
    /// <summary>
    /// Walks an object graph and gathers the asset references found in it, without writing any data.
    /// </summary>
    public class AssetReferenceSerializer : DataSerializer
    {
        /// <summary>
        /// The asset returned by the delegate replaces the reference's Reference before the
        /// reference is recorded.
        /// </summary>
        public delegate GameAsset CustomAssetSerializationFunc(AssetReferenceBase asset);

        public CustomAssetSerializationFunc CustomAssetSerialize;
        private int RecurseDepth;

        /// <summary>
        /// Filled by SerializeAsset with one entry per external path met during the walk.
        /// AssetLoader reads it after Serialize returns.
        /// </summary>
        public HashTableForStructs<SerializableAssetInfo> SerializedAssets = new HashTableForStructs<SerializableAssetInfo>(20);

        public AssetReferenceSerializer(Type requiredFieldAttribute, int recurseDepth)
        {
            RequiredFieldAttribute = requiredFieldAttribute;
            RecurseDepth = recurseDepth;
            WrittenObjectIndices = new Hashtable();
            bAllowAssetSerialization = true;
        }

        /// <summary>
        /// Acts as a writer that never reads, so the walk only visits values and never replaces
        /// them with file data.
        /// </summary>
        public override bool IsWriteable()
        {
            return true;
        }

        public override bool IsReadable()
        {
            return false;
        }

        /// <summary>
        /// This and every value overload below return their input untouched, so walking a graph
        /// leaves its data as it was.
        /// </summary>
        public override Enum SerializeEnum(Enum enumVal, Type enumType)
        {
            return enumVal;
        }

        public override bool Serialize(bool val)
        {
            return val;
        }

        public override byte Serialize(byte val)
        {
            return val;
        }

        public override char Serialize(char val)
        {
            return val;
        }

        public override short Serialize(short val)
        {
            return val;
        }

        public override ushort Serialize(ushort val)
        {
            return val;
        }

        public override int Serialize(int val)
        {
            return val;
        }

        public override uint Serialize(uint val)
        {
            return val;
        }

        public override long Serialize(long val)
        {
            return val;
        }

        public override ulong Serialize(ulong val)
        {
            return val;
        }

        public override float Serialize(float val)
        {
            return val;
        }

        public override double Serialize(double val)
        {
            return val;
        }

        public override Vector2 Serialize(Vector2 val)
        {
            return val;
        }

        public override Vector3 Serialize(Vector3 val)
        {
            return val;
        }

        public override Vector4 Serialize(Vector4 val)
        {
            return val;
        }

        public override Quaternion Serialize(Quaternion val)
        {
            return val;
        }

        public override Matrix Serialize(Matrix val)
        {
            return val;
        }

        public override string Serialize(string val)
        {
            return val;
        }

        /// <summary>
        /// For a reference, SerializeAsset runs first, and a null reference ends the walk there. A
        /// reference whose path is not the in-place marker counts as external. At RecurseDepth zero
        /// or below, an external reference is returned without walking its fields; otherwise the
        /// depth drops by one around the base walk and is restored afterwards. Example: at depth 1
        /// a top-level external reference is entered, and references inside it, seen at depth 0,
        /// are recorded but not entered.
        /// </summary>
        public override object Serialize(object obj, bool bSerializeReferences, Type objType)
        {
            bool bExternalAsset = false;
            if (TypeHelpers.TypeCanCastTo(objType, typeof(AssetReferenceBase)))
            {
                obj = SerializeAsset((AssetReferenceBase)obj, objType);
                if (obj == null)
                {
                    return obj;
                }
                if ("$ip" != ((AssetReferenceBase)obj).GetAssetPath())
                {
                    bExternalAsset = true;
                    if (RecurseDepth <= 0)
                    {
                        return obj;
                    }
                }
            }

            if (bExternalAsset)
            {
                RecurseDepth--;
            }
            // In-place references and ordinary objects are walked at the current depth.
            obj = base.Serialize(obj, bSerializeReferences, objType);
            if (bExternalAsset)
            {
                RecurseDepth++;
            }
            return obj;
        }

        /// <summary>
        /// Gets the fields of the runtime type by reflection, passes the count through
        /// Serialize(int), and visits each field that carries RequiredFieldAttribute. Every field
        /// of an AssetReferenceBase object is visited whatever its attributes, so the data inside a
        /// reference is always reached. A null object gives a count of -1 and a null return.
        /// </summary>
        protected override object SerializeObjectFields(object obj, bool bSerializeReferences, Type objType)
        {
            if (!ShouldSerializeObjectFields(ref obj, objType))
            {
                return obj;
            }

            // Uses the runtime type for reference types, so fields declared on derived classes are
            // visited.
            if (obj != null && !objType.IsValueType)
            {
                objType = obj.GetType();
            }

            FieldInfo[] fields = null;
            int numFields = -1;
            if (obj != null)
            {
                fields = obj.GetType().GetFields(SerializationBindingFlags);
                numFields = fields.Length;
            }

            numFields = Serialize(numFields);
            // Returning here is needed because fields stays null for a null object, and the loop
            // below would otherwise fail on it.
            if (-1 == numFields)
            {
                return null;
            }

            foreach (FieldInfo field in fields)
            {
                if (RequiredFieldAttribute == null
                    || Attribute.GetCustomAttribute(field, RequiredFieldAttribute) != null
                    || TypeHelpers.TypeCanCastTo(objType, typeof(AssetReferenceBase)))
                {
                    SerializeField(obj, bSerializeReferences, field);
                }
            }
            return obj;
        }

        /// <summary>
        /// Calls the hook before reading Reference, so the recorded Asset is the re-pointed object.
        /// An empty path is turned into the in-place marker and is not recorded. Other paths are
        /// stored with the reference's format and the full name of the declared type.
        /// </summary>
        protected AssetReferenceBase SerializeAsset(AssetReferenceBase assetRef, Type objType)
        {
            if (assetRef == null)
            {
                return null;
            }

            if (CustomAssetSerialize != null)
            {
                assetRef.Reference = CustomAssetSerialize(assetRef);
            }

            SerializableAssetInfo assetInfo = default(SerializableAssetInfo);
            assetInfo.AssetPath = assetRef.GetAssetPath();
            assetInfo.Format = assetRef.FileFormat;
            if (assetInfo.AssetPath == "")
            {
                assetInfo.AssetPath = "$ip";
            }
            assetInfo.AssetType = objType.FullName;
            assetInfo.Asset = assetRef.Reference;

            // in-place assets are not gathered
            if ("$ip" == assetInfo.AssetPath)
            {
                return assetRef;
            }

            SerializedAssets.Set(assetInfo.AssetPath, ref assetInfo);
            return assetRef;
        }
    }
}
