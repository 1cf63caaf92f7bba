using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

using System.Runtime.CompilerServices;

using System.Windows.Forms; 

using Microsoft.Xna.Framework;

namespace GameWork
{
/// <summary>
/// 通过反射获取类型
/// </summary>
public class TypeHelpers
{
    #region Static Members

    /// <summary>
    /// 游戏程序集的命名空间
    /// </summary>
    private static string GameNamespace;

    /// <summary>
    /// 当前程序集的命名空间
    /// </summary>
    private static string ProcNamespace;

    /// <summary>
    /// 保存游戏程序集
    /// </summary>
    private static Assembly GameAssembly = null;
    /// <summary>
    /// 保存游戏代码程序集
    /// </summary>
    private static Assembly GameCodeAssembly = null;

    /// <summary>
    /// 保存当前执行的程序集
    /// </summary>
    private static Assembly ProcAssembly = null;

    #region IDGen
    /// <summary>
    /// Hands out stable per-object IDs; the generator holds a strong reference to every object
    /// passed to GetID, so those objects stay alive for its lifetime.
    /// </summary>
    private static ObjectIDGenerator IDGen = new ObjectIDGenerator();
    #endregion //IDGen
    #endregion //Static Members


    #region Game/Types related


    /// <summary>
    /// Creates a new globally unique identifier
    /// </summary>
    /// <returns></returns>
    public static Guid CreateGuid()
    {
        return Guid.NewGuid();
    }   



    /// <summary>
    /// The same object always maps to the same ID, and the first object seen gets 1. bFirst reports
    /// whether this call assigned a new ID and is discarded here.
    /// </summary>
    public static long GetID(object obj)
    {
        bool bFirst;
        return IDGen.GetId(obj, out bFirst);
    }


    // Is the type integral or a simple primitive that can not be serialized through object writing
    public static bool IsElementaryType(Type type)
    {
        // Enums count as elementary whatever their underlying type. string, the XNA math types and
        // Color are listed alongside the primitives, so callers write them as plain values and not
        // as object graphs.
        return 
               type.IsEnum 
            || typeof(Boolean) == type 
            || typeof(Byte) == type 
            || typeof(Char) == type
            || typeof(Int16) == type
            || typeof(UInt16) == type
            || typeof(Int32) == type
            || typeof(UInt32) == type
            || typeof(Int64) == type
            || typeof(UInt64) == type
            || typeof(float) == type
            || typeof(double) == type
            || typeof(Vector2) == type
            || typeof(Vector3) == type
            || typeof(Vector4) == type
            || typeof(Quaternion) == type
            || typeof(Matrix) == type
            || typeof(string) == type
            || typeof(Color) == type
            ;
    }


