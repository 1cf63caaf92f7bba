/*
 * Timestamped network data: one updated field, or an object's array of updated fields.
 */
using System;

namespace GameWork
{
    public struct ObjectFieldUpdate
    {
        public TimeSpan Timestamp;
        public FieldNetData TransmittedData;
    }

    public struct ObjectStateUpdate
    {
        public TimeSpan Timestamp;
        public FieldNetData[] UpdatedFields;
    }
}
