/*
 * Loads a game asset file and, recursively, every asset it references. Each asset is registered in
 * AssetDatabase so later lookups reuse the same instance. LoadAsset starts an XML load. The
 * ref-based LoadAssetReference_Recursive checks the database first, reads the file only on a miss,
 * and retries up to five times on exceptions. The file-reading overload picks a serializer, wraps
 * array files in a GameAssetArray, runs post-load steps, and then gathers and loads each asset's
 * references. A second AssetReferenceSerializer pass points those references at the database
 * instances.
 */
using System;
using System.IO;
using System.Threading;

using GameWork.Streaming;

namespace GameWork.Serialization
{
    /// <summary>
    /// Loads game assets from disk together with all the assets they reference.
    /// </summary>
    public static class AssetLoader
    {
        /// <summary>
        /// Always assumes XML format. The result is null if the loaded asset is not a T, because of
        /// the as cast.
        /// </summary>
        public static T LoadAsset<T>(string assetPath) where T : GameAsset
        {
            SerializableAssetInfo assetInfo = default(SerializableAssetInfo);
            assetInfo.AssetPath = assetPath;
            assetInfo.Format = SerializableAssetInfo.EFileFormat.Xml;
            // A null skip set means no referenced asset is skipped.
            LoadAssetReference_Recursive<T>(ref assetInfo, null);
            return assetInfo.Asset as T;
        }

        public static void LoadAssetReference_Recursive<T>(ref SerializableAssetInfo assetInfo, HashTableForStructs<SerializableAssetInfo> assetsToSkip) where T : GameAsset
        {
            // Makes up to five attempts. Each exception is logged and followed by a 1 ms sleep and
            // a retry. After the fifth failure the method returns with whatever Asset holds,
            // possibly null.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    // Paths are converted to forward slashes before the database lookup, so the
                    // same file gets the same key whichever separator the caller used.
                    if (assetInfo.AssetPath.Contains("\\"))
                    {
                        assetInfo.AssetPath = assetInfo.AssetPath.Replace('\\', '/');
                    }

                    assetInfo.Asset = AssetDatabase.GetAsset(assetInfo.AssetPath);
                    if (assetInfo.Asset == null)
                    {
                        // Reached only on a database miss. This overload reads the file and
                        // replaces assetInfo.
                        LoadAssetReference_Recursive<T>(assetInfo.AssetPath, assetInfo.Format, ref assetInfo, assetsToSkip);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Encountered exception when loading asset " + assetInfo.AssetPath);
                    Console.WriteLine(ex.ToString());
                    Thread.Sleep(1);
                    continue;
                }
                break;
            }
        }

        public static void LoadAssetReference_Recursive<T>(string filename, SerializableAssetInfo.EFileFormat format, ref SerializableAssetInfo assetInfo, HashTableForStructs<SerializableAssetInfo> assetsToSkip) where T : GameAsset
        {
            string fullPath = Path.Combine(FileHelpers.GetGameDataPath(), filename);
            if (fullPath.Contains("\\"))
            {
                fullPath = fullPath.Replace('\\', '/');
            }

            // use data already streamed in by the disk read thread when available
            DiskReadThread readThread = DiskReadThread.GetActiveThread();
            DiskReadThread.Fulfillment fulfillment = default(DiskReadThread.Fulfillment);
            if (readThread != null)
            {
                // If the read thread holds data for this path, its Stream is used. A default
                // Fulfillment has a null Stream, which means the file is opened from disk below.
                fulfillment = readThread.ConsumeFulfillment(fullPath);
            }

            Stream stream = fulfillment.Stream;
            DataSerializer serializer;
            if (stream == null)
            {
                FileStream fileStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read);
                stream = fileStream;
                if (format == SerializableAssetInfo.EFileFormat.Binary)
                {
                    serializer = new DiskBinarySerializer(fileStream, false);
                }
                else if (SerializableAssetInfo.EFileFormat.Text == format)
                {
                    serializer = new DiskTextSerializer(fileStream, false);
                }
                else
                {
                    serializer = new XmlSerializer(fileStream, true);
                }
            }
            else
            {
                // Data supplied by the read thread is always parsed as XML, whatever format was
                // requested.
                serializer = new XmlSerializer(stream, true);
            }

            // Recorded now because the cleanup order below differs between disk serializers and
            // the XML serializer.
            bool bDiskSerializer = TypeHelpers.TypeCanCastTo(serializer.GetType(), typeof(DiskSerializer));
            // Reads the root object of the file, which is either one asset or an array of assets.
            object loaded = serializer.Serialize(null, true);

