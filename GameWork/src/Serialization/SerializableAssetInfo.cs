using GameWork.Serialization;

namespace GameWork.Serialization
{
    /// <summary>
    /// Where and how an asset is stored. Asset is the loaded instance and is never written to disk.
    /// </summary>
    public struct SerializableAssetInfo
    {
        /// <summary>
        /// When serializing assets, files can be in any of these formats.
        /// </summary>
        public enum EFileFormat
        {
            /// <summary>
            /// Binary serialized file format
            /// </summary>
            Binary,
            /// <summary>
            /// Text serialized format
            /// </summary>
            Text,
            /// <summary>
            /// Xml serialized format
            /// </summary>
            Xml,
        };

        // Path to file that this asset is serialized into
        [DiskSerializable] public string AssetPath;
        // the type name of the asset
        [DiskSerializable] public string AssetType;
        // The serialized format of the input file of the asset (They may store Binary, Text, or Xml files)
        [DiskSerializable] public EFileFormat Format;
        [NonDiskSerializable] public GameAsset Asset;
    }
}
