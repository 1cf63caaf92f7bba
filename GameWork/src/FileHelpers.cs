using System;
using System.Collections.Generic;
using System.IO;
using EasyPak;
using GameWork;
using GameWork.Streaming;

namespace GameWork
{
    /// <summary> This module contains operations working on the filesystem</summary>
    public class FileHelpers
    {
        // the name used for the save folder
        public static string GameName = "GameWork Game";

        #region SharedMutex
        // Because the PC C++ implementation uses a system mutex to prevent both the main thread 
        // and the read thread from simutaneously performing blocking operations, we need to be able to 
        // do that here as well

        // One mutex provides mutual exclusion
        private static System.Threading.Mutex PrestreamMutex = new System.Threading.Mutex();
        //--------------------------------------------------------------------------------------------------------
        //--------------------------------------------------------------------------------------------------------
        private static GameWork.Streaming.PrestreamCache ArchiveCache = new GameWork.Streaming.PrestreamCache(GetGamePath());
        /// <summary>
        /// Keys are data-relative, lower-cased, pak-formatted paths, so lookups must go through
        /// RelativizeAndNormalizeFilepath to match.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, EasyPak.PakEntry> PrestreamedArchiveEntries =
            new Dictionary<string, EasyPak.PakEntry>();
        #endregion

        //// ========================================================================================================
        //// ========================================================================================================
        #region Path Functions

        /// <summary>
        /// Get's the path of the game by looking to see if we are running from Editor
        /// and then getting the path for the suffix
        /// </summary>
        /// <returns></returns>
        public static string GetGamePath()
        {
            // Running from a folder ending in "Editor" redirects to the first sibling folder whose
            // name ends in "Game"; with no such sibling the current folder is used.
            string currDir = Directory.GetCurrentDirectory();
            if (currDir.EndsWith("Editor") || currDir.EndsWith("Editor\\"))
            {
                //We are running from the editor directory
                //This may not be a perfect heuristic, but unless we can find a trick to see 
                //what the current executing program is, this is the best we can do.
                string parentFolder = Path.Combine(currDir, "..");

                var matchingSubFolders = Directory.EnumerateDirectories(parentFolder, "*Game");
                foreach (var subfolder in matchingSubFolders)
                {
                    // Enumeration order decides which match wins when several sibling folders end
                    // in "Game".
                    return subfolder;
                }
            }

            return currDir;
        }

        /// <summary>
        /// Returns the path to the Data/ folder in a game folder.
        /// </summary>
        public static string GetGameDataPath()
        {
            return Path.Combine(GetGamePath(), "Data");
        }

        /// <summary>
        /// Returns the path to the CompiledContent/ folder in a game folder.
        /// </summary>
        public static string GetCompiledContentPath()
        {
            return Path.Combine(GetGamePath(), "CompiledContent");
        }

        /// <summary>
        /// Gets the setting path
        /// </summary>
        /// <returns></returns>
        public static string GetGameSettingsPath()
        {
            return Path.Combine(GetGameUserPath(), "Settings");
        }

        /// <summary>
        /// Gets the record path
        /// </summary>
        /// <returns></returns>
        public static string GetGameRecordsPath()
        {
            return Path.Combine(GetGameUserPath(), "GameRecords");
        }

        /// <summary>
        /// Gets the game's user path
        /// </summary>
        /// <returns></returns>
        public static string GetGameUserPath()
        {
            // Settings and records live under the user's documents folder, named by GameName, so
            // changing GameName moves them.
            string documentsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            return Path.Combine(documentsPath, GameName);
        }

        #endregion

        //// ========================================================================================================
        //// ========================================================================================================
        #region File Helpers

