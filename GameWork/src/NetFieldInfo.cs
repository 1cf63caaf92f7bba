/*
 * Holds per-field replication settings, a comparer that orders them by NetIndex against a searched
 * index, and a per-type record that takes a class ID from a shared counter and caches its net
 * fields.
 */
using System;

using GameWork.Types;

namespace GameWork
{
    [Serializable]
    public class NetFieldInfo
    {
        public string   FieldName;
        public int      NetIndex;
        public bool     bDeprecated;
        public bool     bInterp;
        public float    Priority;
        public float    TimePriority;
        public float    DeltaPriority;
    };

    public struct NetFieldInfoComparer : TypeComparer<NetFieldInfo, int>
    {
        public int Compare(NetFieldInfo info, int index)
        {
            if (info.NetIndex != index)
            {
                // Positive when the entry sorts after the searched index, negative when it sorts
                // before.
                return info.NetIndex >= index ? 1 : -1;
            }
            return 0;
        }
    }

    struct GameStateClassInfo
    {
        public readonly Type ObjectType;
        public readonly short ClassID;
        public bool bNetFieldsInitialized;
        public DynamicArray<NetFieldInfo> NetFields;

        public GameStateClassInfo(Type T)
        {
            ObjectType = T;
            // The counter is pre-incremented, so IDs start at 1.
            ClassID = ++ClassIDsCount;
            NetFields = null;
            bNetFieldsInitialized = false;
        }

        private static short ClassIDsCount = 0;
    };

}
