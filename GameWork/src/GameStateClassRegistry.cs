/*
 * Keeps one record per game state type in a static hash table, keyed by a 32-bit number derived
 * from the runtime type handle. The first lookup of a type builds its record. Each setter reads
 * the record, changes it, and stores it back with Set under the same key so later lookups see the
 * change.
 */
using System;

namespace GameWork
{

    //// ============================================================================================================
    //// ============================================================================================================
    internal struct GameStateClassRegistry
    {
        private static HashTableForStructs<GameStateClassInfo> ClassHash = new HashTableForStructs<GameStateClassInfo>(512);

        // this is private to prevent anything from accessing ClassHash directly
        private static GameStateClassInfo GetClassInfo(GameStateObject obj)
        {
            return GetClassInfo(obj.GetType());
        }

        private static GameStateClassInfo GetClassInfo(System.Type objType)
        {
            // Example: a handle value of 4294967301 gives 4294967301 % 4294967295 = 6.
            ulong longHashKey = (ulong)(long)objType.TypeHandle.Value;
            uint hashKey = (uint)(longHashKey % uint.MaxValue); //Limit value to 32 bits

            GameStateClassInfo classInfo = ClassHash.Find(hashKey);
            // A null NetFields marks a slot that holds no record yet.
            if (classInfo.NetFields == null)
            {
                // first time setup for new classInfo
                classInfo = new GameStateClassInfo(objType);
                ClassHash.Set(hashKey, ref classInfo);
            }

            return classInfo;
        }

        //// ========================================================================================================
        //// get the ClassID from the internal ClassHash data structure
        public static short GetClassID(GameStateObject obj)
        {
            return GetClassID(obj.GetType());
        }

        public static short GetClassID(System.Type objType)
        {
            GameStateClassInfo classInfo = GetClassInfo(objType);
            // The ID is whatever the GameStateClassInfo constructor assigned on first lookup.
            return classInfo.ClassID;
        }

        public static DynamicArray<NetFieldInfo> GetNetFields<T>(T obj) where T : GameStateObject
        {
            GameStateClassInfo classInfo = GetClassInfo(obj);
            // Creates an empty list on first request and stores it back, so later calls return
            // that same list.
            if (classInfo.NetFields == null)
            {
                classInfo.NetFields = new DynamicArray<NetFieldInfo>();
                var longHashKey = (ulong)(long)obj.GetType().TypeHandle.Value;
                var hashKey = (uint)(longHashKey % uint.MaxValue);
                ClassHash.Set(hashKey, ref classInfo);
            }
            return classInfo.NetFields;
        }

        public static void SetNetFieldsInitialized<T>(T obj, bool bInitialized) where T : GameStateObject
        {
            GameStateClassInfo classInfo = GetClassInfo(obj);
            // Stored back with the recomputed key; without the Set below, AreNetFieldsInitialized
            // would not see this value.
            classInfo.bNetFieldsInitialized = bInitialized;
            var longHashKey = (ulong)(long)obj.GetType().TypeHandle.Value;
            var hashKey = (uint)(longHashKey % uint.MaxValue);
            ClassHash.Set(hashKey, ref classInfo);
        }

        public static bool AreNetFieldsInitialized<T>(T obj) where T : GameStateObject
        {
            GameStateClassInfo classInfo = GetClassInfo(obj);
            return classInfo.bNetFieldsInitialized;
        }
    }

} // end of namespace GameWork
