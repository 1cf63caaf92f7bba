// Part of the XNA Framework stand-in (stubs/Xna, see README.md): type readers, and the manager that
// makes them from the reader names in an .xnb file (MonoGame/XNA names map to the readers here, other
// names to types of the loaded assemblies, e.g. the game's own readers).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Microsoft.Xna.Framework.Content
{
    public abstract class ContentTypeReader
    {
        private readonly Type targetType;

        protected ContentTypeReader(Type targetType)
        {
            this.targetType = targetType;
        }

        public Type TargetType { get { return targetType; } }

        public virtual int TypeVersion { get { return 0; } }

        protected internal virtual void Initialize(ContentTypeReaderManager manager) { }

        protected internal abstract object Read(ContentReader input, object existingInstance);
    }

    public abstract class ContentTypeReader<T> : ContentTypeReader
    {
        protected ContentTypeReader()
            : base(typeof(T))
        {
        }

        protected internal override object Read(ContentReader input, object existingInstance)
        {
            return Read(input, existingInstance == null ? default(T) : (T)existingInstance);
        }

        protected internal abstract T Read(ContentReader input, T existingInstance);
    }

    public sealed class ContentTypeReaderManager
    {
        private static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();
        private readonly List<ContentTypeReader> readers;

        internal ContentTypeReaderManager(ContentTypeReader[] fileReaders)
        {
            readers = new List<ContentTypeReader>(fileReaders);
        }

        /// <summary>The file's reader for a type, else a built-in one (made once per file).</summary>
        public ContentTypeReader GetTypeReader(Type targetType)
        {
            foreach (ContentTypeReader reader in readers)
                if (reader.TargetType == targetType)
                    return reader;
            ContentTypeReader made = (ContentTypeReader)Activator.CreateInstance(BuiltInReaderFor(targetType), true);
            readers.Add(made);
            made.Initialize(this);
            return made;
        }

        internal static ContentTypeReader Find(ContentTypeReader[] readers, Type targetType)
        {
            foreach (ContentTypeReader reader in readers)
                if (reader.TargetType == targetType)
                    return reader;
            throw new ContentLoadException("No type reader for " + targetType + " in the file.");
        }

        private static Type BuiltInReaderFor(Type type)
        {
            if (type.IsArray)
                return typeof(ArrayReader<>).MakeGenericType(type.GetElementType());
            if (type.IsEnum)
                return typeof(EnumReader<>).MakeGenericType(type);
            if (type.IsGenericType)
            {
                Type definition = type.GetGenericTypeDefinition();
                if (definition == typeof(List<>))
                    return typeof(ListReader<>).MakeGenericType(type.GetGenericArguments());
                if (definition == typeof(Dictionary<,>))
                    return typeof(DictionaryReader<,>).MakeGenericType(type.GetGenericArguments());
                if (definition == typeof(Nullable<>))
                    return typeof(NullableReader<>).MakeGenericType(type.GetGenericArguments());
            }
            foreach (Type candidate in typeof(ContentTypeReaderManager).Assembly.GetTypes())
            {
                if (candidate.IsAbstract || candidate.IsGenericTypeDefinition || candidate.Namespace != typeof(ContentTypeReaderManager).Namespace)
                    continue;
                Type baseType = candidate.BaseType;
                if (baseType != null && baseType.IsGenericType && baseType.GetGenericTypeDefinition() == typeof(ContentTypeReader<>) && baseType.GetGenericArguments()[0] == type)
                    return candidate;
            }
            return typeof(ReflectiveReader<>).MakeGenericType(type);
        }

        /// <summary>Makes the reader an .xnb names, e.g.
        /// "Microsoft.Xna.Framework.Content.ListReader`1[[System.Int32, mscorlib]]" or "Game.FooReader, GameAssembly".</summary>
        internal static ContentTypeReader CreateReader(string readerName)
        {
            Type type = ResolveTypeName(readerName);
            if (type == null || !typeof(ContentTypeReader).IsAssignableFrom(type))
                throw new ContentLoadException("Could not find ContentTypeReader Type. Please ensure the name of the Assembly that contains the Type matches the assembly in the full type name: " + readerName);
            return (ContentTypeReader)Activator.CreateInstance(type, true);
        }

        internal static Type ResolveTypeName(string name)
        {
            int pos = 0;
            return ParseType(name, ref pos);
        }

        /// <summary>Parses "Full.Name`n[[Arg, Assembly],[Arg, Assembly]][], Assembly, Version=..." from pos; the assembly part is ignored.</summary>
        private static Type ParseType(string s, ref int pos)
        {
            int start = pos;
            while (pos < s.Length && s[pos] != '[' && s[pos] != ',' && s[pos] != ']')
                pos++;
            string fullName = s.Substring(start, pos - start).Trim();
            List<Type> arguments = new List<Type>();
            if (pos + 1 < s.Length && s[pos] == '[' && s[pos + 1] == '[')
            {
                pos++;
                while (pos < s.Length && s[pos] == '[')
                {
                    pos++;
                    Type argument = ParseType(s, ref pos);
                    SkipAssemblyName(s, ref pos);
                    pos++; // ']'
                    arguments.Add(argument);
                    if (pos < s.Length && s[pos] == ',')
                        pos++;
                }
                pos++; // ']'
            }
            int arrayRank = 0;
            while (pos + 1 < s.Length && s[pos] == '[' && s[pos + 1] == ']')
            {
                arrayRank++;
                pos += 2;
            }
            Type type = FindType(fullName);
            if (type == null || arguments.Contains(null))
                return null;
            if (arguments.Count > 0)
                type = type.MakeGenericType(arguments.ToArray());
            for (int i = 0; i < arrayRank; i++)
                type = type.MakeArrayType();
            return type;
        }

        private static void SkipAssemblyName(string s, ref int pos)
        {
            while (pos < s.Length && s[pos] != ']')
                pos++;
        }

        private static Type FindType(string fullName)
        {
            lock (typeCache)
            {
                Type type;
                if (typeCache.TryGetValue(fullName, out type))
                    return type;
                // Only the bare full name is looked up: first in this assembly, then through
                // Type.GetType, then in the assemblies already loaded. An assembly that is not
                // loaded yet is never searched. XNA instead resolves the full assembly-qualified
                // reader name.
                type = typeof(ContentTypeReaderManager).Assembly.GetType(fullName, false) ?? Type.GetType(fullName, false);
                if (type == null)
                {
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        type = assembly.GetType(fullName, false);
                        if (type != null)
                            break;
                    }
                }
                if (type != null)
                    typeCache[fullName] = type;
                return type;
            }
        }
    }
}