    /// <summary>
    /// Finds a type by its string name. Name should be a fully qualified type name (ie, potentially includes namespaces)
    /// </summary>
    /// <param name="name"></param>
    /// <returns>Reflected type, or NULL if it could not be found</returns>
    public static System.Type FindType(string name)
    {
        // Lookup order matters. The first match wins, so a short name found in an engine namespace
        // hides a game type of the same name. Type.GetType calls here ignore case, but
        // Assembly.GetType(string) calls without the flag are case-sensitive. The result is null
        // if nothing matches.
        Type theType;

        // Don't use namespace prefix here since we're trying to find engine classes (that's why we call System.Type.GetType() instead of GetType())
        theType = System.Type.GetType(name, false, true);
        if (null != theType)
        {
            return theType;
        }
        // Might be a game class or its members...
        theType = System.Type.GetType("GameWork." + name, false, true);
        if (null != theType)
        {
            return theType;
        }

        #region (Add more of our engine namespaces, as needed) 
        // Each engine sub-namespace is tried in turn. A type in a namespace not listed here is
        // only found by its fully qualified name.
        theType = System.Type.GetType("GameWork.Animation." + name, false, true);
        if (null != theType)
        {
            return theType;
        }
        theType = System.Type.GetType("GameWork.Audio." + name, false, true);
        if (null != theType)
        {
            return theType;
        }
        theType = System.Type.GetType("GameWork.UI." + name, false, true);
        if (null != theType)
        {
            return theType;
        }
        theType = System.Type.GetType("GameWork.Types." + name, false, true);
        if (null != theType)
        {
            return theType;
        }
        theType = System.Type.GetType("GameWork.Input." + name, false, true);
        if (null != theType)
        {
            return theType;
        }
        theType = System.Type.GetType("GameWork.Collision." + name, false, true);
        if (null != theType)
        {
            return theType;
        }
        theType = System.Type.GetType("GameWork.NetWork." + name, false, true);
        if (null != theType)
        {
            return theType;
        }
        
        theType = System.Type.GetType("GameWork.Math." + name, false, true);
        if (null != theType)
        {
            return theType;
        }
        #endregion //(add more of our engine namespaces...)
        
        
        #region Try the game assemblies, if they have already been loaded...

        // Attempt with game assembly...
        if (null != GameAssembly)
        {

            // Try with the class name *alone*...
            theType = GameAssembly.GetType(name);
            if (null != theType)
            {
                return theType;
            }

            // GameNamespace is prefixed as it stands. If it is null the string becomes ".Name",
            // which matches nothing.
            theType = GameAssembly.GetType(GameNamespace + "." + name, false);
            if (null != theType)
            {
                return theType;
            }

            theType = GameAssembly.GetType(GameNamespace + ".UI." + name, false);
            if (null != theType)
            {
                return theType;
            }

            theType = GameAssembly.GetType(GameNamespace + ".Types." + name, false);
            if (null != theType)
            {
                return theType;
            }


            theType = GameAssembly.GetType(GameNamespace + ".GameObjects." + name, false);
            if (null != theType)
            {
                return theType;
            }
        }

        // Attempt with game code assembly
        if (null != GameCodeAssembly)
        {
        theType = GameCodeAssembly.GetType(name);
        if (null != theType)
        {
            return theType;
        }

        theType = GameCodeAssembly.GetType(GameNamespace + "." + name, false);
        if (null != theType)
        {
            return theType;
        }

        theType = GameCodeAssembly.GetType(GameNamespace + ".UI." + name, false);
        if (null != theType)
        {
            return theType;
        }

        theType = GameCodeAssembly.GetType(GameNamespace + ".Types." + name, false);
        if (null != theType)
        {
            return theType;
        }

        theType = GameCodeAssembly.GetType(GameNamespace + ".GameObjects." + name, false);
        if (null != theType)
        {
            return theType;
        }
        }

        #endregion //(try the game assemblies)


        #region Attempt assuming its part of the game
        // Try the currently executing assembly next
        Assembly ThisAssembly = Assembly.GetExecutingAssembly();
        // The assembly's simple name is used as a namespace root. For example, assembly "GameWork"
        // gives "GameWork.UI.Foo".
        string thisName = ThisAssembly.GetName().Name;

        // Try with just the class name itself...
        theType = ThisAssembly.GetType(name);
        if (null != theType)
        {
            return theType;
        }

        // Try prepending class name with assembly namespace
        theType = ThisAssembly.GetType(thisName + "." + name, false);
        if (null != theType)
        {
            return theType;
        }

        theType = ThisAssembly.GetType(thisName + ".UI." + name, false);
        if (null != theType)
        {
            return theType;
        }

        theType = ThisAssembly.GetType(thisName + ".Types." + name, false);
        if (null != theType)
        {
            return theType;
        }

        theType = ThisAssembly.GetType(thisName + ".Input." + name, false);
        if (null != theType)
        {
            return theType;
        }

        theType = ThisAssembly.GetType(thisName + ".GameObjects." + name, false);
        if (null != theType)
        {
            return theType;
        }
        #endregion //(attempt assuming its part of the game)


        #region Try with the identified Process running (if not the game)

        // Type.GetType with no assembly qualifier only searches the calling assembly and mscorlib,
        // so these guesses succeed only when they name types in those assemblies.
        Process currentProcess = Process.GetCurrentProcess();
        string processName = currentProcess.ProcessName;

        // Try with just the class name itself...
        theType = System.Type.GetType(processName + "." + name, false, true);
        if (null != theType)
        {
            return theType;
        }

        // Try prepending class name with assembly namespace
        theType = System.Type.GetType(processName + ".UI." + name, false, true);
        if (null != theType)
        {
            return theType;
        }

        theType = System.Type.GetType(processName + ".Types." + name, false, true);
        if (null != theType)
        {
            return theType;
        }

        theType = System.Type.GetType(processName + ".GameObjects." + name, false, true);
        if (null != theType)
        {
            return theType;
        }


        // Specifically for "foo_vshost" 
        string baseProcessName;
        // Everything from the first underscore on is cut off. For example, "MyGame_vshost" becomes
        // "MyGame", but a process name that itself contains '_' is also shortened.
        int underscoreIdx = processName.IndexOf('_');
        baseProcessName = underscoreIdx >= 0 ? processName.Substring(0, underscoreIdx) : processName;
        theType = System.Type.GetType(baseProcessName + "." + name, false, true);
        if (null != theType)
        {
            return theType;
        }

        theType = System.Type.GetType(baseProcessName + ".UI." + name, false, true);
        if (null != theType)
        {
            return theType;
        }

        theType = System.Type.GetType(baseProcessName + ".Types." + name, false, true);
        if (null != theType)
        {
            return theType;
        }

        theType = System.Type.GetType(baseProcessName + ".GameObjects." + name, false, true);
        if (null != theType)
        {
            return theType;
        }
        if (null != ProcAssembly)
        {


        // Via Assembly 
        theType = ProcAssembly.GetType(name);
        if (null != theType)
        {
            return theType;
        }

        theType = ProcAssembly.GetType(GameNamespace + "." + name, false, true);
        if (null != theType)
        {
            return theType;
        }

        theType = ProcAssembly.GetType(GameNamespace + ".UI." + name, false, true);
        if (null != theType)
        {
            return theType;
        }

        theType = ProcAssembly.GetType(GameNamespace + ".Types." + name, false, true);
        if (null != theType)
        {
            return theType;
        }


        theType = ProcAssembly.GetType(GameNamespace + ".GameObjects." + name, false, true);
        if (null != theType)
        {
            return theType;
        }



        // Try prepending with executable name
        string assemblyName = ProcAssembly.GetName().Name; //file name of executable


        // Try with just the class name itself...
        theType = ProcAssembly.GetType(name);
        if (null != theType)
        {
            return theType;
        }


        // Try prepending class name with assembly namespace
        theType = ProcAssembly.GetType(assemblyName + "." + name, false, true);
        if (null != theType)
        {
            return theType;
        }

        theType = ProcAssembly.GetType(assemblyName + ".UI." + name, false, true);
        if (null != theType)
        {
            return theType;
        }

        theType = ProcAssembly.GetType(assemblyName + ".Types." + name, false, true);
        if (null != theType)
        {
            return theType;
        }


        theType = ProcAssembly.GetType(assemblyName + ".GameObjects." + name, false, true);
        if (null != theType)
        {
            return theType;
        }
        }

        #endregion


        #region Try with supplied game namespace.

        // try with supplied GameAssembly namespace
        if (ProcNamespace != null && null != ProcAssembly)
        {
            theType = ProcAssembly.GetType(name);
            if (null != theType)
            {
                return theType;
            }

            // Try with the provided namespace next.
            theType = ProcAssembly.GetType(ProcNamespace + "." + name, false, true);
            if (null != theType)
            {
                return theType;
            }

            theType = ProcAssembly.GetType(ProcNamespace + ".UI." + name, false, true);
            if (null != theType)
            {
                return theType;
            }

            theType = ProcAssembly.GetType(ProcNamespace + ".Types." + name, false, true);
            if (null != theType)
            {
                return theType;
            }


            theType = ProcAssembly.GetType(ProcNamespace + ".GameObjects." + name, false, true);
            if (null != theType)
            {
                return theType;
            }
        }
        #endregion //(try with supplied game namespace)


        // theType is null here, since every non-null result returned earlier.
        return theType;
    }

