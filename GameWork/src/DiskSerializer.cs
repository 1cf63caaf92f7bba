/*
 * Base for file serializers that add a versioned on-disk format to DataSerializer: per-class field
 * tables written the first time a type appears, the concrete type for polymorphic members, enum
 * encoding, and a table of asset references keyed by path. The same Serialize calls write when
 * saving and return the read value when loading, so the read and write paths mirror each other.
 * Open sets the mode, and PostOpen then reads and loads the asset reference table for reads of
 * version 3 files and later. While reading, IDiskSerializable objects are collected. PostSerialize
 * loads their dependencies and queues them on a global list, which ProcessObjectsToPostLoad drains
 * by calling PostLoad on each object.
 */
#region Using Directives

using System;
using System.IO;
using System.Reflection;
using System.Collections;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using System.Threading;

#endregion

namespace GameWork
{
namespace Serialization
{
    public abstract class DiskSerializer : DataSerializer
    {
        #region Public Member Variables
        /// <summary>
        /// Guards GlobalObjectsToPostLoad, which is static and therefore shared by every serializer
        /// instance.
        /// </summary>
        public static Mutex         PostLoadMutex = new Mutex( false );
        /// <summary>
        /// Starts with room for 1000 objects. It is emptied only by ProcessObjectsToPostLoad.
        /// </summary>
        public static DynamicArray<IDiskSerializable>   GlobalObjectsToPostLoad = new DynamicArray<IDiskSerializable>( 1000 ); 

        /// <summary>
        /// Asset path value meaning the asset's data is stored inline with the reference instead of
        /// being looked up by path.
        /// </summary>
        public const string         InPlaceAssetToken = "$ip";
        /// <summary>
        /// Marker written before the asset reference table and read back before it, so both sides
        /// agree on the table's position.
        /// </summary>
        public const string         AssetRefTableToken = "$ar";

        /// <summary>
        /// Each version number turns on one format feature, and reading code compares FileVersion
        /// against these to stay compatible with older files.
        /// </summary>
        public const int            FileVersion_SupportsDerivedTypes = 1;
        public const int            FileVersion_ColorIsElementaryType = 2;
        public const int            FileVersion_AssetReferences = 3;
	    public const int			FileVersion_AssetReferenceDatabase = 4;
        public const int            FileVersion_BitfieldConversion = 5;
        public const int            FileVersion_ArenaFieldsCheckSize = 6;
        public const int            FileVersion_ConvexVolumesBoundingSphere = 7;
        public const int            FileVersion_OrientationConditionNameFix = 8;

        /// <summary>
        /// Must track the highest feature version, because Open stamps it onto every file being
        /// written.
        /// </summary>
        public const int            LatestFileVersion = FileVersion_OrientationConditionNameFix;
        #endregion

        #region Protected Member Variables
        protected FileStream                        File;
        /// <summary>
        /// Open sets this only when writing. A value of -1 marks an invalid serializer (see
        /// IsValid).
        /// </summary>
        protected int                               FileVersion;
        protected bool                              bWritable;
        /// <summary>
        /// Keyed by RuntimeTypeHandle. It holds one field table per type met in the current file.
        /// </summary>
        protected Hashtable                         ClassSerializationTable;
        /// <summary>
        /// Keyed by asset path, so each path is recorded once.
        /// </summary>
        protected HashTableForStructs< SerializableAssetInfo >   ReferencedAssets;
        protected bool                              bAssetReferencesRecorded;
        #endregion

        #region Member Accessors/Helpers
        public bool IsValid()
        {
            return -1 != FileVersion;
        }

        public int GetFileVersion()
        {
            return FileVersion;
        }
        #endregion

        #region Initialization/Shutdown
		public DiskSerializer()
		{
		}

