using System;
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using GameWork.Input;
using GameWork.Serialization;

namespace GameWork
{
	/// <summary>
	/// A type of GameAsset for writing PC-specific configuration settings for the Software
	/// You should have one of these for each individual regular config file (same
	/// functionality as Ini files).
	/// </summary>
	public abstract class ConfigSettings : GameAsset
	{
        #region static constructors
        /// <summary>
        /// Load in an existing configs of the given type (static singleton).  
        /// </summary>
        /// <typeparam name="T">The derived type of GameAsset that reps the data in the config file</typeparam>
        /// <param name="filename">The name of the config file to use.</param>
        /// <returns>The GameAsset representing the loaded config data</returns>
        public static T LoadConfig<T>( string filename ) 
            where T : GameAsset
        {
            // Passing null means a missing file returns null, and so does a failed read.
            return SerializeConfig<T>(null, filename, false);
        }

        /// <summary>
        /// Write out the given config of the given type.  
        /// </summary>
        /// <typeparam name="T">The derived type of GameAsset that rep's the data in the config file</typeparam>
        /// <param name="filename">The name of the config file to use.</param>
        /// <returns>The GameAsset representing the written config data</returns>
        public static T WriteConfig<T>( T config, string filename ) 
            where T : GameAsset
        {
            return SerializeConfig<T>( config,  filename, true);
        }

        /// <summary>
        /// Serialize the config file (default constructor of T is used for writing config)
        /// </summary>
        /// <typeparam name="T">The derived type of this class</typeparam>
        /// <param name="filename"></param>
        /// <param name="config"></param>
        /// <param name="bWrite"></param>
        /// <returns></returns>
        public static T SerializeConfig<T>( T config, string filename, bool bWrite ) 
            where T : GameAsset
        {
            // If reading the config and the config file doesn't exist, early out.
            if (!bWrite && !File.Exists(filename))
                return config; 

            FileStream fs = null;
            try
            {
                // Make sure directory exists
                var directory = Path.GetDirectoryName( filename );
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Tmp directory for timeouts/crash issue
                string tmpName = null;
                string filenameStr = filename;
                if (bWrite)
                {
                    tmpName = filename + ".tmp";
                    fs = File.Open( tmpName, bWrite ? FileMode.Create : FileMode.Open );

                    // Write out the asset path
                    config.AssetPath = filenameStr;
                }
                else
                {
                    fs = File.OpenRead( filename );
                }

                // Read/write xml
                var xs = new XmlSerializer(fs, !bWrite);
                // On a write, the serializer hands back the object it wrote. On a read, it hands
                // back a newly built instance.
                T result = (T)xs.Serialize(config, true);

                xs.PostLoad();
                xs.Close();

                fs.Close();
                fs = null;

                // The file is replaced only after the temp stream has been closed. Between the
                // delete and the move, only the ".tmp" file exists.
                if (bWrite)
                {
                    File.Delete(filename);
                    File.Move( tmpName, filename );
                }


                // Write out the asset path
                result.AssetPath = filenameStr;
                config = result;

                Console.WriteLine(string.Format("Successfully {0} config file '{1}'", bWrite ? "wrote" : "read", filename));
            }

            catch( System.Exception e )
            {
                Console.WriteLine( "Error serializing config file '" + filename + "'" );
                Console.WriteLine( e );
            }
            finally
            {
                if (fs != null)
                    fs.Dispose();
            }

            return config;
        }
        #endregion

        #region saving config files

        /// <summary>
        /// Always returns a new SaveData. forWriting has no effect.
        /// </summary>
        public static SaveData GetSaveMount(bool forWriting)
        {
            return new SaveData();
        }
        #endregion
    }
}