        public static void EnsureDirectoryExists(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Reads are served from a preloaded archive entry when one matches; writes always go to
        /// disk.
        /// </summary>
        public static Stream OpenDataFile(string filepath, bool bWrite = false)
        {
            // Check if the file is prestreamed
            if (!bWrite)
            {
                // This stream will wait on the filepath being loaded
                var prestreamedStream = GetPreloadedStream(filepath, true);
                if (prestreamedStream != null)
                {
                    return prestreamedStream;
                }
            }

            // Normal File Access
            FileMode fileMode = bWrite ? FileMode.Create : FileMode.Open;
            FileAccess fileAccess = bWrite ? FileAccess.Write : FileAccess.Read;
            // Create truncates an existing file, so writing a shorter file leaves no old tail.
            return File.Open(filepath, fileMode, fileAccess);
        }

        // NOTE: this is blocking if there is no disk thread running
        public static void LoadArchive(string filepath)
        {
            // prevent both the main thread and the read thread from touching prestreams
            PrestreamMutex.WaitOne();
            {
                // With a disk thread running, the archive is queued and its entries appear only
                // when a later lookup drains the cache.
                if (DiskReadThread.GetActiveThread() != null)
                {
                    ArchiveCache.PrestreamFile(filepath);
                }
                else
                {
                    // If there's no other thread running, don't queue up the request
                    // but just load it now
                    LoadArchiveSimple(filepath);
                }
            }
            // The mutex is held across the synchronous load, so a lookup on another thread waits
            // for the whole archive to be indexed.
            PrestreamMutex.ReleaseMutex();
        }

        private static byte[] LoadArchiveSimple(string filepath)
        {
            byte[] blob = null;

            try
            {
                using (var stream = new FileStream(filepath, FileMode.Open, FileAccess.Read))
                {
                    // process stream here because it's the same logic
                    // as a prestreamed archive
                    ProcessArchive(stream, filepath);
                } // closes fileStream
            }
            catch (Exception ex)
            {
                // A read failure is logged and swallowed; entries added before the failure remain
                // registered.
                Console.WriteLine("RawLoadFile: Error reading file '" + filepath + "'");
                Console.WriteLine(ex);
            }

            return blob;
        }

        private static void ProcessPrestreams(bool bWait)
        {
            MemoryStream prestreamStream = null;
            string prestreamPath = null;

            while (true)
            {
                // Drains every stream the read thread has finished, indexing each archive before
                // any lookup runs.
                ArchiveCache.ConsumeNextStream(out prestreamStream, out prestreamPath);
                if (prestreamStream != null)
                {
                    ProcessArchive(prestreamStream, prestreamPath);
                    continue;
                }
                else if (bWait && !ArchiveCache.IsEmpty())
                {
                    // wait for the other stream to finish loading
                    System.Threading.Thread.Sleep(0);
                    // With bWait, spins until every queued archive has been consumed, so a lookup
                    // never misses a file still loading.
                    continue;
                }
                else
                {
                    // not waiting and no streams to process, get outta here
                    break;
                }
            }
        }

        private static void ProcessArchive(Stream stream, string filepath)
        {
            string dataPath = GetGameDataPath();
            var pak = EasyPak.PakFile.Read(stream, filepath, false);
            foreach (var entry in pak.Entries)
            {
                string normalizedFilepath = RelativizeAndNormalizeFilepath(entry.Key, dataPath);
                // Dictionary.Add throws if two archives hold the same normalized path.
                PrestreamedArchiveEntries.Add(normalizedFilepath, entry.Value);
            }
        }

        // The filepath might be an absolute path, or it might be a relative path from the build
        // directory.  The format expected for PrestreamedArchiveEntries is everthing Pakfile
        // normalization does, plus a relative path from the Data folder of the build directory
        private static string RelativizeAndNormalizeFilepath(string filepath, string dataPath)
        {
            // Backouts are collapsed before stripping the data prefix so that "Data\\x\\..\\y"
            // matches the data folder.
            string result = CollapsePathBackouts(filepath);
            if (result.StartsWith(dataPath))
            {
                result = result.Substring(dataPath.Length);
            }

            // Removing the data prefix leaves a leading separator, which is dropped so keys are
            // folder-relative.
            if (result.StartsWith("/") || result.StartsWith("\\"))
            {
                result = result.Substring(1);
            }

            result = EasyPak.PakFile.FormatEntryFilename(result);
            // Lower-casing makes lookups case-insensitive, matching the Windows filesystem.
            result = result.ToLowerInvariant();
            return result;
        }

        private static Stream GetPreloadedStream(string filepath, bool bWait)
        {
            Stream result = null;

            PrestreamMutex.WaitOne();

            // Pending archives are indexed first so a file in a just-finished archive is found.
            ProcessPrestreams(bWait);

            string normalizedFilepath = RelativizeAndNormalizeFilepath(filepath, GetGameDataPath());
            EasyPak.PakEntry prestreamedWorkPakEntry;
            if (PrestreamedArchiveEntries.TryGetValue(normalizedFilepath, out prestreamedWorkPakEntry))
            {
                result = prestreamedWorkPakEntry.GetStream();
            }

            PrestreamMutex.ReleaseMutex();

            return result;
        }
        #endregion

        #region Other FilePath Utilities
        public static string RemoveExtension(string filename)
        {
            if (Path.HasExtension(filename))
            {
                // Only the last extension is removed: "a.tar.gz" becomes "a.tar".
                filename = filename.Remove(filename.Length - Path.GetExtension(filename).Length);
            }

            return filename;
        }

        public static string NormalizePathSeparators(string filename)
        {
            var wrk = filename;
            if ('/' != Path.DirectorySeparatorChar)
            {
                wrk = wrk.Replace('/', Path.DirectorySeparatorChar);
            }
            if ('\\' != Path.DirectorySeparatorChar)
            {
                wrk = wrk.Replace('\\', Path.DirectorySeparatorChar);
            }
            return wrk;
        }

        public static string CollapsePathBackouts(string filepath)
        {
            // Only the platform separator is recognised, so paths should pass through
            // NormalizePathSeparators first.
            string escapeSequence = ".." + Path.DirectorySeparatorChar;
            int escapeIndex = filepath.IndexOf(escapeSequence);
            while (escapeIndex >= 0)
            {
                // Work backwards to the previous "/"
                int startingPoint = escapeIndex;
                bool foundPreviousSeparator = false;
                // Walks back past the separator just before ".." to the one before the folder
                // being removed; e.g. "a\\b\\..\\c" becomes "a\\c".
                while (startingPoint > 0)
                {
                    if (filepath[startingPoint] == Path.DirectorySeparatorChar)
                    {
                        if (foundPreviousSeparator)
                        {
                            break;
                        }
                        foundPreviousSeparator = true;
                    }
                    --startingPoint;
                }

                // keep the separator that precedes the removed folder
                if (startingPoint < escapeIndex - 1 && filepath[startingPoint] == Path.DirectorySeparatorChar)
                {
                    ++startingPoint;
                }

                // Each pass removes one folder and its "..", then searches again until none
                // remain.
                filepath = filepath.Remove(startingPoint, (escapeIndex - startingPoint) + escapeSequence.Length);
                escapeIndex = filepath.IndexOf(escapeSequence);
            }
            return filepath;
        }

        #endregion

    }

    public class FileTimeComparer : GameWork.Types.TypeComparer<System.IO.FileInfo, System.IO.FileInfo>
    {
        public new int Compare(System.IO.FileInfo a, System.IO.FileInfo b)
        {
            // Negated so newer files sort first.
            return -1 * a.LastWriteTime.CompareTo(b.LastWriteTime);
        }
    }
}
