using System.IO;
using GameWork;
using GameWork.Serialization;

namespace Inversion2D
{
    public static partial class ArenaSaveLoad
    {
        /// <summary>
        /// Reads an arena written by the editor's SaveArena with the same serializer type: opening
        /// the serializer reads the header and the asset reference table, then the arena object
        /// follows. The arena's dependencies are queued for DiskSerializer.ProcessObjectsToPostLoad.
        /// The engine has no content unloading, so bAllowContentUnloading changes nothing here.
        /// </summary>
        public static ArenaSerializationInfo LoadArena<TSerializer>(string filename, bool bAllowContentUnloading)
            where TSerializer : DiskSerializer, new()
        {
            FileStream file = new FileStream(filename, FileMode.Open, FileAccess.Read);
            TSerializer serializer = new TSerializer();
            Arena arena = null;
            try
            {
                serializer.Open(file, false);
                arena = (Arena)serializer.Serialize(null, true, typeof(Arena));
                serializer.Close();
            }
            finally
            {
                file.Dispose();
            }
            serializer.PostSerialize();
            return new ArenaSerializationInfo(arena, serializer);
        }
    }
}
