using System;
using System.Collections;
using System.Collections.Generic;
using GameWork.Threading;
using Microsoft.Xna.Framework.Graphics;

namespace GameWork.Graphics
{
    /// <summary>
    ///   A class that stores a and keeps track of a globally accessable resource of a given type.
    ///   Ultimately this type is to store materials, textures, fonts, and surfaces.  
    ///   Its loosely based on the Singleton design pattern in so far as they all basically the same
    ///   signature.  On a lookup request, if the named resource exists, it is returned, otherwise
    ///   the default resource is returned.
    ///   
    ///   Is Thread Safe - allows single writers and multiple readers
    /// </summary>
    public class GraphicsResourceManager<T> where T : class, IDisposable
    {
        public static GraphicsDevice Device;
        public static T DefaultResource;
        public static bool bInitialized = false;
        static System.Collections.Hashtable ResourceHash;
        static MultiReadSingleWriteController ResourceHashAccessController;

        /// <summary>
        /// Calling this before Initialize fails because the controller and hash are still null. A
        /// null, empty or whitespace name returns the default resource without a message.
        /// </summary>
        public static T Get(string name)
        {
            ResourceHashAccessController.BeginRead();
            T resource = null;

            // Names are checked before the hash lookup because Hashtable rejects a null key.
            bool bNameEmpty = string.IsNullOrWhiteSpace(name);
            if (!bNameEmpty && ResourceHash.ContainsKey(name))
            {
                resource = (T)ResourceHash[name];
            }
            else
            {
                // The message is printed only when a real name misses and a default exists.
                // Otherwise the default, which may be null, is returned silently.
                if (!bNameEmpty && null != DefaultResource)
                {
                    string msg = "Could not find resource " + name + ". Using default " + ((DefaultResource != null) ? DefaultResource.ToString() : "null resource");
                    System.Console.WriteLine(msg);
                }
                resource = DefaultResource;
            }

            ResourceHashAccessController.FinishRead();
            return resource;
        }

        /// <summary>
        /// Sets a resource for an identifier.  If the resource is already set, the resource is
        /// replaced with the new one.
        /// </summary>
        public static void Set(string name, T resource)
        {
            // Passing null removes the entry, so later Gets fall back to the default. The manager
            // does not dispose replaced or removed resources.
            ResourceHashAccessController.BeginWrite(resource);
            if (null != resource)
            {
                ResourceHash[name] = resource;
            }
            else
            {
                ResourceHash.Remove(name);
            }
            ResourceHashAccessController.FinishWrite(resource);
        }
        /// <summary>
        /// Initialize the statics.
        /// </summary>
        /// <param name="device">The GraphicsDevice all the resources will be created with.</param>
        /// <param name="defaultResource">The resource returned when a named resource is not found.</param>
        public static bool Initialize(GraphicsDevice device, T defaultResource)
        {
            // Calling this again drops every stored resource, because a new hash and controller
            // replace the old ones without locking.
            Device = device;
            // The hash starts with room for 2048 entries to avoid early regrowth.
            ResourceHash = new Hashtable(2048);
            ResourceHashAccessController = new MultiReadSingleWriteController(false);
            DefaultResource = defaultResource;
            bInitialized = true;
            return true;
        }
    }
}
