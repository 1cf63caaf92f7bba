// Part of the XNA Framework stand-in (stubs/Xna, see README.md): reads the .xnb container (header
// "XNB", platform, version 5, flags, size; the type reader list; the shared resource count; the asset;
// then the shared resources) and the values inside it.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Content
{
    public sealed class ContentReader : BinaryReader
    {
        private readonly ContentManager contentManager;
        private readonly string assetName;
        private readonly Action<IDisposable> recordDisposableObject;
        private ContentTypeReader[] typeReaders;
        private List<KeyValuePair<int, Action<object>>> sharedResourceFixups = new List<KeyValuePair<int, Action<object>>>();
        private GraphicsDevice graphicsDevice;

        private ContentReader(ContentManager contentManager, Stream input, string assetName, Action<IDisposable> recordDisposableObject)
            : base(input)
        {
            this.contentManager = contentManager;
            this.assetName = assetName;
            this.recordDisposableObject = recordDisposableObject;
        }

        public ContentManager ContentManager { get { return contentManager; } }
        public string AssetName { get { return assetName; } }

        internal GraphicsDevice GraphicsDevice
        {
            get
            {
                if (graphicsDevice == null)
                {
                    IGraphicsDeviceService service = contentManager.ServiceProvider.GetService(typeof(IGraphicsDeviceService)) as IGraphicsDeviceService;
                    if (service == null)
                        throw new ContentLoadException("Error loading \"" + assetName + "\". No IGraphicsDeviceService in the content manager's services.");
                    graphicsDevice = service.GraphicsDevice;
                }
                return graphicsDevice;
            }
        }

        internal static ContentReader Create(ContentManager manager, Stream stream, string assetName, Action<IDisposable> recordDisposableObject)
        {
            BinaryReader header = new BinaryReader(stream);
            byte[] magic = header.ReadBytes(3);
            if (magic.Length != 3 || magic[0] != 'X' || magic[1] != 'N' || magic[2] != 'B')
                throw new ContentLoadException("Error loading \"" + assetName + "\". The file is not an .xnb file.");
            header.ReadByte(); // target platform
            byte version = header.ReadByte();
            if (version != 5 && version != 4)
                throw new ContentLoadException("Error loading \"" + assetName + "\". Unsupported .xnb version " + version + ".");
            byte flags = header.ReadByte();
            // Both high flag bits are rejected, so a compressed file stops here with a
            // ContentLoadException. XNA itself decompresses .xnb files whose flags mark them as
            // compressed.
            if ((flags & 0xC0) != 0)
                throw new ContentLoadException("Error loading \"" + assetName + "\". Compressed .xnb files are not supported; build content uncompressed.");
            header.ReadUInt32(); // file size
            return new ContentReader(manager, stream, assetName, recordDisposableObject);
        }

        internal object ReadAsset<T>()
        {
            int readerCount = Read7BitEncodedInt();
            typeReaders = new ContentTypeReader[readerCount];
            for (int i = 0; i < readerCount; i++)
            {
                string readerName = ReadString();
                ReadInt32(); // reader version
                typeReaders[i] = ContentTypeReaderManager.CreateReader(readerName);
            }
            ContentTypeReaderManager manager = new ContentTypeReaderManager(typeReaders);
            foreach (ContentTypeReader reader in typeReaders)
                reader.Initialize(manager);
            int sharedResourceCount = Read7BitEncodedInt();
            object asset = ReadObject<object>();
            for (int i = 0; i < sharedResourceCount; i++)
            {
                object resource = ReadObject<object>();
                foreach (KeyValuePair<int, Action<object>> fixup in sharedResourceFixups)
                    if (fixup.Key == i)
                        fixup.Value(resource);
            }
            return asset;
        }

        internal void RecordDisposable(object value)
        {
            IDisposable disposable = value as IDisposable;
            if (disposable != null && recordDisposableObject != null)
                recordDisposableObject(disposable);
        }

        /// <summary>Reads a type reader index (0: null) and the object that reader reads.</summary>
        public T ReadObject<T>()
        {
            return ReadObject(default(T));
        }

        public T ReadObject<T>(T existingInstance)
        {
            int index = Read7BitEncodedInt();
            if (index == 0)
                return default(T);
            if (index > typeReaders.Length)
                throw new ContentLoadException("Error loading \"" + assetName + "\". Incorrect type reader index found.");
            return InvokeReader(typeReaders[index - 1], existingInstance);
        }

        /// <summary>Reads with a known reader: value types are stored bare, other objects with their reader index.</summary>
        public T ReadObject<T>(ContentTypeReader typeReader)
        {
            return ReadObject(typeReader, default(T));
        }

        public T ReadObject<T>(ContentTypeReader typeReader, T existingInstance)
        {
            if (!typeReader.TargetType.IsValueType)
                return ReadObject(existingInstance);
            return InvokeReader(typeReader, existingInstance);
        }

        public T ReadRawObject<T>()
        {
            return ReadRawObject(default(T));
        }

        public T ReadRawObject<T>(T existingInstance)
        {
            return InvokeReader(ContentTypeReaderManager.Find(typeReaders, typeof(T)), existingInstance);
        }

        private T InvokeReader<T>(ContentTypeReader reader, T existingInstance)
        {
            object result = reader.Read(this, existingInstance);
            RecordDisposable(result);
            return (T)result;
        }

        /// <summary>Reads a shared resource index (0: none); the fixup runs once the resource is read at the end of the file.</summary>
        public void ReadSharedResource<T>(Action<T> fixup)
        {
            int index = Read7BitEncodedInt();
            if (index > 0)
                sharedResourceFixups.Add(new KeyValuePair<int, Action<object>>(index - 1, value => fixup((T)value)));
        }

        /// <summary>Reads the name of another asset (relative to this one) and loads it through the same content manager.</summary>
        public T ReadExternalReference<T>()
        {
            string name = ReadString();
            if (string.IsNullOrEmpty(name))
                return default(T);
            string directory = Path.GetDirectoryName(assetName.Replace('\\', '/')) ?? string.Empty;
            List<string> parts = new List<string>();
            foreach (string part in (directory + "/" + name.Replace('\\', '/')).Split('/'))
            {
                if (part.Length == 0 || part == ".")
                    continue;
                if (part == ".." && parts.Count > 0 && parts[parts.Count - 1] != "..")
                    parts.RemoveAt(parts.Count - 1);
                else
                    parts.Add(part);
            }
            // Joined with backslashes as XNA does on Windows (pak entries are keyed that way); OpenStream maps them.
            return contentManager.Load<T>(string.Join("\\", parts.ToArray()));
        }

        public new int Read7BitEncodedInt()
        {
            return base.Read7BitEncodedInt();
        }

        public Vector2 ReadVector2()
        {
            return new Vector2(ReadSingle(), ReadSingle());
        }

        public Vector3 ReadVector3()
        {
            float x = ReadSingle(), y = ReadSingle(), z = ReadSingle();
            return new Vector3(x, y, z);
        }

        public Vector4 ReadVector4()
        {
            float x = ReadSingle(), y = ReadSingle(), z = ReadSingle(), w = ReadSingle();
            return new Vector4(x, y, z, w);
        }

        public Quaternion ReadQuaternion()
        {
            Quaternion q = new Quaternion();
            q.X = ReadSingle();
            q.Y = ReadSingle();
            q.Z = ReadSingle();
            q.W = ReadSingle();
            return q;
        }

        public Matrix ReadMatrix()
        {
            Matrix m = new Matrix();
            m.M11 = ReadSingle(); m.M12 = ReadSingle(); m.M13 = ReadSingle(); m.M14 = ReadSingle();
            m.M21 = ReadSingle(); m.M22 = ReadSingle(); m.M23 = ReadSingle(); m.M24 = ReadSingle();
            m.M31 = ReadSingle(); m.M32 = ReadSingle(); m.M33 = ReadSingle(); m.M34 = ReadSingle();
            m.M41 = ReadSingle(); m.M42 = ReadSingle(); m.M43 = ReadSingle(); m.M44 = ReadSingle();
            return m;
        }

        public Color ReadColor()
        {
            Color c = new Color();
            c.R = ReadByte();
            c.G = ReadByte();
            c.B = ReadByte();
            c.A = ReadByte();
            return c;
        }
    }
}