    /// <summary>
    /// Creates an array packed with all types which inherit from the provided base type
    /// </summary>
    /// <param name="baseType"></param>
    /// <returns></returns>
    public static DynamicArray<Type> GetSubTypes(Type baseType)
    {
        // Assemblies are searched in preference order and results are appended, so game types come
        // first. The same assembly is never scanned twice for ProcAssembly, but GameAssembly and
        // GameCodeAssembly are not compared with each other.
        DynamicArray<Type> types = new DynamicArray<Type>();

        // What assemblies do we have available to search? Do the checks from most preferred to least

        // Any assembly which has already been set is always a good bet
        if (null != GameAssembly)
        {
            GetSubTypes(baseType, GameAssembly, types);
        }

        if (null != GameCodeAssembly)
        {
            GetSubTypes(baseType, GameCodeAssembly, types);
        }

        // Search the current process assembly too, unless it was already searched above
        if (null != ProcAssembly && ProcAssembly != GameAssembly && ProcAssembly != GameCodeAssembly)
        {
            GetSubTypes(baseType, ProcAssembly, types);
        }


        return types;
    }

    /// <summary>
    /// Only strict subclasses are added; baseType itself and interface implementers are not.
    /// Results are appended to outArray without clearing it.
    /// </summary>
    public static void GetSubTypes(Type baseType, Assembly assembly, DynamicArray<Type> outArray)
    {
        Type[] types;
        try
        {
            // GetTypes throws ReflectionTypeLoadException if any type fails to load. In that case
            // nothing from this assembly is added, the loader errors are shown in a dialog, and
            // the method returns normally.
            types = assembly.GetTypes();
            foreach (Type type in types)
            {
                if (type.IsSubclassOf(baseType))
                {
                    outArray.Add(type);
                }
            }

        }
        catch (Exception e)
        {
            if (e is ReflectionTypeLoadException)
            {
                ReflectionTypeLoadException cast = e as ReflectionTypeLoadException;
                Exception[] loaderExceptions = cast.LoaderExceptions;
                string errorMessage = "";
                foreach (Exception loaderEx in loaderExceptions)
                {
                    errorMessage += loaderEx.ToString();
                }
                MessageBox.Show(errorMessage);
            }
            else
            {
                MessageBox.Show(e.ToString());
            }
        }

    }


