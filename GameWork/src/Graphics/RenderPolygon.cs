using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameWork.Graphics
{
    /// <summary>
    /// Represents a renderable polygon.
    /// </summary>
    public class RenderPolygon : DynamicArray<VertexPositionColorTexture>
    {
        /// <summary>
        /// Gets or sets whether or not the polygon is closed, in other words should it be rendered as a loop or a line.
        /// </summary>
        public bool bClosed;

        /// <summary>
        /// Gets or sets the flag for whether or not the polygon has been modified and needs a buffer update.
        /// </summary>
        public bool bModified;

        /// <summary>
        /// Gets or sets the default vertex color. This color is set when a new point is added. Vertex colors can be overwritten after being added
        /// by calling ApplyVertexColor().
        /// </summary>
        public Color DefaultVertexColor = Color.White;

        /// <summary>
        /// Constructor
        /// </summary>
        public RenderPolygon() : base()
        {

        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="capacity">Initial Capacity of the current polygon segment.</param>
        public RenderPolygon(int capacity) : base(capacity)
        {
        }

        /// <summary>
        /// Clears all the vertices on this polygon.
        /// </summary>
        public void ClearVertices()
        {
            // Only the count is reset; the backing array keeps its capacity and old vertex data,
            // so a later AddPoint reuses the slot and must overwrite every field it cares about.
            this.Count = 0;
            bModified = true;
        }

        /// <summary>
        /// Adds a new point to the polygon.
        /// </summary>
        /// <param name="point"></param>
        public void AddPoint(Vector2 point)
        {
            // Count is raised before writing so that the new last slot is data[count - 1]; this
            // relies on the Count setter growing the backing array when needed. The texture
            // coordinate of a reused slot is left as it was.
            this.Count++;
            bModified = true;
            this.data[count - 1].Position = new Vector3(point.X, point.Y, 0.0f);
            this.data[count - 1].Color = DefaultVertexColor;

        }

        /// <summary>
        /// Adds a new point to the polygon
        /// </summary>
        /// <param name="point"></param>
        public void AddPoint(Vector3 point)
        {
            // Same order as the Vector2 overload: grow first, then fill the new last slot. The
            // texture coordinate is not written and keeps whatever the slot held.
            this.Count++;
            bModified = true;
            this.data[count - 1].Position = point;
            this.data[count - 1].Color = DefaultVertexColor;
        }

        /// <summary>
        /// Adds a new point to the polygon.
        /// </summary>
        /// <param name="point"></param>
        public void AddPoint(Vector2 point, Vector2 textureCoords)
        {
            // A Vector2 point is placed at z = 0, so (3, 4) becomes (3, 4, 0).
            this.Count++;
            bModified = true;
            this.data[count - 1].Position = new Vector3(point.X, point.Y, 0.0f);
            this.data[count - 1].Color = DefaultVertexColor;
            this.data[count - 1].TextureCoordinate = textureCoords;
        }

        /// <summary>
        /// Adds a new point to the polygon, with texture coordinates set as well.
        /// </summary>
        /// <param name="point"></param>
        /// <param name="textureCoords"></param>
        public void AddPoint(Vector3 point, Vector2 textureCoords)
        {
            this.Count++;
            bModified = true;
            this.data[count - 1].Position = point;
            this.data[count - 1].Color = DefaultVertexColor;
            this.data[count - 1].TextureCoordinate = textureCoords;
        }

        /// <summary>
        /// Sets the value of a point at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="point"></param>
        public void SetPoint(int index, Vector2 point)
        {
            // The index is not checked against Count, so only indices below Count change a vertex
            // that is drawn. The color is reset to DefaultVertexColor, which discards any
            // per-vertex color set earlier.
            bModified = true;
            this.data[index].Position = new Vector3(point.X, point.Y, 0.0f);
            this.data[index].Color = DefaultVertexColor;
        }

        /// <summary>
        /// Sets the value of a point at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="point"></param>
        public void SetPoint(int index, Vector3 point)
        {
            bModified = true;
            this.data[index].Position = point;
            this.data[index].Color = DefaultVertexColor;
        }

        /// <summary>
        /// Sets the value of a point at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="point"></param>
        public void SetPoint(int index, Vector2 point, Vector2 textureCoords)
        {
            bModified = true;
            this.data[index].Position = new Vector3(point.X, point.Y, 0.0f);
            this.data[index].Color = DefaultVertexColor;
            this.data[index].TextureCoordinate = textureCoords;
        }

        /// <summary>
        /// Sets the value of a point at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="point"></param>
        public void SetPoint(int index, Vector3 point, Vector2 textureCoords)
        {
            bModified = true;
            this.data[index].Position = point;
            this.data[index].Color = DefaultVertexColor;
            this.data[index].TextureCoordinate = textureCoords;
        }

        /// <summary>
        /// Applies a new vertex color on all points, as well as sets the new default vertex color.
        /// </summary>
        public void ApplyVertexColor(Color color)
        {
            // The default is updated before it is applied so that points added later get the same
            // color as the existing ones.
            bModified = true;
            DefaultVertexColor = color;
            ApplyDefaultVertexColor();
        }

        /// <summary>
        /// Applies the default vertex color to all points on this polygon
        /// </summary>
        public void ApplyDefaultVertexColor()
        {
            bModified = true;
            for (int i = 0; i < Count; ++i)
            {
                // Only the first Count vertices are recolored; slots beyond Count keep stale
                // colors until they are reused.
                Data[i].Color = DefaultVertexColor;
            }
        }
    }
}
