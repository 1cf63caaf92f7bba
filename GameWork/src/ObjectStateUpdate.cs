/*
 * Tracks replication state for one networked game object and scores how urgently its fields need
 * sending, with NetTransmit supplying per-field priority weights. GameStateObjectEntry keeps
 * recorded and key frames, a flattened frame with the latest value of each field, and the last
 * transmitted value and time of each field. GetHighestFieldPriority compares live values, read by
 * reflection, against that transmitted state. UpdateAccumulatedTransmittedState has to receive
 * each sent update so that later scores measure change since the last send.
 */
using System;

namespace GameWork
{
    /// <summary>
    /// Applies only to fields; by default there is no base or delta weight and a time weight of 1.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class NetTransmit : System.Attribute
    {
        public float priority;
        public float timepriority;
        public float deltapriority;

        public NetTransmit()
        {
            priority = 0.0f;
            timepriority = 1.0f;
            deltapriority = 0.0f;
        }
    }

    public class GameStateObjectEntry
    {
        public GameStateObject CurrentObject = null;                //reference to the game object
        public short OwningClient = -1;                             //the owner of the object. -1 for none
        public DynamicArray<ObjectStateUpdate> KeyFrames = null;
        public DynamicArray<ObjectStateUpdate> RecordedFrames = null;
        public ObjectStateUpdate FlattenedFrame = new ObjectStateUpdate();
        public ObjectFieldUpdate[] AccumulatedTransmittedState;
        public long TimeOfLastNetworkUpdate = 0;

        /// <summary>
        /// Only owned objects (owner not -1) get frame arrays and per-field slots sized to the
        /// object's net field count. For unowned objects AccumulatedTransmittedState stays null, so
        /// the priority and accumulation methods need an owned entry.
        /// </summary>
        public GameStateObjectEntry(GameStateObject obj, short inOwningClient)
        {
            CurrentObject = obj;
            OwningClient = inOwningClient;

            if (inOwningClient != -1)
            {
                KeyFrames = new DynamicArray<ObjectStateUpdate>();
                RecordedFrames = new DynamicArray<ObjectStateUpdate>();
                FlattenedFrame = new ObjectStateUpdate();
                FlattenedFrame.UpdatedFields = new FieldNetData[obj.GetNetFields().Count];
                AccumulatedTransmittedState = new ObjectFieldUpdate[obj.GetNetFields().Count];
            }

            TimeOfLastNetworkUpdate = 0;
        }

        /// <summary>
        /// Writes each recorded field into its NetIndex slot, so fields absent from this frame keep
        /// their older values; the timestamp becomes the recorded frame's.
        /// </summary>
        public void GenerateFlattenedFrame(ObjectStateUpdate RecordedFrame)
        {
            foreach (FieldNetData UpdatedField in RecordedFrame.UpdatedFields)
            {
                FlattenedFrame.UpdatedFields[(int)UpdatedField.NetIndex] = UpdatedField;
            }

            FlattenedFrame.Timestamp = RecordedFrame.Timestamp;
        }

        /// <summary>
        /// Returns the largest score over non-deprecated fields. For example, DeltaPriority 2 and a
        /// float that moved 0.5 give 1; adding Priority 1 and TimePriority 1 times 3 seconds since
        /// its last send (30,000,000 ticks at 10 million per second) makes 5. An unchanged field
        /// scores 0 however old it is.
        /// </summary>
        public float GetHighestFieldPriority(Microsoft.Xna.Framework.GameTime currentTime)
        {
            DynamicArray<NetFieldInfo> NetFields = CurrentObject.GetNetFields();
            float HighestPriorityFound = 0.0f;
            for (int i = 0; i < NetFields.Count; i++)
            {
                NetFieldInfo nfi = NetFields[i];
                
                if (nfi.bDeprecated == true)
                {
                    continue;
                }

                long TimeSinceLastUpdated = (currentTime.TotalGameTime - AccumulatedTransmittedState[i].Timestamp).Ticks;

                float DeltaPriority = CalculateFieldDeltaPriority(nfi);
                
                if (DeltaPriority != 0)
                {
                    //only apply the other priorities if there actually is a delta to update
                    DeltaPriority += nfi.Priority + nfi.TimePriority * (float)(TimeSinceLastUpdated / 10000000.0);
                }

                if (DeltaPriority > HighestPriorityFound)
                {
                    HighestPriorityFound = DeltaPriority;
                }
            }
            return HighestPriorityFound;
        }