    /// <summary>
    /// Returns the provided interface implmented by type
    /// </summary>
    /// <param name="implementingType">Type that implemented interface</param>
    /// <param name="interfaceName">Which iface to find on the implementing type</param>
    /// <returns></returns>
    public static Type GetInterface(Type implementingType, string interfaceName)
    {
        // Matching is by interface name, using the reflection rules for GetInterface(string).
        return implementingType.GetInterface(interfaceName);
    }

    /// <summary>
    /// Does type cast to another? (IsSubTypeOf || Is Type is castType || Is Type inteface of castType)
    /// </summary>
    /// <param name="t">Test type</param>
    /// <param name="castType">Test compatible for cast</param>
    /// <returns>true if can be cast</returns>
    public static bool TypeCanCastTo(Type t, Type castType)
    {
        // Verify we have a valid type...
        // Is either the type itself, a sub type, or an interface of the provided type
        return
            null != t
            && null != castType
            && (t == castType                       //same type
                || t.IsSubclassOf(castType)         //or sub object
                || null != t.GetInterface(castType.Name));  // or interface in our type (type doesn't have to be explicit - could be a sub class that implements the interface)
    }

    /// <summary>
    /// Does type equal or is subclass of another
    /// </summary>
    /// <param name="t">Test type</param>
    /// <param name="castType">Test compatible for cast</param>
    /// <returns>true if can be cast</returns>
    public static bool TypeIsA(Type t, Type castType)
    {
        // Verify we have a valid type...
        // Is either the type itself or a sub type of the provided type
        return
            null != t
            && null != castType
            && (t == castType                       //same type
                || t.IsSubclassOf(castType)         //or sub object
                );
    }



    /// <summary>
    /// Does the provided type cast to the provided type?
    /// </summary>
    /// <param name="o"></param>
    /// <param name="t"></param>
    /// <returns></returns>
    public static bool IsA(object o, Type t)
    {
        // Interfaces are not considered, and a null o throws.
        Type objectType = o.GetType();
        return objectType == t || objectType.IsSubclassOf(t);
    }

    public static T Cast<T>(object o) where T : class
    {
        // Returns null for a null reference only if IsA does not throw first, which it does on
        // null.
        return IsA(o, typeof(T)) ? (T)o : null;
    }


    /// <summary>
    /// 清空引用
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="theRef"></param>
    public static void DestroyReference<T>(ref T theRef) where T : class
    {
        theRef = null;
    }

    #endregion //(Game/Types related)


    #region Reflection/Enums

    /// <summary>
    /// Enumerates the friendly names/entry names that belong to the enum type. Basically, the possible values.
    /// </summary>
    /// <param name="enumType">Enum type</param>
    /// <returns>array of entry names</returns>
    public static string[] GetEnumValueNames(Type enumType)
    {
        // Enum members are public static fields. The instance field value__ is excluded by these
        // flags.
        FieldInfo[] enumFields = enumType.GetFields(BindingFlags.Static | BindingFlags.Public); //Enum is static
				
        string[] entryNames = enumFields.Select((fi) => fi.Name).ToArray();

        return entryNames;
    }

