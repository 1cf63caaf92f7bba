/*
 * Resolves an arena file name to a path under the game data "Arena/" folder, picks a binary or
 * text DiskSerializer by its extension, and returns the loaded Arena. It returns null when the
 * extension is neither ".inv" nor ".txt". The generic LoadArena overload does the reading; this
 * method only normalizes the path, checks that the file opens, and renames the result after its
 * file.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using GameWork;
using GameWork.Serialization;

namespace Inversion2D
{
    public static partial class ArenaSaveLoad
    {
        /// <summary>
        /// Pairs an arena loaded by the generic LoadArena with the serializer that read it.
        /// </summary>
        public struct ArenaSerializationInfo
        {
            public Arena LoadedArena;
            public DiskSerializer Serializer;

            public ArenaSerializationInfo( Arena arena, DiskSerializer serializer )
            {
                LoadedArena = arena;
                Serializer = serializer;
            }
        }

        public static Arena LoadArena(string filename, bool bAllowContentUnloading)
        {
            string arenaFolder = System.IO.Path.Combine(FileHelpers.GetGameDataPath(), "Arena/");

            // Every "../" is replaced by the arena folder, and a path that still has no root is
            // combined with it; e.g. "Dojo" becomes "<arena folder>/Dojo.inv" and is read as
            // binary.
            filename = filename.Replace("../", arenaFolder);
            if (System.IO.Path.GetPathRoot(filename).Length == 0)
            {
                filename = System.IO.Path.Combine(arenaFolder, filename);
            }

            if (System.IO.Path.GetExtension(filename).Length == 0)
            {
                filename += ".inv";
            }

            // With FileMode.Open the constructor throws if the file is absent or unreadable, so a
            // bad name fails here before any deserializing; the stream is then closed at once.
            System.IO.FileStream path = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            if (path == null) { Console.WriteLine("Could not open file " + filename); return null; }
            path.Dispose();

            ArenaSerializationInfo arenaInfo = new ArenaSerializationInfo(null, null);

            // Check for binary or text serializer.
            if (filename.EndsWith(".inv"))
            {
                arenaInfo = LoadArena<DiskBinarySerializer>(filename, bAllowContentUnloading);
            }
            else if (filename.EndsWith(".txt"))
            {
                arenaInfo = LoadArena<DiskTextSerializer>(filename, bAllowContentUnloading);
            }

            // Ensure the arena name is updated.
            if (null != arenaInfo.LoadedArena && !filename.Contains("_autosave"))
            {
                // Autosave files keep the name stored inside the file.
                arenaInfo.LoadedArena.Name = Path.GetFileNameWithoutExtension(filename);
            }
            
            // Mark an opportunity here to release as many unused resources we may have loaded in.
            GC.Collect();
           
            return arenaInfo.LoadedArena;
        }
    }
}
