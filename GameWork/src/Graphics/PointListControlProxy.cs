/*
 * Collects points on the control side, expands them into a vertex list, and copies that list into
 * the render-side PointList during Propagate. Points is the source data and Verts is derived from
 * it: one vertex per point, or six per point (two triangles) when DrawType is Quad. AddPoint only
 * empties Verts, and Propagate rebuilds it whenever its count differs from the expected count.
 * SetColor and SetPointSize rebuild it at once.
 */
using System;
using System.Linq;
using GameWork.Threading;
using Microsoft.Xna.Framework;
using GameWork.Graphics;

namespace GameWork.Graphics
{
    public class PointListControlProxy : RenderControlProxy
    {
        public DynamicArray<PointListVertex> Points;
        /// <summary>
        /// Derived vertex list; never edit it directly, since any change to Points followed by
        /// Propagate can rebuild it.
        /// </summary>
        public DynamicArray<PointListVertex> Verts;
        public Color DefaultColor;
        public PointListDrawType DrawType;
        public float DefaultPointSize = 1.0f;

        /// <summary>
        /// The atomically incremented UniqueNumber is appended to the name, so two proxies created
        /// with the same name, even on different threads, get distinct names.
        /// </summary>
        public PointListControlProxy(Scene scene, string name)
            : base(scene, name + System.Threading.Interlocked.Increment(ref UniqueNumber))
        {
            this.Points = new DynamicArray<PointListVertex>();
            this.Verts = new DynamicArray<PointListVertex>();
            DrawType = PointListDrawType.PointList;
        }

        public PointListControlProxy(Scene scene, string name, PointListDrawType drawType)
            : base(scene, name + System.Threading.Interlocked.Increment(ref UniqueNumber))
        {
            this.Points = new DynamicArray<PointListVertex>();
            this.Verts = new DynamicArray<PointListVertex>();
            DrawType = drawType;
        }

        public override ThreadedRenderObject CreateRenderObject()
        {
            return new PointList(this);
        }

        public void AddPoint(Vector3 point, Color color, float size)
        {
            this.Points.Add(new PointListVertex(point, color, size));
            // Emptying Verts makes its count differ from the expected count, which is at least one
            // after this add, so the next Propagate rebuilds it.
            this.Verts.Count = 0;
        }

        /// <summary>
        /// For Quad, size 4 at (10,10) gives hs = 2 and the triangles (8,8),(12,8),(12,12) and
        /// (8,8),(12,12),(8,12), which share the diagonal; Z is kept as given.
        /// </summary>
        private void CreateVertsForPoint(Vector3 point, Color color, float size)
        {
            if (DrawType == PointListDrawType.Quad)
            {
                float hs = 0.5f * size;
                Vector3 p = point;
                p.X -= hs;
                p.Y -= hs;
                this.Verts.Add(new PointListVertex(p, color, size));
                p.X += size;
                this.Verts.Add(new PointListVertex(p, color, size));
                p.Y += size;
                this.Verts.Add(new PointListVertex(p, color, size));
                p = point;
                p.X -= hs;
                p.Y -= hs;
                this.Verts.Add(new PointListVertex(p, color, size));
                p.X += size;
                p.Y += size;
                this.Verts.Add(new PointListVertex(p, color, size));
                p.X -= size;
                this.Verts.Add(new PointListVertex(p, color, size));
            }
            else
                this.Verts.Add(new PointListVertex(point, color, size));
        }

        public void AddPoint(Vector3 point, Color color)
        {
            AddPoint(point, color, DefaultPointSize);
        }

        public void AddPoint(Vector2 point, Color color)
        {
            AddPoint(new Vector3(point, 0.0f), color, DefaultPointSize);
        }

        public void AddPoint(Vector3 point, float size)
        {
            AddPoint(point, DefaultColor, size);
        }

        public void AddPoint(Vector2 point, float size)
        {
            AddPoint(new Vector3(point, 0.0f), DefaultColor, size);
        }

        public void AddPoint(Vector3 point)
        {
            AddPoint(point, DefaultColor, DefaultPointSize);
        }

        public void AddPoint(Vector2 point)
        {
            AddPoint(new Vector3(point, 0.0f), DefaultColor, DefaultPointSize);
        }

        public void SetColor(Color color)
        {
            DefaultColor = color;
            ApplyDefaultColor();
        }

        /// <summary>
        /// Overwrites the color of every stored point, including points added with an explicit
        /// color, then rebuilds Verts.
        /// </summary>
        public void ApplyDefaultColor()
        {
            for (int i = 0; i < Points.Count; ++i)
            {
                PointListVertex v = Points[i];
                v.Color = DefaultColor;
                Points[i] = v;
            }
            RefreshVerts();
        }

        public void SetPointSize(float pointSize)
        {
            DefaultPointSize = pointSize;
            ApplyDefaultPointSize();
        }

        /// <summary>
        /// Like ApplyDefaultColor, this replaces sizes given explicitly in AddPoint.
        /// </summary>
        public void ApplyDefaultPointSize()
        {
            if (this.Points == null)
                return;
            for (int i = 0; i < this.Points.Count; ++i)
            {
                // Writes through the backing Data array rather than the indexer used in
                // ApplyDefaultColor.
                this.Points.Data[i].PointSize = DefaultPointSize;
            }
            RefreshVerts();
        }

        private void RefreshVerts()
        {
            // Resetting the count first is required because CreateVertsForPoint only appends.
            Verts.Count = 0;
            for (int i = 0; i < Points.Count; ++i)
            {
                CreateVertsForPoint(Points[i].Position, Points[i].Color, Points[i].PointSize);
            }
        }

        public override void Propagate(IThreadedControlObject o)
        {
            base.Propagate(o);
            PointList pl = (PointList)o;
            pl.DefaultPointSize = this.DefaultPointSize;
            // Expected vertex count: 3 points in Quad mode need 18 vertices, and 3 in other modes
            // need 3. A mismatch, such as after AddPoint or a DrawType change, triggers a rebuild
            // before copying.
            var arcount = DrawType == PointListDrawType.Quad ? 6 * Points.Count : Points.Count;
            if (arcount != Verts.Count)
                RefreshVerts();
            // The render object receives its own copy of the vertices, not a shared reference to
            // Verts.
            PropagateVertexArray(ref this.Verts, ref pl.Verts);
        }

        /// <summary>
        /// A null destination is allocated at the source's count, resized, and filled element by
        /// element. A null source leaves the destination object in place but sets its capacity to
        /// zero.
        /// </summary>
        private static void PropagateVertexArray(ref DynamicArray<PointListVertex> srcPoints, ref DynamicArray<PointListVertex> dstPoints)
        {
            if (srcPoints != null)
            {
                if (dstPoints == null)
                {
                    dstPoints = new DynamicArray<PointListVertex>(srcPoints.Count);
                }
                dstPoints.Count = srcPoints.Count;

                for (int i = 0; i < srcPoints.Count; ++i)
                {
                    dstPoints[i] = srcPoints[i];
                }
            }
            else
            {
                if (dstPoints != null)
                {
                    dstPoints.Capacity = 0;
                }
            }
        }
    }
}
