/*
 * Four bot difficulty levels, ordered Easy, Normal, Hard, Master.
 */
namespace Inversion2D
{
    public enum EBotDifficulty
    {
        Easy,
        Normal,
        Hard,
        Master,
    }
}
