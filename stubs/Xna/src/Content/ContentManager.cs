// Part of the XNA Framework stand-in (stubs/Xna, see README.md): loads .xnb files (the uncompressed
// container that XNA 4.0 and mgcb write) through the virtual OpenStream, caches them by name, and
// builds each object with the ContentTypeReaders the file names.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Xna.Framework.Content
{
    public class ContentLoadException : Exception
    {
        public ContentLoadException() { }
        public ContentLoadException(string message) : base(message) { }
        public ContentLoadException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Unlike XNA's attribute, this one has no settings such as ElementName, Optional or
    /// SharedResource, so ReflectiveReader only checks whether it is present.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ContentSerializerAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ContentSerializerIgnoreAttribute : Attribute
    {
    }

    public class ContentManager : IDisposable
    {
        private readonly IServiceProvider serviceProvider;
        private readonly Dictionary<string, object> loadedAssets = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly List<IDisposable> disposableAssets = new List<IDisposable>();
        private string rootDirectory = string.Empty;

        public ContentManager(IServiceProvider serviceProvider)
            : this(serviceProvider, string.Empty)
        {
        }

        public ContentManager(IServiceProvider serviceProvider, string rootDirectory)
        {
            if (serviceProvider == null)
                throw new ArgumentNullException("serviceProvider");
            if (rootDirectory == null)
                throw new ArgumentNullException("rootDirectory");
            this.serviceProvider = serviceProvider;
            this.rootDirectory = rootDirectory;
        }

        public IServiceProvider ServiceProvider { get { return serviceProvider; } }

        public string RootDirectory
        {
            get { return rootDirectory; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                rootDirectory = value;
            }
        }

        /// <summary>Loads an asset once; later loads of the same name return the same object.</summary>
        public virtual T Load<T>(string assetName)
        {
            // No disposed state is kept, so Load still works after Dispose, whereas XNA's
            // ContentManager throws ObjectDisposedException.
            if (string.IsNullOrEmpty(assetName))
                throw new ArgumentNullException("assetName");
            string key = assetName.Replace('\\', '/');
            object asset;
            lock (loadedAssets)
            {
                if (loadedAssets.TryGetValue(key, out asset))
                {
                    if (!(asset is T))
                        throw new ContentLoadException("Error loading \"" + assetName + "\". The asset was loaded before as " + asset.GetType() + ", not " + typeof(T) + ".");
                    return (T)asset;
                }
            }
            T result = ReadAsset<T>(assetName, null);
            lock (loadedAssets)
                loadedAssets[key] = result;
            return result;
        }

        /// <summary>Opens "RootDirectory/assetName.xnb" (a relative root is under the program's folder).</summary>
        protected virtual Stream OpenStream(string assetName)
        {
            // Reads straight from the file system, relative to the program's folder, whereas XNA
            // opens content through TitleContainer.OpenStream.
            string path = Path.Combine(rootDirectory, assetName + ".xnb").Replace('\\', '/');
            if (!Path.IsPathRooted(path))
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            try
            {
                return File.OpenRead(path);
            }
            catch (FileNotFoundException e)
            {
                throw new ContentLoadException("Error loading \"" + assetName + "\". File not found.", e);
            }
            catch (DirectoryNotFoundException e)
            {
                throw new ContentLoadException("Error loading \"" + assetName + "\". File not found.", e);
            }
        }

        protected T ReadAsset<T>(string assetName, Action<IDisposable> recordDisposableObject)
        {
            if (string.IsNullOrEmpty(assetName))
                throw new ArgumentNullException("assetName");
            Stream stream;
            try
            {
                stream = OpenStream(assetName);
            }
            catch (ContentLoadException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new ContentLoadException("Error loading \"" + assetName + "\". " + e.Message, e);
            }
            if (stream == null)
                throw new ContentLoadException("Error loading \"" + assetName + "\". OpenStream returned no stream.");
            using (stream)
            {
                ContentReader reader = ContentReader.Create(this, stream, assetName, recordDisposableObject ?? RecordDisposable);
                object result = reader.ReadAsset<T>();
                if (!(result is T))
                    throw new ContentLoadException("Error loading \"" + assetName + "\". The file holds " + (result == null ? "null" : result.GetType().ToString()) + ", not " + typeof(T) + ".");
                return (T)result;
            }
        }

        private void RecordDisposable(IDisposable disposable)
        {
            lock (loadedAssets)
                if (!disposableAssets.Contains(disposable))
                    disposableAssets.Add(disposable);
        }

        /// <summary>Disposes everything this manager loaded and forgets it.</summary>
        public virtual void Unload()
        {
            lock (loadedAssets)
            {
                foreach (IDisposable disposable in disposableAssets)
                    disposable.Dispose();
                disposableAssets.Clear();
                loadedAssets.Clear();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                Unload();
        }
    }
}
