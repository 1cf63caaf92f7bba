/*
 * Game session states: inactive, unloading, loading, fighting and intermission.
 */
namespace Inversion2D
{
    public enum EGameStatus
    {
        Inactive,
        Unloading,
        Loading,
        Fighting,
        Intermission,
    }
}
