using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameWork.Graphics
{
    /// <summary>
    /// Bounding volume helpers for models and point sets.
    /// </summary>
    public static class MeshHelpers
    {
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
