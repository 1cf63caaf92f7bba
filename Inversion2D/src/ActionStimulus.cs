/*
 * Pairs editable, disk-saved filters on stimulus event and source; both enums are bit fields, so
 * flags combine.
 */
using GameWork;
using GameWork.Serialization;

namespace Inversion2D
{
    public struct ActionStimulus
    {
        [EditableAttribute]
        [DiskSerializableAttribute]
        public EActionStimulusEvent EventFilter;
        [EditableAttribute]
        [DiskSerializableAttribute]
        public EActionStimulusSource SourceFilter;
    }
}
