namespace GameWork.Graphics
{
    /// <summary>
    /// How a list of points is joined when drawn.
    /// </summary>
    public enum PointListDrawType
    {
        PointList,
        LineList,
        LineStrip,
        TriangleList,
        TriangleStrip,
        /// <summary>
        /// Each point drawn as a square of two triangles (six vertices).
        /// </summary>
        Quad
    }
}
