using System;
using System.Threading;
using GameWork.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameWork.Graphics
{
    /// <summary>
    /// Game-side copy of a polygon list. Propagate hands its state to the render-thread PolygonList
    /// object.
    /// </summary>
    public class PolygonListControlProxy : RenderControlProxy
    {

        /// <summary>
        /// Gets or sets the list of polygons this object has.
        /// </summary>
        public DynamicArray<RenderPolygon> Polygons;

        /// <summary>
        /// Gets or sets the rendering mode of the polygons.
        /// </summary>
        public PolygonList.ERenderMode RenderMode;

        /// <summary>
        /// Gets or sets the material of the polygon list.
        /// </summary>
        public Material Material;

        /// <summary>
        /// Gets or sets the main color of the object.
        /// </summary>
        public Vector4 ObjectColor;

        /// <summary>
        /// Gets or sets whether or not the polygons are lit.
        /// </summary>
        public bool bLit;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="scene"></param>
        /// <param name="name"></param>
        public PolygonListControlProxy(Scene scene, string name) : base(scene, name + Interlocked.Increment(ref UniqueNumber).ToString())
        {
            // The list starts with a capacity of one and grows as polygons are added. The object
            // color starts as opaque white, (1, 1, 1, 1).
            Polygons = new DynamicArray<RenderPolygon>(1);
            ObjectColor = new Vector4(1.0f);
        }

        /// <summary>
        /// Creates the thread-side renderer component for this class.
        /// </summary>
        /// <returns></returns>
        public override ThreadedRenderObject CreateRenderObject()
        {
            return new PolygonList(this);
        }

        /// <summary>
        /// Sets the color for the object.
        /// </summary>
        /// <param name="color"></param>
        public void SetColor(Color color)
        {
            ObjectColor = color.ToVector4();
        }

        /// <summary>
        /// Sets the color for the object.
        /// </summary>
        /// <param name="color"></param>
        public void SetColor(Vector4 color)
        {
            ObjectColor = color;
        }

        /// <summary>
        /// Applies a vertex color on all polygons in the list
        /// </summary>
        /// <param name="color"></param>
        public void ApplyVertexColor(Color color)
        {
            for (int i = 0; i < Polygons.Count; ++i)
            {
                RenderPolygon poly = Polygons[i];
                poly.ApplyVertexColor(color);
            }
        }

        /// <summary>
        /// Updates the thread-side object with fresh information. Called from the Thread-Coordinator.
        /// </summary>
        /// <param name="o"></param>
        public override void Propagate(IThreadedControlObject o)
        {
            base.Propagate(o);

            //Down cast it so we can set all the specific fields up.
            PolygonList v_list = (PolygonList)o;
            v_list.RenderMode = this.RenderMode;
            v_list.ObjectColor = ObjectColor;
            v_list.bLit = bLit;

            PropagateMaterial(Material, ref v_list.Material);

            //Polygon Lists
            if (Polygons != null)
            {
                if (v_list.Polygons == null)
                {
                    v_list.Polygons = new DynamicArray<RenderPolygon>(this.Polygons.Count);
                }

                // A change in polygon count forces a rebuild unless the list is now empty. Going
                // from 3 polygons to 0 only drops the count, and the render buffers are not reset.
                bool performUpdate = (Polygons.Count != v_list.Polygons.Count && Polygons.Count > 0);
                v_list.Polygons.Count = Polygons.Count;

                for (int i = 0; i < Polygons.Count; ++i)
                {
                    int polysize = Polygons[i].Count;

                    if (v_list.Polygons[i] == null)
                        v_list.Polygons[i] = new RenderPolygon(polysize);

                    // The modified flag is cleared on every polygon, even when the loop already
                    // knows an update will happen, so each edit causes at most one copy.
                    performUpdate = performUpdate || Polygons[i].bModified;
                    Polygons[i].bModified = false;
                }

                if (performUpdate)
                {
                    v_list.ResetBuffers();
                    
                    // The box starts at the object's translation. It is replaced by the first
                    // vertex of the first non-empty polygon, so the bounds cover only the vertices
                    // themselves.
                    BoundingBox sphere = new BoundingBox(Transform.Translation, Transform.Translation);

                    for (int i = 0; i < Polygons.Count; ++i)
                    {
                        if (Polygons[i].Count > 0)
                        {
                            sphere = new BoundingBox(Polygons[i][0].Position, Polygons[i][0].Position);
                            break;
                        }
                    }

                    for (int i = 0; i < Polygons.Count; ++i)
                    {
                        int polysize = Polygons[i].Count;

                        if (v_list.Polygons[i] == null)
                            v_list.Polygons[i] = new RenderPolygon();

                        // Capacity is matched before Count is set, so the copy has room for every
                        // vertex and no reallocation happens partway through the copy.
                        v_list.Polygons[i].Capacity = Polygons[i].Capacity;
                        v_list.Polygons[i].DefaultVertexColor = Polygons[i].DefaultVertexColor;
                        v_list.Polygons[i].bClosed = Polygons[i].bClosed;
                        v_list.Polygons[i].Count = polysize;

                        for (int j = 0; j < polysize; ++j)
                        {
                            // Struct copy
                            v_list.Polygons[i][j] = Polygons[i][j];

                            sphere.Min = Vector3.Min(sphere.Min, Polygons[i][j].Position);
                            sphere.Max = Vector3.Max(sphere.Max, Polygons[i][j].Position);
                        }
                    }
                    // The bounds are computed in the same pass as the copy. For example, vertices
                    // (0,0,0) and (2,0,0) give a sphere centered at (1,0,0) with radius 1.
                    v_list.LocalBoundingSphere = BoundingSphere.CreateFromBoundingBox(sphere);
                }
            }
            else
            {
                v_list.Polygons.Capacity = 0;
            }
        }
    }
}
