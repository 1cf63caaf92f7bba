using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork.Geometry;

namespace GameWork.Graphics
{
    /// <summary>
    /// Bounding volume helpers for models and point sets.
    /// </summary>
    public static class MeshHelpers
    {
        /// <summary>
        /// How curve index ranges run over the control points.
        /// </summary>
        public enum EdgeCurveMode
        {
            /// <summary>
            /// The points form a ring: a range may wrap past the last point, and a range whose
            /// start equals its end covers the whole ring.
            /// </summary>
            Circular,
        }

        /// <summary>
        /// Bakes curves into points: the run of edges each curve range covers is replaced by the
        /// corner-cut smoothing of BezierCurve, whose end points stay where they are (so a curve of
        /// a single edge stays straight). Points outside every curve are kept.
        /// </summary>
        public static DynamicArray<Vector3> ExpandCurves(DynamicArray<Vector3> controlPoints, DynamicArray<MeshLineSegment> curves, EdgeCurveMode mode)
        {
            int numPoints = controlPoints.Count;
            int[] curveEndAt = new int[numPoints];
            for (int i = 0; i < numPoints; ++i)
            {
                curveEndAt[i] = -1;
            }
            // The walk starts where no curve is in progress: after a range that wraps, if any.
            int start = 0;
            for (int c = 0; c < curves.Count; ++c)
            {
                curveEndAt[curves[c].StartIndex] = curves[c].EndIndex;
                if (curves[c].EndIndex <= curves[c].StartIndex)
                {
                    start = curves[c].EndIndex;
                }
            }

            DynamicArray<Vector3> result = new DynamicArray<Vector3>(numPoints);
            int walked = 0;
            int index = start;
            while (walked < numPoints)
            {
                int end = curveEndAt[index];
                if (end < 0)
                {
                    result.Add(controlPoints[index]);
                    ++walked;
                    index = (index + 1) % numPoints;
                    continue;
                }

                int runLength = (end - index + numPoints) % numPoints;
                if (0 == runLength)
                {
                    runLength = numPoints;
                }
                DynamicArray<Vector3> run = new DynamicArray<Vector3>(runLength + 1);
                for (int k = 0; k <= runLength; ++k)
                {
                    run.Add(controlPoints[(index + k) % numPoints]);
                }
                // The run's last point is the next run's first, so it is not added here.
                BezierCurve smoothed = new BezierCurve(run);
                for (int k = 0; k < smoothed.CurvePoints.Count - 1; ++k)
                {
                    result.Add(smoothed.CurvePoints[k]);
                }
                walked += runLength;
                index = end;
            }
            return result;
        }

        /// <summary>
        /// Sphere holding every mesh of the model, each mesh's sphere placed by its bone's absolute
        /// transform (the bone's transform times those of its parents).
        /// </summary>
        public static BoundingSphere ComputeLocalSpaceBoundingSphere(Model model)
        {
            BoundingSphere result = new BoundingSphere();
            bool bFirst = true;
            foreach (ModelMesh mesh in model.Meshes)
            {
                Matrix boneTransform = mesh.ParentBone.Transform;
                for (ModelBone parent = mesh.ParentBone.Parent; parent != null; parent = parent.Parent)
                {
                    boneTransform *= parent.Transform;
                }
                BoundingSphere meshSphere = mesh.BoundingSphere.Transform(boneTransform);
                result = bFirst ? meshSphere : Merge(result, meshSphere);
                bFirst = false;
            }
            return result;
        }

        /// <summary>
        /// Smallest sphere holding both spheres.
        /// </summary>
        private static BoundingSphere Merge(BoundingSphere a, BoundingSphere b)
        {
            Vector3 toB = b.Center - a.Center;
            float distance = toB.Length();
            if (distance + b.Radius <= a.Radius)
            {
                return a;
            }
            if (distance + a.Radius <= b.Radius)
            {
                return b;
            }
            float radius = (distance + a.Radius + b.Radius) * 0.5f;
            return new BoundingSphere(a.Center + toB * ((radius - a.Radius) / distance), radius);
        }

        /// <summary>
        /// Box holding the first numPoints points after transforming them.
        /// </summary>
        public static BoundingBox CreateBoundingBox(Vector3[] points, int numPoints, Matrix transform)
        {
            Vector3 first = Vector3.Transform(points[0], transform);
            BoundingBox box = new BoundingBox(first, first);
            for (int i = 1; i < numPoints; ++i)
            {
                Vector3 p = Vector3.Transform(points[i], transform);
                box.Min = Vector3.Min(box.Min, p);
                box.Max = Vector3.Max(box.Max, p);
            }
            return box;
        }
    }

    /// <summary>
    /// Named profiler markers around rendering work. No graphics profiler is attached on this
    /// platform, so the markers record nothing.
    /// </summary>
    public static class Pix
    {
        public static void BeginEvent(Color color, string name)
        {
        }

        public static void EndEvent()
        {
        }
    }
}
