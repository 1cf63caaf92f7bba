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
        TriangleStrip
    }
}
