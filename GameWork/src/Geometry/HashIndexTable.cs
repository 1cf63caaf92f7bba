/*
 * Defines an undirected edge between two vertex indices, with both indices marked for disk
 * serialization. Equality, inequality and hashing all ignore which end is the start. A separate
 * comparer orders edges by start index alone.
 */
using Microsoft.Xna.Framework;

using GameWork.Serialization;
using GameWork.Types;

namespace GameWork.Geometry
{
    public struct MeshLineSegment
    {
        [DiskSerializable]
        public int StartIndex;
        [DiskSerializable]
        public int EndIndex;

        public MeshLineSegment(int start, int end)
        {
            StartIndex = start;
            EndIndex = end;
        }

        public static bool operator==(MeshLineSegment a, MeshLineSegment b)
        {
            // Two segments match when their ends agree in either order, so (3,5) equals (5,3).
            return ((a.StartIndex == b.StartIndex) && (a.EndIndex == b.EndIndex)) || ((a.StartIndex == b.EndIndex) && (a.EndIndex == b.StartIndex));
        }

        public static bool operator !=(MeshLineSegment a, MeshLineSegment b)
        {
            return ((a.StartIndex != b.StartIndex) || (a.EndIndex != b.EndIndex)) && ((a.StartIndex != b.EndIndex) || (a.EndIndex != b.StartIndex));
        }

        public override bool Equals(object o)
        {
            // Rejects null and any other runtime type before unboxing, then defers to the
            // order-free operator==.
            if (null == o || typeof(MeshLineSegment) != o.GetType())
            {
                return false;
            }

            MeshLineSegment otherObj = (MeshLineSegment)o;

            return (this == otherObj);
        }

        public override int GetHashCode()
        {
            // (3,5) and (5,3) both hash to 6, which keeps the hash consistent with operator==.
            return (StartIndex ^ EndIndex); // XOR to make sure the index order doesn't affect the hash code
        }

        public bool Contains(int vertexIndex)
        {
            return vertexIndex == StartIndex || vertexIndex == EndIndex;
        }
    }

    public struct MeshLineSegmentComparer : TypeComparer<MeshLineSegment, MeshLineSegment>
    {
        private IntComparer Helper;

        public int Compare(MeshLineSegment a, MeshLineSegment b)
        {
            // Only StartIndex is compared, so segments sharing a start compare as 0 whatever their
            // EndIndex.
            return Helper.Compare(a.StartIndex, b.StartIndex);
        }
    }
}
