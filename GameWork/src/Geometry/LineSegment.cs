using System;

using Microsoft.Xna.Framework;

namespace GameWork.Geometry
{
    /// <summary>
    /// Line segment between two points; a point on it is Start + Diff * t for t in [0,1].
    /// </summary>
    public struct LineSegment
    {
        public Vector3 Start;
        public Vector3 End;

        public LineSegment(Vector3 start, Vector3 end)
        {
            Start = start;
            End = end;
        }

        public Vector3 Diff
        {
            get { return End - Start; }
        }

        public float Length
        {
            get { return Diff.Length(); }
        }

        /// <summary>
        /// Unit direction from Start to End.
        /// </summary>
        public Vector3 Direction
        {
            get { return Vector3.Normalize(Diff); }
        }
    }
}
