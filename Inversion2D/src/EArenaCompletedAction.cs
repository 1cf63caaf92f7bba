/*
 * Sets what follows a finished arena: the next arena or an intermission.
 */
using GameWork;
using GameWork.Serialization;

namespace Inversion2D
{
    public enum EArenaCompletedAction
    {
        NextArena,
        Intermission,
    }
}