 	    /// <summary>
 	    /// Only calls Open. PostOpen still has to be run separately once FileVersion is known.
 	    /// </summary>
 	    public DiskSerializer( FileStream file, bool bWrite )
        {
            Open( file, bWrite );
        }
        /// <summary>
        /// For reads, this must run while the stream is positioned at the asset reference table,
        /// because ReadAssetReferences expects AssetRefTableToken next.
        /// </summary>
        protected void PostOpen()
        {
            if( FileVersion < FileVersion_ColorIsElementaryType )
            {
                // Old code assumed fully serialized variable types for polymorphic members/arrays
                SerializerVersion = 0;
            }
            if( FileVersion >= FileVersion_AssetReferences && !bWritable )
            {
                // Read all the locations in the input file corresponding to asset references
                ReadAssetReferences();
                // Loading happens only after the whole table is read, so each load can see every
                // entry in ReferencedAssets.
                LoadAssetReferences();
            }

            bPostOpened = true;
        }
        /// <summary>
        /// Simply calls our Close function.
        /// </summary>
        ~DiskSerializer()
	    {
            Close();
	    }

        /// <summary>
        /// Starts the serialization process.
        /// </summary>
        /// <param name="file">The file handle of the file being serialized to/from</param>
        /// <param name="bWrite">If false, treated as reading from disk, and if true treated as writing to disk</param>
        public virtual void Open( FileStream file, bool bWrite )
        {
		    File = file;
            bWritable = bWrite;
            // Reset for each Open, so a reused serializer loads dependencies again.
            bLoadedDependencies = false;

            // Update file version to newest one before writing
            if( bWritable )
            {
                // On read, FileVersion is left as it was; only a write forces the latest version.
                FileVersion = LatestFileVersion;
            }

		    // A new table for each file, so every file carries its own class field tables.
		    ClassSerializationTable = new Hashtable();
            if( bWritable )
		    {
		        // Write-only tables. The read-only lists below are created only for reading, so
		        // PostSerialize and LoadDependencies need a serializer opened for reading.
		        WrittenObjectIndices = new Hashtable();
                ReferencedAssets = new HashTableForStructs< SerializableAssetInfo >( 20 );
            }
            else
            {
			    ReadObjects = new DynamicArray< object >();
                DependentLoadObjects = new DynamicArray< IDiskSerializable >();
            }
        }

        /// <summary>
        /// Stops the serialization process.
        /// </summary>
        public virtual void Close()
        {
        }
        #endregion

        private bool                                                 bPostOpened;
        private bool                                                 bLoadedDependencies;
        private DynamicArray<IDiskSerializable>      DependentLoadObjects;
        /// <summary>
        /// Visits objects in the order they were collected, which is before their own fields were
        /// read, so containers come before the objects they contain.
        /// </summary>
        private void LoadDependencies()
        {
            // Load any assets we depend on
            for( int i = 0; i < DependentLoadObjects.Count; ++i )
            {
                IDiskSerializable objToPostLoad = DependentLoadObjects[ i ];
                objToPostLoad.LoadDependencies();
            }
            bLoadedDependencies = true;
        }

        // Loads the dependencies of the read objects and queues them for post loading
        public void PostSerialize()
        {
            // Dependencies are loaded before the objects are queued, so PostLoad never runs ahead
            // of them.
            LoadDependencies();

            PostLoadMutex.WaitOne();
            GlobalObjectsToPostLoad.Add( DependentLoadObjects );
            PostLoadMutex.ReleaseMutex();
        }

        // Runs PostLoad on all queued objects and empties the queue
        public static void ProcessObjectsToPostLoad()
        {
            // PostLoad runs while the mutex is held, and setting Count to zero afterwards empties
            // the queue for the next batch.
            PostLoadMutex.WaitOne();
            for( int i = 0; i < GlobalObjectsToPostLoad.Count; ++i )
            {
                IDiskSerializable objToPostLoad = GlobalObjectsToPostLoad[ i ];
                objToPostLoad.PostLoad();
            }
            GlobalObjectsToPostLoad.Count = 0;
            PostLoadMutex.ReleaseMutex();
        }

