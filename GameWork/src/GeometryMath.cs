/*
 * Stateless helpers on XNA vector types: area-ratio weights of a point against a triangle, planes
 * built from a normal and a point or carried through a matrix, and a box and sphere that enclose
 * the first count entries of a point array, with the sphere centered on that box.
 */
using Microsoft.Xna.Framework;
using System;

namespace GameWork
{
   public static class GeometryMath
    {
       /// <summary>
       /// Each component is a sub-triangle area over the whole triangle's area, both taken as cross
       /// product lengths; X uses edge v0-v1, Y v1-v2, Z v2-v0. Lengths are unsigned, so a point
       /// outside gives weights summing above one. Example: v0=(0,0,0), v1=(1,0,0), v2=(0,1,0),
       /// point (0.25,0.25,0) yields (0.25,0.5,0.25).
       /// </summary>
       public static Vector3 GetBarycentrics(ref Vector3 testPoint, ref Vector3 v0, ref Vector3 v1, ref Vector3 v2)
        {

            Vector3 edge0 = v1 - v0;
            Vector3 edge1 = v2 - v1;
            Vector3 edge2 = v0 - v2;
    
            float totalArea;
            Vector3 fullNorm;
           fullNorm = Vector3.Cross(edge0, v2 - v0);
            totalArea = fullNorm.Length();
            float oneOverTotalArea = 1.0f / totalArea;
    
            Vector3 barycentric = new Vector3();
            barycentric.X = Vector3.Cross(testPoint - v0, edge0).Length();
            barycentric.Y = Vector3.Cross(testPoint - v1, edge1).Length();
            barycentric.Z = Vector3.Cross(testPoint - v2, edge2).Length();
            barycentric *= oneOverTotalArea;
    
            return barycentric;
        }

       public static Plane CreatePlane(Vector3 normal, Vector3 point)
       {
           Plane p = new Plane();
           p.Normal = normal;
           // Chosen so Dot(normal, x) + D is zero for point and for every x on the plane.
           p.D = -Vector3.Dot(normal, point);
           return p;
       }

       public static Plane TransformPlane(Plane plane, Matrix xform)
       {
           // -D times Normal lies on the plane when Normal has unit length; that point moves with
           // the full matrix, translation included, while the normal ignores translation.
           Vector3 oldNormal = plane.Normal * -plane.D;
           oldNormal = Vector3.Transform(oldNormal,  xform);
           Plane p = new Plane();
           p.Normal = Vector3.TransformNormal(plane.Normal, xform);
           p.D = -Vector3.Dot(p.Normal, oldNormal);
           return p;
       }

       public static BoundingBox ComputeBoundingBoxFromPoints(Vector3[] points, int count)
       {
           // An empty set yields the default box, with Min and Max both at zero.
           if (count == 0)
               return new BoundingBox();

           BoundingBox bbox = new BoundingBox(points[0], points[0]);
           for (int i = 1; i < count; ++i)
           {
               bbox.Min = Vector3.Min(bbox.Min, points[i]);
               bbox.Max = Vector3.Max(bbox.Max, points[i]);
           }
           return bbox;

       }


       public static BoundingSphere ComputeBoundingSphereFromPoints(Vector3[] points, int count)
       {
           const float kEpsilon = 0.5f / 1024.0f;

           BoundingBox bbox = ComputeBoundingBoxFromPoints(points, count);
           BoundingSphere sphere = new BoundingSphere((bbox.Min + bbox.Max) * 0.5f, 0.0f);
           float maxDist = 0.0f;
           for (int i = 0; i < count; ++i)
           {
               Vector3 dir = points[i] - sphere.Center;
               maxDist = Math.Max(maxDist, dir.LengthSquared());
           }
           // Squared distances avoid a root per point; kEpsilon (1/2048) pads the radius slightly
           // beyond the farthest point. With count zero the sphere sits at the origin with radius
           // kEpsilon.
           sphere.Radius = (float)Math.Sqrt(maxDist) + kEpsilon;
           return sphere;
       }

    }
}
