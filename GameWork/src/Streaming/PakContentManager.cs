using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using EasyPak;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace GameWork.Streaming
{
    // rudimentary pak file ContentManager, acquires streams to assets in PakFiles
    // Note: Due to the way the XNA framework's compiled Contant (.XNB) detects assets
    //       not in the current working directory (they are delimited by full paths),
    //       this Content Manager will always load the first asset that is by
    //       the specified name, regardless of which pak it is in!
    //(Important- we need to be able to find items in other weird locations, such as levels.)

    public class PakContentManager : ContentManager
    {
        private string pakFilePath;
        private EasyPak.PakFile pakFile;

        public string PakFilePath
        {
            get { return pakFilePath; }
        }

        public PakContentManager(IServiceProvider serviceProvider, String pakFilePath)
            : base(serviceProvider)
        {
            // Reads the whole pak index up front; a missing or unreadable file fails here in the
            // constructor.
            pakFile = PakFile.Read(pakFilePath);
            this.pakFilePath = pakFilePath;
        }

        public PakContentManager(IServiceProvider serviceProvider, PakFile pak)
            : base(serviceProvider)
        {
            pakFile = pak;
            pakFilePath = pak.PakFileName;
        }

        /// <summary>
        /// After this, every load or listing call throws until the manager is rebuilt; already
        /// opened streams are not touched.
        /// </summary>
        public void ReleasePakFile()
        {
            pakFile = null;
        }

        protected override Stream OpenStream(string assetName)
        {
            if (pakFile == null)
            {
                throw new NullReferenceException("Attempting to call OpenStream(\"" + assetName + "\") when pak file is released or not yet loaded");
            }

            string normalizedAssetName = assetName;
            // ContentManager passes names without extension, but pak entries are keyed with
            // ".xnb", so it is added to match.
            if (!normalizedAssetName.EndsWith(".xnb"))
            {
                normalizedAssetName += ".xnb";
            }

            PakEntry pe = pakFile[normalizedAssetName];
            if (pe == null)
            {
                string strError = "Failed to find asset '" + assetName + "' (" + normalizedAssetName + ") in pak file.";
                System.Console.WriteLine(strError);
                System.Console.WriteLine("     Asset name: " + assetName);
                System.Console.WriteLine("Normalized path: " + normalizedAssetName);
                System.Console.WriteLine("---------------------------------");
                System.Console.WriteLine("---------------------------------");
                System.Console.WriteLine("pak file dump");
                System.Console.WriteLine("---------------------------------");
                System.Console.WriteLine("---------------------------------");
                // Diagnostic dump of every key, marking entries that match by different
                // comparisons, to show why a lookup failed; the exception is still thrown
                // afterwards.
                foreach(KeyValuePair<string,PakEntry> pair in pakFile.Entries)
                {
                    System.Console.WriteLine(pair.Key + " -> " + pair.Value.FileName);
                    if (pair.Key == normalizedAssetName)
                    {
                        System.Console.WriteLine("herr?");
                    }
                    else if (pair.Key.Equals(normalizedAssetName))
                    {
                        System.Console.WriteLine("brerrr?");
                    }
                    else if (StringHelpers.AreStringsEqualIgnoreCase(pair.Key, normalizedAssetName, int.MaxValue))
                    {
                        System.Console.WriteLine("querrr?");
                    }
                }
                throw new Exception(strError);
            }

            return pe.GetStream();
        }

        /// <summary>
        /// Returns a list of assets contained within this pak file in the format used by the Content Manager:
        /// with .xnb removed.
        /// EG: test_DlgTree.xnb will be "test_DlgTree" not "test_DlgTree.xnb"
        /// </summary>
        /// <returns></returns>
        public string[] GetAssetNames()
        {
            if (pakFile == null)
            {
                throw new NullReferenceException("Attempting to call GetAssetNames() when pak file is released or not yet loaded");
            }

            List<string> assetNames = new List<string>();

            foreach (PakEntry entry in pakFile)
            {
                string assetName = entry.FileName;
                if (assetName.EndsWith(".xnb"))
                {
                    // Drops the four characters of ".xnb" so names can be passed straight to Load.
                    assetName = assetName.Remove(assetName.Length - 4, 4);
                }

                assetNames.Add(assetName);
            }

            return assetNames.ToArray();
        }

        /// <summary>
        /// Allows you to import an entire directory from a pak file at once.
        /// 
        /// One of the reasons I ask for pak files to be rebuilt is because
        /// Pak files have partial directory listings, ie: only the files contained
        /// in that particular Pak, but the directories still are listed as being unique.
        /// This means that, for example, Music/ contains 2 directories: /Songs/ and /Ambient/ and
        /// you can't actually call GetAssetNamesFromDirectory("Music/") in order to
        /// get a list that returns the files directly under Music/.
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        public string[] GetAssetNamesFromDirectory(string directory)
        {
            if (pakFile == null)
            {
                throw new NullReferenceException("Attempting to call GetAssetNamesFromDirectory(\"" + directory + "\") when pak file is released or not yet loaded");
            }

            List<string> assetNames = new List<string>();

            foreach (PakEntry entry in pakFile)
            {
                string assetName = entry.FileName;
                if (assetName.EndsWith(".xnb"))
                {
                    assetName = assetName.Remove(assetName.Length - 4, 4);
                }

                // Entry names use backslashes while the directory argument is expected with
                // forward slashes and a trailing one, e.g. "Music/"; only files directly in that
                // directory match.
                string[] tokens = assetName.Split('\\');

                string testDir = "";
                for (int i = 0; i < tokens.Length - 1; i++)
                {
                    testDir += tokens[i] + @"/";
                }

                if (testDir == directory)
                {
                    assetNames.Add(assetName);
                }
            }

            return assetNames.ToArray();
        }

        // manually retrieve the stream to a non-XNA asset, e.g. level info
        // NOTE: asset must be added to windows project with Copy to Output Directory set to "Never"
        public Stream GetFileStream(string filename)
        {
            if(pakFile == null)
            {
                throw new NullReferenceException("Attempting to call GetFileStream(\"" + filename + "\") when pak file is released or not yet loaded");
            }

            // Looked up by the exact name given, with no ".xnb" added, so non-XNB files can be
            // fetched.
            PakEntry pe = pakFile[filename];
            if (pe == null)
            {
                throw new Exception("Failed to find asset '" + filename + "' in pak file.");
            }
            return pe.GetStream();
        }
    }
}
