/*
 * Seven anchor positions an image can be aligned to.
 */
namespace GameWork.Graphics
{
    public enum EImageAlignment
    {
        Center,
        TopCenter,
        BottomCenter,
        TopLeft,
        BottomLeft,
        TopRight,
        BottomRight
    }
}