    /// <summary>
    /// Gets an enumeration's integral value by its string name
    /// </summary>
    /// <param name="enumType">Type of enum</param>
    /// <param name="valueName">String name of enum value</param>
    /// <returns>Integer value corresponding to enum named value</returns>
    public static int GetEnumValue(Type enumType, string valueName)
    {
        FieldInfo fi = enumType.GetField(valueName);
        object val = fi.GetRawConstantValue();
        // The unboxing cast requires an int-backed enum. Other underlying types throw
        // InvalidCastException, and an unknown name leaves fi null.
        int intVal = (int)val;

        return intVal;
    }

    /// <summary>
    /// This returns the position in Enum.GetNames order, which is sorted by value, not the numeric
    /// value. The comparison is case-sensitive, and a name that is not found throws.
    /// </summary>
    public static int GetEnumValueEntryIndex(Type enumType, string valueName)
    {
        string[] names = Enum.GetNames(enumType);

        for (int i = 0; i < names.Length; i++)
        {
            if (valueName.Equals(names[i]))
            {
                return i;
            }
        }

        throw new Exception("Value '" + valueName + "' was not found in enum " + enumType.Name);
    }
    /// <summary>
    /// Gets string name of enum value.
    /// </summary>
    /// <param name="enumType">Type of enum</param>
    /// <param name="value">Enumeration value to get string name of</param>
    /// <returns>String name of the enum field that corresponds to this value; or "" if the enum doesn't have a value with that integral value.</returns>
    public static string GetEnumValueName(Type enumType, int value)
    {
        // Returns the first field whose value matches. For aliased values, that is whichever field
        // reflection lists first.
        FieldInfo[] enumFields = enumType.GetFields(BindingFlags.Static | BindingFlags.Public); 

        foreach (FieldInfo field in enumFields)
        {
            // For these values, enum values can't have static values defined
            int intEnumConstVal = (int)field.GetRawConstantValue();
            if (intEnumConstVal == value)
            {
                return field.Name;
            }
        }

        return string.Empty;
    }




    public static bool IsBitfieldType(Type type)
    {
        return type.GetCustomAttributes(typeof (BitFieldAttribute), false).Length > 0;
    }

    #endregion


    #region Misc

    public static bool IsEmptyString(string str)
    {
        return null == str || 0 == str.Length;
    }

    #endregion //Misc

    #region XNA Game StudioInstallation Checks

    /// <summary>
    /// http://stackoverflow.com/questions/4023441/how-do-i-check-if-xna-game-studio-4-0-is-installed
    /// </summary>
    [
     ComImport,
     Guid("e707dcde-d1cd-11d2-bab9-00c04f8eceae"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    ]
    internal interface IAssemblyCache
    {
        /// <summary>
        /// Placeholder slots keep the vtable order of the COM interface. Every method must stay in
        /// this position, or calls will go to the wrong slot.
        /// </summary>
        int Dummy1();   // int UninstallAssembly();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        IntPtr QueryAssemblyInfo(int flags, [MarshalAs(UnmanagedType.LPWStr)] string assemblyName,
                                 ref ASSEMBLY_INFO assemblyInfo);
        int Dummy2();   // int CreateAssemblyCacheItem();
        int Dummy3();   // int CreateAssemblyScavenger();
        int Dummy4();   // int InstallAssembly();
    }

    /// <summary>
    /// The field order and sizes must match the native ASSEMBLY_INFO layout, because the struct is
    /// passed by ref to QueryAssemblyInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct ASSEMBLY_INFO
    {
        public int cbAssemblyInfo;
        public int assemblyFlags;
        public long assemblySizeInKB;
        [MarshalAs(UnmanagedType.LPWStr)] public string currentAssemblyPath;
        public int cchBuf; // size of path buf.
    }

    internal class GacApi
    {
        // requires a reference to "fusion.dll"
        [DllImport("fusion.dll")]
        internal static extern IntPtr CreateAssemblyCache(out IAssemblyCache ppAsmCache, int reserved);
    }

    static bool bXNAGameStudioChecked = false;
    static bool bXNAGameStudioInstalled = false;
    public static bool IsXNAGameStudioInstalled()
    {
        // The result is cached after the first call. Any failure during the check is treated as
        // not installed.
        if (!bXNAGameStudioChecked)
        {
            CheckXNAGameStudioInstall();

        }

        return bXNAGameStudioInstalled;
    }