        /// <summary>
        /// Records locations of all file asset references in the provided object.  
        /// This must be called on save to build up the list of asset reference locations to write to disk.
        /// </summary>
        /// <param name="root">A reference to the serializable root object containing file asset references.</param>
        public void RecordAssetReferences( object root )
        {
            // A separate scanning serializer walks the object graph from root and collects every
            // asset reference it meets.
            AssetReferenceSerializer Scanner = new AssetReferenceSerializer( typeof( DiskSerializableAttribute ), 0 );
            Scanner.Serialize( root, true, root.GetType() );

            foreach( SerializableAssetInfo refInfo in Scanner.SerializedAssets )
            {
                SerializableAssetInfo Info = refInfo;       // put it in a local variable so we can make it a large struct with byref option
                if( Info.Asset != null )
                {
                    // Stores the concrete type name, so the loader can rebuild the right asset
                    // type.
                    Info.AssetType = Info.Asset.GetType().FullName;
                }
                // Keyed by path, so repeated references to one asset overwrite a single entry.
                ReferencedAssets.Set( refInfo.AssetPath, ref Info );
            }
           
            bAssetReferencesRecorded = true;
        }
        /// <summary>
        /// Layout: token, an int count, then each entry with its Asset cleared on a local copy,
        /// which leaves the table itself unchanged. RecordAssetReferences must have filled
        /// ReferencedAssets first.
        /// </summary>
        public virtual void WriteAssetReferences()
        {
            Serialize( AssetRefTableToken );
            int NumAssets = ReferencedAssets.Count;
            Serialize( NumAssets );
            int AssetsWritten = 0;
            foreach( SerializableAssetInfo refInfo in ReferencedAssets )
            {
                SerializableAssetInfo Info = refInfo;       // put it in a local variable so we can make it a large struct with byref option
                Info.Asset = null;                          // don't serialize assets here (let them get serialized with everything else that references the assets)
                Serialize( Info, true, typeof( SerializableAssetInfo ) );
                ++AssetsWritten;
            }
        }

        public void ReadAssetReferences()
        {
            Serialize( AssetRefTableToken );
            int NumAssets = Serialize( 0 );
            // Sized at twice the count to avoid rehashing. The read order has to match
            // WriteAssetReferences exactly.
            ReferencedAssets = new HashTableForStructs< SerializableAssetInfo >( NumAssets * 2 );      // so we don't need to rehash
            for( int i = 0; i < NumAssets; ++i )
            {
                SerializableAssetInfo Info = new SerializableAssetInfo();
                Info = (SerializableAssetInfo) Serialize( Info, true, typeof( SerializableAssetInfo ) );
                ReferencedAssets.Set( Info.AssetPath, ref Info );
            }
        }

        public void LoadAssetReferences()
        {
            int NumAssets = 0;
            foreach( SerializableAssetInfo refInfo in ReferencedAssets )
            {
                SerializableAssetInfo Info = refInfo;       // put it in a local variable so we can make it a large struct with byref option
                // Each entry is loaded with the whole table passed along, using the generic
                // GameAsset type.
                AssetLoader.LoadAssetReference_Recursive<GameAsset>( ref Info, ReferencedAssets );
                ++NumAssets;
            }
        }
        #region Member Serialization Helpers

        // This function does not serialize the existence of the type.  For that, use SerializeObject().
        public override Enum SerializeEnum( Enum enumVal, Type enumType )
        {
            // Public static fields in declaration order. On the non-bitfield path, the position in
            // this array is the byte written to disk.
            FieldInfo[] EnumValFields = enumType.GetFields( BindingFlags.Static | BindingFlags.Public );        // used for name->value conversion
            object[] cAttrs = enumType.GetCustomAttributes( typeof( BitFieldAttribute ), false );
            // Enums marked as bitfields are stored as their int value, except in files older than
            // the attribute's conversion version. Example: a conversion version of 5 reads a
            // version-4 file as a byte index, and version 5 or later as an int.
            bool bConvertToIntegralValue = cAttrs.Length > 0;
            if( bConvertToIntegralValue )
            {
                int conversionFileVersion = ( (BitFieldAttribute)cAttrs[ 0 ] ).ConversionToBitfieldFileVersion;
                if( conversionFileVersion > 0 && conversionFileVersion > FileVersion )
                {
                    bConvertToIntegralValue = false;
                }
            }
            if( bConvertToIntegralValue )
            {
                int enumValInt = Convert.ToInt32( enumVal );
                enumValInt = Serialize( enumValInt );
                enumVal = (Enum) Enum.ToObject( enumType, enumValInt );
                return enumVal;
            }
            else
            {
                if( bWritable )
                {
                    byte ByteVal;
                    // The stored byte is the member's position, not its numeric value, so
                    // reordering enum members changes the meaning of files already written.
                    string EnumValAsString = enumVal.ToString();      // this is really slow

                    for( ByteVal = 0; ByteVal < EnumValFields.Length; ++ByteVal )
                    {
                        if( EnumValAsString == EnumValFields[ ByteVal ].Name )
                        {
                            break;
                        }
                    }

                    Serialize( ByteVal );
                    return enumVal;
                }
                else
                {
                    byte ByteVal = Serialize( (byte)0 );
                    // The argument to GetValue is ignored for static fields. The byte read selects
                    // the field by position.
                    Enum EnumVal = (Enum) EnumValFields[ ByteVal ].GetValue( enumVal );
                    return EnumVal;
                }
            }
        }

