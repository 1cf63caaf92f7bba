/*
 * Pairs a game state object entry with a float priority for sorting.
 */
using Microsoft.Xna.Framework;
using GameWork.Types;
using GameWork.Streaming;


namespace GameWork.Sort
{
    internal struct ObjectPrioritySortInfo
    {
        public GameStateObjectEntry ObjectEntry;
        public float Priority;
    }
}