    private static void CheckXNAGameStudioInstall()
    {
        bXNAGameStudioChecked = true;



        try
        {
            // Looking for 1.0.0  (don't specify build/revision)
            string Name = QueryAssemblyInfo("Microsoft.Xna.Framework.Content.Pipeline");

            bXNAGameStudioInstalled = !string.IsNullOrWhiteSpace(Name);

        }
        catch (Exception)
        {
            bXNAGameStudioInstalled = false;
        }
    }

    public static string QueryAssemblyInfo(string assemblyName)
    {
        ASSEMBLY_INFO aInfo = new ASSEMBLY_INFO();
        // The buffer length is given in characters. The preallocated string supplies the buffer
        // that the native call fills with the path.
        aInfo.cchBuf = 512; // should be fine...
        aInfo.currentAssemblyPath = new string('\0', aInfo.cchBuf);

        IAssemblyCache ac;
        // A zero HRESULT (S_OK) means success. Any other value is thrown as the matching
        // exception.
        IntPtr hr = GacApi.CreateAssemblyCache(out ac, 0);
        if (hr == IntPtr.Zero)
        {
            hr = ac.QueryAssemblyInfo(1, assemblyName, ref aInfo);
            if (hr != IntPtr.Zero)
                Marshal.ThrowExceptionForHR((int)hr);
        }
        else
            Marshal.ThrowExceptionForHR((int)hr);

        // The path is still padded with '\0' after the real text, so it is never empty even when
        // nothing is written. IsNullOrWhiteSpace does not treat '\0' as whitespace.
        return aInfo.currentAssemblyPath;
    }

    #endregion //XNA Game StudioInstallation Checks
    #region SetGame
    /// <summary>
    /// Sets the namespace and assembly containing game code
    /// </summary>
    /// <param name="TheGame"></param>
    public static void SetGame(Game TheGame, string gameNamespace)
    {
        // GameNamespace is stored even when TheGame is null. In that case both game assemblies are
        // cleared, but ProcAssembly keeps its old value.
        GameNamespace = gameNamespace;

        if (TheGame == null)
        {
            GameAssembly = null;
            GameCodeAssembly = null;
        }
        else
        {
            Type type = TheGame.GetType();

            GameAssembly = type.Assembly;

            SetGameCodeAssembly(GameNamespace);
        }
    }

    /// <summary>
    /// Sets the assembly which contains game program code (making reflection faster)
    /// </summary>
    /// <param name="assembly"></param>
    public static void SetGameAssembly(Assembly assembly)
    {
        GameAssembly = assembly;
    }

    public static Assembly GetGameAssembly()
    {
        return GameAssembly;
    }

    public static void SetGameCodeAssembly(string gameAssemblyName)
    {

        // The code assembly name is derived from the namespace. For example, "MyGame" loads
        // assembly "MyGameCode". Assembly.Load throws if that assembly does not exist.
        string gameCodeDLLName = gameAssemblyName + "Code";

        GameCodeAssembly = Assembly.Load(gameCodeDLLName);



        // Grab the current process/entry assembly (is either the game or game-editor for our purposes)
        Process currentProcess = Process.GetCurrentProcess();
        string processName = currentProcess.ProcessName;
        // The ".vshost" suffix is removed so that "MyGame.vshost" loads "MyGame".
        int vshostPostfixIdx = processName.IndexOf(".vshost");
        if(vshostPostfixIdx >= 0)
        {
            processName = processName.Remove(vshostPostfixIdx);
        }
        ProcAssembly = Assembly.Load(processName);

    }

    /// <summary>
    /// Returns the assembly which has been identified as the portion containing game code
    /// </summary>
    /// <returns></returns>
    public static Assembly GetGameCodeAssembly()
    {
        return GameCodeAssembly;
    }


    /// <summary>
    /// Sets which namespace the game code is found under
    /// </summary>
    /// <param name="procNamespace"></param>
    public static void SetProcessNamespace(string procNamespace)
    {
        ProcNamespace = procNamespace;
    }

    #endregion



    public static void WaitPS4ReflectionMutex()
    {
    }

    public static void ReleasePS4ReflectionMutex()
    {
    }

}

}//ns GameWork