        // This function handles supporting polymorphic behavior, including determining the exact type to be serialized on load only if deriving from a serializable base type
        protected override object SerializeObjectFields( object obj, bool bSerializeReferences, Type objType )
        {
            // The base class can end serialization here, and because obj is passed by ref it can
            // also replace the object.
            if( !ShouldSerializeObjectFields( ref obj, objType ) )
            {
                return obj;
            }
            
            // From version 1 on, reference types record their concrete type, so derived instances
            // are rebuilt as their real type.
            if( !objType.IsValueType && FileVersion >= FileVersion_SupportsDerivedTypes )
            {
                objType = SerializeObjectType( obj, objType );
            }

            bool SerializeValueTypesToMatchWriteCode = bAlwaysFullySerializeValueTypes && objType.IsValueType; 

            if( !bWritable )
            {
                // On read, the incoming object is discarded and a fresh instance is built with
                // non-public constructors allowed.
                obj = Activator.CreateInstance( objType, true );

                if( !SerializeValueTypesToMatchWriteCode )
                {
                    // Enables tracking of read object types for non-value types
                    ReadObjects.Add( obj );
                }
            }

            IDiskSerializable diskSerializableVersion = null;
            // Looked up by interface name. PreSave runs before any field is written.
            if( null != objType.GetInterface( "IDiskSerializable" ) )
            {
                diskSerializableVersion = (IDiskSerializable) obj;
                if( bWritable )
                {
                    diskSerializableVersion.PreSave();
                }
                else
                {
                    DependentLoadObjects.Add( diskSerializableVersion ); // This happens before the object's fields are serialized
                }
            }

            // Member Reading/Writing
            RuntimeTypeHandle handle = objType.TypeHandle;
            // The first time a type is met in this file, its field table is written (or read)
            // inline at this point, so writer and reader meet it at the same stream position.
            ClassSerializationInfo serInfo = (ClassSerializationInfo) ClassSerializationTable[ handle ];
            if( serInfo == null )
            {
                if( bWritable )
                {
                    serInfo = CreateClassSerializationInfo( objType );
                    WriteClassSerializationInfo( serInfo );
                }
                else
                {
                    serInfo = ReadClassSerializationInfo( objType );
                }
            }
            
            long StartPos = 0;
            if( serInfo.bCountBytes )
            {
                // The byte count is written after the fields, e.g. a start of 100 and an end of
                // 164 writes 64. On read, the same call consumes that value.
                StartPos = File.Position;
            }
            
            SerializeFields( serInfo, obj, bSerializeReferences, objType );

            if( serInfo.bCountBytes )
            {
                long EndPos = File.Position;
                long NumBytes = EndPos - StartPos;
                Serialize( NumBytes );
                serInfo.BytesSerialized += NumBytes;
                ++serInfo.InstancesSerialized;
            }

            // From version 4 on, an asset reference holding the in-place token serializes its
            // asset inline using the asset type. Any other path is resolved by name from the asset
            // database when reading.
            if( FileVersion >= FileVersion_AssetReferenceDatabase  && TypeHelpers.TypeCanCastTo( objType, typeof( AssetReferenceBase ) ) )
            {
                // Custom behavior to support serializing assets through file asset references
                AssetReferenceBase AssetRef = (AssetReferenceBase) obj;
                if( InPlaceAssetToken == AssetRef.GetAssetPath() )
                {
                    AssetRef.Reference = (GameAsset) Serialize( AssetRef.Reference, true, AssetRef.GetAssetType() );
                }
                else if( IsReadable() )
                {
                    AssignAssetReference( AssetRef );
                }
            }

            if( null != diskSerializableVersion )
            {
                // The custom Serialize runs after the generic fields and asset handling, and
                // PostSave comes after it.
                diskSerializableVersion.Serialize( this );
                if( bWritable )
                {
                    diskSerializableVersion.PostSave();
                }
            }

            return obj;
        }