        /// <summary>
        /// Scores how far the live value has moved from the last transmitted one, scaled by
        /// DeltaPriority. Numbers use the absolute difference, and XNA vectors and quaternions the
        /// length of the difference; a null transmitted value is compared against zero or a default
        /// vector. A changed bool returns 1 regardless of DeltaPriority, other types score 0, and
        /// with DeltaPriority 0 only bools can score.
        /// </summary>
        private float CalculateFieldDeltaPriority(NetFieldInfo nfi)
        {
            System.Type t = CurrentObject.GetType();
            // FieldName must name a public field of the object's runtime type, since that is what
            // GetField(string) finds.
            System.Reflection.FieldInfo fi = t.GetField(nfi.FieldName);
            object accumulatedState = AccumulatedTransmittedState[nfi.NetIndex].TransmittedData.Data;
            object value = fi.GetValue(CurrentObject);
            if (typeof(float) == fi.FieldType || typeof(double) == fi.FieldType)
            {
                float FlValue1 = (accumulatedState != null) ? Convert.ToSingle(accumulatedState) : 0f;
                float FlValue2 = Convert.ToSingle(value);
                return (float)Math.Abs((FlValue2 - FlValue1)) * nfi.DeltaPriority;
            }
            else if (typeof(Microsoft.Xna.Framework.Vector2) == fi.FieldType)
            {
                Microsoft.Xna.Framework.Vector2 val1 = (accumulatedState != null)? (Microsoft.Xna.Framework.Vector2)accumulatedState : new Microsoft.Xna.Framework.Vector2();
                Microsoft.Xna.Framework.Vector2 val2 = (Microsoft.Xna.Framework.Vector2)value;
                return (val2 - val1).Length() * nfi.DeltaPriority;
            }
            else if (typeof(Microsoft.Xna.Framework.Vector3) == fi.FieldType)
            {
                Microsoft.Xna.Framework.Vector3 val1 = (accumulatedState != null) ? (Microsoft.Xna.Framework.Vector3)accumulatedState : new Microsoft.Xna.Framework.Vector3();
                Microsoft.Xna.Framework.Vector3 val2 = (Microsoft.Xna.Framework.Vector3)value;
                return (val2 - val1).Length() * nfi.DeltaPriority;
            }
            else if (typeof(Microsoft.Xna.Framework.Vector4) == fi.FieldType)
            {
                Microsoft.Xna.Framework.Vector4 val1 = (accumulatedState != null) ? (Microsoft.Xna.Framework.Vector4)accumulatedState : new Microsoft.Xna.Framework.Vector4();
                Microsoft.Xna.Framework.Vector4 val2 = (Microsoft.Xna.Framework.Vector4)value;
                return (val2 - val1).Length() * nfi.DeltaPriority;
            }
            else if (typeof(Microsoft.Xna.Framework.Quaternion) == fi.FieldType)
            {
                Microsoft.Xna.Framework.Quaternion val1 = (accumulatedState != null) ? (Microsoft.Xna.Framework.Quaternion)accumulatedState : new Microsoft.Xna.Framework.Quaternion();
                Microsoft.Xna.Framework.Quaternion val2 = (Microsoft.Xna.Framework.Quaternion)value;
                return (val2 - val1).Length() * nfi.DeltaPriority;
            }
            else if (typeof(int) == fi.FieldType || typeof(short) == fi.FieldType || typeof(char) == fi.FieldType)
            {
                int iVal1 = (accumulatedState != null) ? Convert.ToInt32(accumulatedState) : 0;
                int iVal2 = Convert.ToInt32(value);
                return (float)Math.Abs(iVal2 - iVal1) * nfi.DeltaPriority;
            }
            else if (typeof(uint) == fi.FieldType || typeof(ushort) == fi.FieldType || typeof(byte) == fi.FieldType)
            {
                uint uiVal1 = (accumulatedState != null) ? Convert.ToUInt32(accumulatedState) : 0;
                uint uiVal2 = Convert.ToUInt32(value);
                // Widened to long before subtracting, so a decrease does not wrap around as uint.
                return (float)Math.Abs((long)uiVal2 - (long)uiVal1) * nfi.DeltaPriority;
            }
            else if (typeof(bool) == fi.FieldType)
            {
                bool Val1 = (accumulatedState != null) ? (bool)accumulatedState : false;
                bool Val2 = (bool)value;
                if (Val2 != Val1)
                {
                    return 1f;
                }
            }
            return 0;
        }

        /// <summary>
        /// Stores each sent field's data and the update's timestamp in its NetIndex slot; a null
        /// field list changes nothing.
        /// </summary>
        public void UpdateAccumulatedTransmittedState(ObjectStateUpdate transmittedFields)
        {
            if (transmittedFields.UpdatedFields != null)
            {
                foreach (FieldNetData fnd in transmittedFields.UpdatedFields)
                {
                    AccumulatedTransmittedState[(int)fnd.NetIndex].Timestamp = transmittedFields.Timestamp;
                    AccumulatedTransmittedState[(int)fnd.NetIndex].TransmittedData = fnd;
                }
            }
        }
    }


}
