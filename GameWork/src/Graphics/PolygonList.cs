/*
 * Draws a list of polygons on the render thread. BuildBuffers turns the polygons into triangle and
 * line vertex lists according to RenderMode. It runs inside Render only after the lists have been
 * invalidated, either at construction or by ResetBuffers. The effect comes from Material.
 * SetEffectParameters sets colour, lighting and vertex colours on a BasicEffect, and
 * PostRenderCleanup sets its vertex colours, diffuse and alpha back to defaults.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameWork.Graphics
{
    /// <summary>
    /// Render-thread side of PolygonListControlProxy: draws its polygons as triangles and/or lines
    /// according to RenderMode. The vertex lists are rebuilt after ResetBuffers.
    /// </summary>
    public class PolygonList : ThreadedRenderObject
    {
        /// <summary>
        /// Chooses how BuildBuffers turns each polygon into primitives.
        /// </summary>
        public enum ERenderMode
        {
            /// <summary>Each polygon filled, as a fan of triangles from its first vertex.</summary>
            TriangleList,
            /// <summary>Each polygon's vertices taken as a triangle strip.</summary>
            PolygonStrip,
            /// <summary>Each polygon's edges as lines, closed when bClosed.</summary>
            Wireframe,
            /// <summary>Polygons filled, with their edges drawn over them.</summary>
            WireframeFilled,
        }

        /// <summary>
        /// Null slots are skipped when the vertex lists are built.
        /// </summary>
        public DynamicArray<RenderPolygon> Polygons;
        public ERenderMode RenderMode;
        /// <summary>
        /// RGB goes to BasicEffect's diffuse and W to its alpha; other effects get the whole vector
        /// as ObjectColor.
        /// </summary>
        public Vector4 ObjectColor = new Vector4(1.0f);
        public bool bLit;
        public Material Material;

        /// <summary>
        /// Kept between builds: clearing sets Count to 0 and keeps the storage.
        /// </summary>
        private DynamicArray<VertexPositionColorTexture> TriangleVerts = new DynamicArray<VertexPositionColorTexture>();
        private DynamicArray<VertexPositionColorTexture> LineVerts = new DynamicArray<VertexPositionColorTexture>();
        /// <summary>
        /// Starts false, so the first Render builds the lists.
        /// </summary>
        private bool bBuffersValid;

        public PolygonList(PolygonListControlProxy proxy)
            : base(proxy)
        {
            Polygons = new DynamicArray<RenderPolygon>(1);
            // Taken from the proxy once, at construction.
            RenderMode = proxy.RenderMode;
        }

        public override bool Initialize(GraphicsDevice device)
        {
            return true;
        }

        public override bool IsEnabled()
        {
            // A list holding only null polygons still counts as enabled and simply draws nothing.
            return Polygons != null && Polygons.Count > 0;
        }

        /// <summary>
        /// Called when the polygons were copied anew; the vertex lists are rebuilt on the next Render.
        /// </summary>
        public void ResetBuffers()
        {
            bBuffersValid = false;
        }

        public override Effect GetEffect()
        {
            if (null == Material || String.IsNullOrEmpty(Material.Effect))
            {
                return null;
            }
            Effect effect = GraphicsResourceManager<Effect>.Get(Material.Effect);
            if (null != effect && null != Material.Technique)
            {
                // The technique is chosen by name on the effect instance the manager returns.
                effect.CurrentTechnique = effect.Techniques[Material.Technique];
            }
            return effect;
        }

        public override void SetEffectParameters(Effect effect, RenderSettings settings)
        {
            SetEffectParameters(effect, settings, null != Material);

            // The type test is exact, so a subclass of BasicEffect takes the generic branch.
            if (typeof(BasicEffect) == effect.GetType())
            {
                BasicEffect basicEffect = (BasicEffect)effect;
                basicEffect.VertexColorEnabled = true;
                basicEffect.LightingEnabled = bLit;
                basicEffect.DiffuseColor = new Vector3(ObjectColor.X, ObjectColor.Y, ObjectColor.Z);
                basicEffect.Alpha = ObjectColor.W;
            }
            else
            {
                // The parameter collection gives null for a missing name, so effects without
                // ObjectColor still work.
                EffectParameter param = effect.Parameters["ObjectColor"];
                if (null != param)
                {
                    param.SetValue(ObjectColor);
                }
                if (null != Material)
                {
                    Material.SetParameters(effect, settings, (int)RenderFlags.Layer);
                }
            }
        }

        public override void PostRenderCleanup(Effect effect, RenderSettings settings)
        {
            // Only a BasicEffect is restored; a null effect is ignored.
            if (null != effect && typeof(BasicEffect) == effect.GetType())
            {
                BasicEffect basicEffect = (BasicEffect)effect;
                basicEffect.VertexColorEnabled = false;
                basicEffect.DiffuseColor = new Vector3(1.0f);
                basicEffect.Alpha = 1.0f;
            }
        }

        public override void Render(RenderSettings settings)
        {
            // Rebuilt lazily, so several ResetBuffers calls cost one build.
            if (!bBuffersValid)
            {
                BuildBuffers();
            }

            if (TriangleVerts.Count >= 3)
            {
                // Data may hold more slots than Count; only the first Count/3 triangles are drawn.
                settings.Device.DrawUserPrimitives<VertexPositionColorTexture>(PrimitiveType.TriangleList, TriangleVerts.Data, 0, TriangleVerts.Count / 3);
            }
            if (LineVerts.Count >= 2)
            {
                // Lines are drawn after triangles, so in WireframeFilled the edges come out over
                // the fill.
                settings.Device.DrawUserPrimitives<VertexPositionColorTexture>(PrimitiveType.LineList, LineVerts.Data, 0, LineVerts.Count / 2);
            }
        }

        private void BuildBuffers()
        {
            TriangleVerts.Count = 0;
            LineVerts.Count = 0;

            for (int p = 0; p < Polygons.Count; ++p)
            {
                RenderPolygon poly = Polygons[p];
                if (null == poly)
                {
                    continue;
                }
                int n = poly.Count;

                switch (RenderMode)
                {
                    case ERenderMode.PolygonStrip:
                        // A strip of n vertices gives n-2 triangles; for n = 5 they are (0,1,2),
                        // (1,3,2), (2,3,4).
                        for (int i = 0; i + 2 < n; ++i)
                        {
                            // Every other strip triangle is flipped back to the strip's winding.
                            TriangleVerts.Add(poly[i]);
                            TriangleVerts.Add(poly[(i % 2 == 0) ? i + 1 : i + 2]);
                            TriangleVerts.Add(poly[(i % 2 == 0) ? i + 2 : i + 1]);
                        }
                        break;

                    case ERenderMode.TriangleList:
                    case ERenderMode.WireframeFilled:
                        // A fan from vertex 0; for n = 5 this gives (0,1,2), (0,2,3), (0,3,4), and
                        // fewer than 3 vertices give nothing.
                        for (int i = 1; i + 1 < n; ++i)
                        {
                            TriangleVerts.Add(poly[0]);
                            TriangleVerts.Add(poly[i]);
                            TriangleVerts.Add(poly[i + 1]);
                        }
                        break;
                }

                // Plain Wireframe has no case in the switch, so it adds lines only.
                if (RenderMode == ERenderMode.Wireframe || RenderMode == ERenderMode.WireframeFilled)
                {
                    // A closed polygon adds the edge from last back to first through the modulo;
                    // an open one of 4 vertices has 3 edges.
                    int numEdges = poly.bClosed ? n : n - 1;
                    // The n > 1 test keeps a closed one-vertex polygon from adding a 0-to-0 edge.
                    for (int i = 0; i < numEdges && n > 1; ++i)
                    {
                        LineVerts.Add(poly[i]);
                        LineVerts.Add(poly[(i + 1) % n]);
                    }
                }
            }

            bBuffersValid = true;
        }
    }
}