        /// <summary>
        /// In-place references are skipped, because their asset was already read inline.
        /// </summary>
        protected void AssignAssetReference( AssetReferenceBase assetRef )
        {
            string AssetPath = assetRef.GetAssetPath();
            if( InPlaceAssetToken == AssetPath )
            {
                return;
            }

            assetRef.Reference = GetAsset( AssetPath, assetRef.GetAssetType() );
        }

        private static GameAsset GetAsset( string assetPath, Type assetType )
        {
            GameAsset Asset = AssetDatabase.GetAsset( assetPath );
            
            return Asset; 
        }

        // Creates tables necessary to record type changes over time
        private ClassSerializationInfo CreateClassSerializationInfo( Type objType )
        {
            ClassSerializationInfo serInfo  = new ClassSerializationInfo();
            serInfo.ClassName               = objType.Name;
            FieldInfo[] allFields           = objType.GetFields( SerializationBindingFlags );

            foreach( FieldInfo fieldRef in allFields )
            {
                // Serialize fields with a non-deprecated [DiskSerializableAttribute], or, for value types, all fields without the NonDiskSerializableAttribute
                DiskSerializableAttribute diskSer = (DiskSerializableAttribute) Attribute.GetCustomAttribute( fieldRef, typeof( DiskSerializableAttribute ), true );
                if( ( diskSer != null && !diskSer.bDeprecated ) || 
                    ( objType.IsValueType && ( Attribute.GetCustomAttribute( fieldRef, typeof( NonDiskSerializableAttribute ), true ) == null ) ) )
                {
                    serInfo.Members.Add( fieldRef );
                }
            }

            SerializerCountsBytesAttribute countBytes = (SerializerCountsBytesAttribute) Attribute.GetCustomAttribute( objType, typeof( SerializerCountsBytesAttribute ), true );
            if( countBytes != null && FileVersion >= countBytes.MinFileVersion )
            {
                serInfo.bCountBytes = true;
            }
            ClassSerializationTable[ objType.TypeHandle ] = serInfo;
            return serInfo;
        }

        /// <summary>
        /// Layout: the byte-count flag, an int member count, then each member name in table order.
        /// The table's size is added to the statistics.
        /// </summary>
        protected virtual void WriteClassSerializationInfo( ClassSerializationInfo serInfo )
        {
            long classSerializationBegin = File.Position;

            Serialize( serInfo.bCountBytes );
            
            Serialize( serInfo.Members.Count );
            for( int memberIndex = 0; memberIndex < serInfo.Members.Count; ++memberIndex )
            {
                MemberInfo info = serInfo.Members[ memberIndex ];
                Serialize( info.Name );
            }

            long classSerializationEnd = File.Position;
            ClassSerialiationTableBytesSerialized += ( classSerializationEnd - classSerializationBegin );
        }

        /// <summary>
        /// Mirrors WriteClassSerializationInfo and matches each stored name to a field on the
        /// current type. Names with no matching field are left out, and any field that is found is
        /// added whatever its attributes.
        /// </summary>
        protected virtual ClassSerializationInfo ReadClassSerializationInfo( Type objType )
        {
            long classSerializationBegin = File.Position;

            RuntimeTypeHandle handle = objType.TypeHandle;
            bool bObjTypeIsValueType = objType.IsValueType;

            ClassSerializationInfo serInfo  = new ClassSerializationInfo();
            serInfo.ClassName               = objType.Name;

            serInfo.bCountBytes             = Serialize( serInfo.bCountBytes );

            serInfo.Members                 = new DynamicArray<MemberInfo>();
            // Capacity temporarily holds the stored member count and is trimmed to the matched
            // count afterwards.
            serInfo.Members.Capacity        = Serialize( serInfo.Members.Capacity );

            int FieldCount = serInfo.Members.Capacity;
            for( int FieldIndex = 0; FieldIndex < FieldCount; ++FieldIndex )
            {
                string FieldName = Serialize( "" );
                FieldInfo fieldRef = objType.GetField( FieldName, SerializationBindingFlags );
                if( null != fieldRef )
                {
                    if( bObjTypeIsValueType || 
                        ( Attribute.GetCustomAttribute( fieldRef, typeof( DiskSerializableAttribute ), true ) != null ) )
                    {
                        NonDiskSerializableAttribute nonSerialized = (NonDiskSerializableAttribute) Attribute.GetCustomAttribute( fieldRef, typeof( NonDiskSerializableAttribute ), true );
                    }
                    serInfo.Members.Add( fieldRef );
                }
            }

            serInfo.Members.Capacity = serInfo.Members.Count;

            ClassSerializationTable[ handle ] = serInfo;

            long classSerializationEnd = File.Position;
            ClassSerialiationTableBytesSerialized += ( classSerializationEnd - classSerializationBegin );

            return serInfo;
        }

