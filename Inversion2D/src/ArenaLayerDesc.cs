/*
 * Describes an arena layer by its distance, editable from 0 to 10000.
 */
using GameWork;
using GameWork.Serialization;

namespace Inversion2D
{
    public struct ArenaLayerDesc
    {
        [EditableAttribute(Min = 0, Max = 10000)]
        [DiskSerializableAttribute]
        public float Distance;
    }
}
