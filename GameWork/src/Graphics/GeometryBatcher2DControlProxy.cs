/*
 * Gathers 2D geometry on the control side as a list of batches over one shared vertex list, for a
 * GeometryBatcher2D render object to draw. A caller calls BeginBatch, then AddVertex once per
 * vertex, then EndBatch, which counts the primitives from the vertices added since BeginBatch.
 * Propagate swaps the filled batch and vertex arrays with the render object's arrays and empties
 * the ones it takes back, so the two sides trade storage instead of copying it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork.Threading;

namespace GameWork.Graphics
{
    public class GeometryBatcher2DControlProxy : RenderControlProxy
    {
        /// <summary>
        /// The batch being built between BeginBatch and EndBatch; EndBatch fills in its primitive
        /// count and appends it to Batches.
        /// </summary>
        protected GeometryBatcher2D.Batch BuilderBatch;
        protected DynamicArray<GeometryBatcher2D.Batch> Batches = new DynamicArray<GeometryBatcher2D.Batch>();
        protected DynamicArray<GeometryBatcher2D.SimpleVertex> VertexBuffer 
            = new DynamicArray<GeometryBatcher2D.SimpleVertex>();

        public GeometryBatcher2DControlProxy(Scene scene) : base(scene)
        {
        }

        public override ThreadedRenderObject CreateRenderObject()
        {
            return new GeometryBatcher2D(this);
        }

        public void BeginBatch(Material mat, string texture, PrimitiveType primType)
        {
            BuilderBatch.Material = mat;
            BuilderBatch.Texture = texture;
            BuilderBatch.PrimType = primType;
            // Records where this batch's vertices start in the shared list, so EndBatch can count
            // only the vertices added since then.
            BuilderBatch.FirstVertex = VertexBuffer.Count;
            BuilderBatch.NumPrims = 0; // this will be filled in on EndBatch
        }

        public void EndBatch()
        {
            // Vertices added since BeginBatch, e.g. 7 when FirstVertex is 3 and the list now holds
            // 10.
            int numVertices = VertexBuffer.Count - BuilderBatch.FirstVertex;
            int numPrims = 0;
            // With 7 vertices a LineList gives 3 lines and a TriangleList gives 2 triangles
            // (integer division drops the leftover vertex), and a TriangleStrip gives 5; any other
            // primitive type leaves the count at 0.
            switch(BuilderBatch.PrimType)
            {
                case PrimitiveType.LineList:
                    numPrims = numVertices / 2;
                    break;
                case PrimitiveType.TriangleList:
                    numPrims = numVertices / 3;
                    break;
                case PrimitiveType.TriangleStrip:
                    numPrims = numVertices - 2;
                    break;
            }
            BuilderBatch.NumPrims = numPrims;

            Batches.Add(BuilderBatch);
        }

        public void AddVertex(GeometryBatcher2D.SimpleVertex vert)
        {
            VertexBuffer.Add(vert);
        }

        public override void Propagate(IThreadedControlObject o)
        {
            // The base class propagates its own state first; then both arrays are exchanged rather
            // than copied.
            base.Propagate(o);
            GeometryBatcher2D obj = (GeometryBatcher2D)o;
            DynamicArray<GeometryBatcher2D.Batch> swapBatches = obj.Batches;
            obj.Batches = this.Batches;
            this.Batches = swapBatches;
            // The array taken back from the render object still holds its old batches, so
            // resetting Count makes it empty for the next round of BeginBatch/EndBatch calls.
            this.Batches.Count = 0;

            DynamicArray<GeometryBatcher2D.SimpleVertex> swapVertices = obj.VertexBuffer;
            obj.VertexBuffer = this.VertexBuffer;
            this.VertexBuffer = swapVertices;
            this.VertexBuffer.Count = 0;
        }
    }
}