        // For a given member of a given object, handles writing and reading the object's value to and from disk
        protected void SerializeFields( ClassSerializationInfo serInfo, object obj, bool bSerializeReferences, Type objType  )
        {
            // Fields are handled in table order, which on read is the order the writer recorded. A
            // per-field byte count follows a field whose attribute and the file version allow it,
            // and it is not added to the statistics.
            for( int i=0; i<serInfo.Members.Count; ++i)
            {
                MemberInfo memberInfo = serInfo.Members[ i ];

                bool bCountBytes = false;
                long StartPos = 0;
                                    
                SerializerCountsBytesAttribute countBytes = (SerializerCountsBytesAttribute)Attribute.GetCustomAttribute( memberInfo, typeof( SerializerCountsBytesAttribute ) );
                if( countBytes != null && FileVersion >= countBytes.MinFileVersion )
                {
                    bCountBytes = true;
                    StartPos = File.Position;
                }

                SerializeField( obj, bSerializeReferences, memberInfo );

                if( bCountBytes )
                {
                    long EndPos = File.Position;
                    long NumBytes = EndPos - StartPos;
                    Serialize( NumBytes );
                }
            }
        }

        public override bool IsWriteable() { return bWritable; }
        public override bool IsReadable() { return !bWritable; }
        #endregion

        #region QA Summary
        /// <summary>
        /// Prints to the console. The byte total is the stream's current position, and only types
        /// that count bytes get a per-class line.
        /// </summary>
        public void PrintStatistics()
        {
            string SerializationCategory;
            if( bWritable )
            {
                SerializationCategory = "written";
            }
            else
            {
                SerializationCategory = "read";
            }
            Console.WriteLine( "\n****Disk Serialization Summary****" );
            Console.WriteLine( File.Name );
            Console.WriteLine( ( File.Position ) + " bytes " + SerializationCategory );
            Console.WriteLine( ClassSerialiationTableBytesSerialized + " bytes " + SerializationCategory + " in class serialization table" );
            Console.WriteLine( NumSerializationIndicesSerialized + " serialization indices " + SerializationCategory + " (" + ( NumSerializationIndicesSerialized * GetNumBytesPerSerializationIndex() ) + " bytes)" );
            Console.WriteLine( "\t\t\t\t(" + NumDuplicateReferencesSerialized + " duplicate references, " + NumNullReferencesSerialized + " null references)");
            foreach( DictionaryEntry classInfoEntry in ClassSerializationTable )
            {
                ClassSerializationInfo ClassInfo = (ClassSerializationInfo) classInfoEntry.Value;
                if( ClassInfo.bCountBytes )
                {
                    Console.WriteLine( ClassInfo.BytesSerialized + " bytes " + SerializationCategory + " for " + ClassInfo.InstancesSerialized + " instances of " + ClassInfo.ClassName );
                }
            }
            Console.WriteLine( "\n****End Disk Serialization Summary****" );
        }
        #endregion

        public bool bSerializeAllAssetsLocally = false;

        /// <summary>
        /// The subclass writes or reads the object's concrete type and returns the type to
        /// serialize as.
        /// </summary>
        protected abstract Type SerializeObjectType( object obj, Type expectedType );
        /// <summary>
        /// Used only to size the serialization index figure in PrintStatistics.
        /// </summary>
        protected abstract int  GetNumBytesPerSerializationIndex();
        /// <summary>
        /// Total size of the class field tables read or written, summed from stream positions.
        /// </summary>
        private long ClassSerialiationTableBytesSerialized = 0;

    }

}
}