            GameAssetArray<T> assetArray = null;
            SerializableAssetInfo[] loadedAssets = null;
            // A file whose root is an array becomes a GameAssetArray registered under the file
            // path, and each element gets the path file.index. For example, level.xml holding
            // three assets gives level.xml.0, level.xml.1 and level.xml.2.
            if (loaded.GetType().IsArray)
            {
                GameAsset[] assets = (GameAsset[])loaded;
                assetArray = new GameAssetArray<T>(assets.Length);
                assetArray.AssetPath = filename;
                assetArray.FileFormat = format;
                assetInfo.Asset = assetArray;
                AssetDatabase.RegisterAsset(assetInfo.Asset);

                loadedAssets = new SerializableAssetInfo[assets.Length];
                for (int i = 0; i < assets.Length; i++)
                {
                    loadedAssets[i] = default(SerializableAssetInfo);
                    loadedAssets[i].Asset = assets[i];
                    loadedAssets[i].AssetPath = filename + "." + i;
                    loadedAssets[i].AssetType = assets[i].GetType().Name;
                    loadedAssets[i].Format = format;
                    loadedAssets[i].Asset.AssetPath = loadedAssets[i].AssetPath;
                }
            }
            else
            {
                // For a single asset, assetInfo is rebuilt from scratch, so through the ref the
                // caller sees the loaded asset, path, type name and format.
                assetInfo = default(SerializableAssetInfo);
                assetInfo.Asset = (GameAsset)loaded;
                assetInfo.AssetPath = filename;
                assetInfo.AssetType = loaded.GetType().Name;
                assetInfo.Format = format;
                assetInfo.Asset.AssetPath = assetInfo.AssetPath;
                loadedAssets = new SerializableAssetInfo[1];
                loadedAssets[0] = assetInfo;
            }

            // prefer assets that are already in the database
            for (int i = 0; i < loadedAssets.Length; i++)
            {
                // If this path is already registered, that instance wins and the object just read
                // is dropped, which keeps one instance per path. Otherwise the new object is
                // registered.
                GameAsset existing = AssetDatabase.GetAsset(loadedAssets[i].AssetPath);
                if (existing != null)
                {
                    loadedAssets[i].Asset = existing;
                    loadedAssets[i].AssetType = existing.GetType().Name;
                }
                else
                {
                    AssetDatabase.RegisterAsset(loadedAssets[i].Asset);
                }
            }

            if (assetArray != null)
            {
                for (int i = 0; i < assetArray.Assets.Length; i++)
                {
                    // Array slots point at the database instances, which may be earlier-loaded
                    // objects rather than the ones just read. The cast to T throws if an element
                    // is not a T, and the caller's retry loop catches that.
                    assetArray.Assets[i].Reference = (T)loadedAssets[i].Asset;
                }
            }

            // Disk serializers are closed before the stream is disposed and post-serialized
            // afterwards. The XML path disposes the stream first, then runs PostLoad before Close.
            if (bDiskSerializer)
            {
                DiskSerializer diskSerializer = (DiskSerializer)serializer;
                diskSerializer.Close();
                stream.Dispose();
                diskSerializer.PostSerialize();
            }
            else
            {
                stream.Dispose();
                XmlSerializer xmlSerializer = (XmlSerializer)serializer;
                xmlSerializer.PostLoad();
                xmlSerializer.Close();
            }

            // Runs after either branch, so deferred post-load work for this file finishes before
            // any references are followed.
            DiskSerializer.ProcessObjectsToPostLoad();

            // References are resolved per loaded asset, so each element of an array file pulls in
            // its own dependencies.
            for (int i = 0; i < loadedAssets.Length; i++)
            {
                RecursivelyLoadAssetReferences(ref loadedAssets[i], assetsToSkip);
            }
        }

        /// <summary>
        /// Makes two passes over the asset. The first pass has no hook and depth 0, so it only
        /// records external references without entering them; each reference not in assetsToSkip is
        /// then loaded through the database-first overload. The second pass runs only if something
        /// was recorded, and uses PullAssetFromDatabase to set each reference to its database
        /// instance.
        /// </summary>
        private static void RecursivelyLoadAssetReferences(ref SerializableAssetInfo assetInfo, HashTableForStructs<SerializableAssetInfo> assetsToSkip)
        {
            AssetReferenceSerializer referenceGatherer = new AssetReferenceSerializer(typeof(DiskSerializableAttribute), 0);
            referenceGatherer.Serialize(assetInfo.Asset, true, assetInfo.Asset.GetType());

            foreach (SerializableAssetInfo referencedAsset in referenceGatherer.SerializedAssets)
            {
                SerializableAssetInfo referencedInfo = referencedAsset;
                if (assetsToSkip == null || !assetsToSkip.HasKey(referencedInfo.AssetPath))
                {
                    // referencedInfo is a copy, so the loaded result is not written back into the
                    // gathered set. The resolver pass below fetches it from the database instead.
                    LoadAssetReference_Recursive<GameAsset>(ref referencedInfo, assetsToSkip);
                }
            }

            // hook the loaded assets up to the references
            if (referenceGatherer.SerializedAssets.Count > 0)
            {
                AssetReferenceSerializer referenceResolver = new AssetReferenceSerializer(typeof(DiskSerializableAttribute), 0);
                referenceResolver.CustomAssetSerialize = new AssetReferenceSerializer.CustomAssetSerializationFunc(PullAssetFromDatabase);
                referenceResolver.Serialize(assetInfo.Asset, true, assetInfo.Asset.GetType());
            }
        }

        private static GameAsset PullAssetFromDatabase(AssetReferenceBase assetRef)
        {
            string assetPath = assetRef.GetAssetPath();
            // In-place and pathless references keep their current object, since they have no entry
            // in the database.
            if (assetPath == "$ip" || string.IsNullOrEmpty(assetPath))
            {
                return assetRef.Reference;
            }
            return GetAsset(assetPath, assetRef.GetAssetType());
        }

        private static GameAsset GetAsset(string assetPath, Type assetType)
        {
            return AssetDatabase.GetAsset(assetPath);
        }
    }
}
