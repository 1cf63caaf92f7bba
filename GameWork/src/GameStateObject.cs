using System;
using System.Collections;
using System.IO;
using System.Reflection;
using GameWork.Serialization;
using GameWork.Types;
using Microsoft.Xna.Framework;
using GameWork.NetWork;

namespace GameWork
{
	public abstract class GameStateObject
	{
        public const short UndefinedClassID = -1;
        public const ushort GameSerializationVersion = 0;

        /// <summary>
        /// NetID for this object; identifies this object uniqely across the network.
        /// 
        /// </summary>
        [NonDuplicatable]
        public readonly short NetID;

        /// <summary>
        /// What is the NetID of the last NetObject created;
        /// used to ensure every object has a unique NetID when created on the server.
        /// </summary>
        private static short LastAssignedNetID = UndefinedClassID;

        // Maps NetIDs to GameStateObjectEntry references, used for many lookups and iterations.
        public static HashTableForReferences<GameStateObjectEntry> ObjectsHash = new HashTableForReferences<GameStateObjectEntry>(1000);

        protected static bool bPopulatingNetFields
        {
            get;
            private set;
        }
        private static bool bRecordingForPlayback = true;

        /// <summary>
        /// How often we should collect state and add the frame to the RecordedFrames array
        /// </summary>
        private static TimeSpan RecordedFrameInterval = new TimeSpan(666666);

        /// <summary>
        /// How often we should collect state and add the frame to the KeyFrames array
        /// </summary>
        private static TimeSpan KeyFrameInterval = new TimeSpan(10000000);

		public short GetClassID()
		{
            return GameStateClassRegistry.GetClassID(this);
		}

        public DynamicArray<NetFieldInfo> GetNetFields()
        {
            return GameStateClassRegistry.GetNetFields(this);
        }

        #region assigned owning clients

        public int GetOwningClient()
        {
            // Requires the object to still be in ObjectsHash; after Destroy the lookup result is
            // dereferenced without a check.
            GameStateObjectEntry quickEntry = GameStateObject.ObjectsHash.Find((uint)NetID);
            return quickEntry.OwningClient;
        }

        public virtual void SetOwningClient(NetworkClient client)
        {
            GameStateObjectEntry quickEntry = GameStateObject.ObjectsHash.Find((uint)NetID);
            quickEntry.OwningClient = client.NetID;
        }
        #endregion

        #region FindObjects
        /// <summary>
        /// Find a NetObject by its NetID and classID
        /// </summary>
        /// <param name="NetID">
        /// Net ID assigned by server. (general identifier)</param>
        /// <param name="ClassID">
        /// Class ID of object. This is required since the client and server create
        /// NetIDs as they need them, so NetIDs are not the same across invocations.
        /// If you don't care about the ClassID, pass in UndefinedClassID (-1)</param>
        /// <returns>
        /// The NetObject corresponding to the given NetID and classID. Null if none was found.
        /// </returns>
        static public GameStateObject GetObject(System.Int16 NetID, System.Int16 ClassID)
        {
            // ClassID takes no part in the lookup; it only appears in the log message.
            GameStateObjectEntry quickEntry = GameStateObject.ObjectsHash.Find((uint)NetID);
            if (quickEntry == null)
            {
                System.Console.WriteLine("Could not find net object with NetID " + NetID + " and ClassID " + ClassID);
                return null;
            }
            else
            {
                
                GameStateObject result = quickEntry.CurrentObject;
                return result;
            }
        }

        /// <summary>
        /// Find a NetObject by its NetID
        /// </summary>
        /// <param name="NetID">
        /// Net ID assigned by server. (general identifier)</param>
        /// <returns>
        /// The NetObject corresponding to the given NetID. Null if none was found.
        /// </returns>
        static public GameStateObject GetObject(System.Int16 NetID)
        {
            return GetObject(NetID, UndefinedClassID);
        }

        static private GameStateObjectEntry GetObjectEntry(System.Int16 NetID, System.Int16 ClassID)
        {
            // Unlike GetObject, a NetID that is not registered makes this throw when CurrentObject
            // is read.
            GameStateObjectEntry quickEntry = GameStateObject.ObjectsHash.Find((uint)NetID);
            GameStateObject result = quickEntry.CurrentObject;
            return quickEntry;
        }

        static private GameStateObjectEntry GetObjectEntry(System.Int16 NetID)
        {
            return GetObjectEntry(NetID, UndefinedClassID);
        }
        #endregion

        /// <summary>
        /// Convert a CLR type to its representative NetField Type
        /// </summary>
        /// <param name="inType">A CLR Type</param>
        /// <returns>A NetField type, or EFieldType.Object if unrecognized</returns>
        public static EFieldType ConvertFieldType(System.Type inType)
        {
			// System.Int32 and SByte have no case here and fall through to Object.
			if (typeof(System.Boolean) == inType)
			{
				return EFieldType.Boolean;
			}
			else if (typeof(System.Byte) == inType)
			{
				return EFieldType.Byte;
			}
			else if (typeof(System.Char) == inType)
			{
				return EFieldType.Char;
			}
			else if (typeof(System.Int16) == inType)
			{
				return EFieldType.Int16;
			}
			else if (typeof(System.UInt16) == inType)
			{
				return EFieldType.UInt16;
			}
			else if (typeof(System.UInt32) == inType)
			{
				return EFieldType.UInt32;
			}
			else if (typeof(System.Int64) == inType)
			{
				return EFieldType.Int64;
			}
			else if (typeof(System.UInt64) == inType)
			{
				return EFieldType.UInt64;
			}
			else if (typeof(System.Single) == inType)
			{
				return EFieldType.Float32;
			}
			else if (typeof(System.Double) == inType)
			{
				return EFieldType.Float64;
			}
			else if (typeof(Microsoft.Xna.Framework.Vector2) == inType)
			{
				return EFieldType.Vector2;
			}
			else if (typeof(Microsoft.Xna.Framework.Vector3) == inType)
			{
				return EFieldType.Vector3;
			}
			else if (typeof(Microsoft.Xna.Framework.Vector4) == inType)
			{
				return EFieldType.Vector4;
			}
			else if (typeof(Microsoft.Xna.Framework.Quaternion) == inType)
			{
				return EFieldType.Quaternion;
			}
			else if (typeof(Microsoft.Xna.Framework.Matrix) == inType)
			{
				return EFieldType.Matrix;
			}
            // Arrays
            else if (typeof(System.Collections.ArrayList) == inType || inType.IsSubclassOf(typeof(DynamicArrayBase)))
            {
                return EFieldType.Array;
            }
			// Catch-all
			else
				return EFieldType.Object;
        }

        /// <summary>
        /// Create a FieldNetData entry for the given field, along with a NetFieldInfo object (for type data)
        /// </summary>
        /// <param name="rfi">FieldInfo that we're mapping to a net field</param>
        /// <param name="nfi">NetFieldInfo object</param>
        /// <returns>An initialized FieldNetData object.</returns>
        private FieldNetData GenerateFieldNetData(System.Reflection.FieldInfo rfi, NetFieldInfo nfi)
        {
            FieldNetData result = new FieldNetData();
            result.Data = rfi.GetValue(this);
            // NetIndex is narrowed to UInt16; indices are positions in nets, so they stay within
            // that range.
            result.NetIndex = (System.UInt16)nfi.NetIndex;
            result.FieldType = ConvertFieldType(rfi.FieldType);
			if (EFieldType.Array == result.FieldType)
			{
				System.Type elementType = rfi.FieldType.GetElementType();
				result.ArrayElementType = (elementType != null) ? ConvertFieldType(elementType) : EFieldType.Object;
			}
			else
			{
				result.ArrayElementType = EFieldType.Invalid;
			}

			return result;
        }

        /// <summary>
        /// Updates the state of this object with fields
        /// held in fieldUpdates.
        /// </summary>
        /// <param name="fieldUpdates">DynamicArray of FieldNetData objects.</param>
        public void UpdateFields(DynamicArray<FieldNetData> fieldUpdates)
        {
            DynamicArray<NetFieldInfo> nets = GetNetFields();
            System.Type t = this.GetType();
            // Unlike UpdateStateData, this applies entries for deprecated fields too; out-of-range
            // indices, empty slots and missing fields are skipped.
            for (int i = 0; i < fieldUpdates.Count; i++)
            {
                int netIndex = fieldUpdates[i].NetIndex;
                if (netIndex < 0 || netIndex >= nets.Count)
                {
                    continue;
                }
                NetFieldInfo nfi = nets[netIndex];
                if (nfi == null)
                {
                    continue;
                }
                // GetField without binding flags finds only public fields, so a non-public net
                // field yields null and is skipped by CanAssignFieldValue.
                System.Reflection.FieldInfo rfi = t.GetField(nfi.FieldName);
                if (!CanAssignFieldValue(rfi, fieldUpdates[i].Data))
                {
                    continue;
                }
                rfi.SetValue(this, fieldUpdates[i].Data);
            }
        }

        private static bool CanAssignFieldValue(System.Reflection.FieldInfo rfi, object value)
        {
            if (rfi == null)
            {
                return false;
            }
            // A null value is accepted for any field; otherwise the value must be an instance of
            // the field type, so a boxed int does not fit a short field and is dropped.
            return value == null || rfi.FieldType.IsInstanceOfType(value);
        }


        #region Constructor and Destructor

        /// <summary>
        /// Sets up the net info for this object.
        /// If you use this constructor, you already know what NetID to use.
        /// </summary>
        /// <param name="ID">NetID to use for this object</param>
		protected GameStateObject(System.Int16 ID, System.Int16 inOwningClient)
		{
            NetID = ID;

			GameStateObjectEntry objEntry = new GameStateObjectEntry(this, inOwningClient);
			// The uint cast sign-extends a negative NetID, so -1 becomes 4294967295; every lookup
			// uses the same cast, so keys stay consistent. This constructor does not advance
			// LastAssignedNetID.
			GameStateObject.ObjectsHash.Set(
				(uint)NetID,
				objEntry);
        }

        /// <summary>
        /// Sets up the net info for this object.
        /// This constructor creates a unique NetID based on how many objects
        /// have been created since this one.
        /// </summary>
        protected GameStateObject(System.Int16 inOwningClient)
        {
            // LastAssignedNetID starts at -1, so the first automatic ID is 0. Short arithmetic is
            // unchecked by default, so after 32767 the next ID wraps to -32768.
            NetID = ++LastAssignedNetID;

            GameStateObjectEntry objEntry = new GameStateObjectEntry(this, inOwningClient);
            GameStateObject.ObjectsHash.Set(
                (uint)NetID,
                objEntry);
        }

        public abstract float GetOutgoingNetPriority(Vector3 PointOfReference);

        /// <summary>
        /// Removes this object from the object table.
        /// </summary>
        public virtual void Destroy()
        {
			GameStateObject.ObjectsHash.Remove((uint)NetID);
        }

        ~GameStateObject() 
        {
        }
        #endregion


        // Disk Serialization of Net Field Data

        #region Disk Serialization of Net Fields
        private string GetClassNetFieldsFileName()
        {
            // The file name is the type's full name including its namespace, under the GO folder
            // of the game data path.
            return System.IO.Path.Combine(GetClassNetFieldsPath(), this.GetType().ToString());
        }

        private string GetClassNetFieldsPath()
        {
            return System.IO.Path.Combine(FileHelpers.GetGameDataPath(), "GO");
        }

        private NetFieldInfo GetNetField(string name)
        {
            DynamicArray<NetFieldInfo> nets = GetNetFields();
            for (int i = 0; i < nets.Count; i++)
            {
                NetFieldInfo nfi = nets[i];
                if (name == nfi.FieldName)
                {
                    return nfi;
                }
            }

            return null;
        }

        /// <summary>
        /// Updates the net fields for this type of object - called only at system startup,
        /// or when ResetNetFields() has been called previously (tools only).
        /// </summary>
        /// <returns></returns>
        /// 
        public bool PopulateNetFields()
        {
            UpdateNetFieldsFromReflection();
            SetNetFieldsInitialized(true);
            return true;
        }

        public static void PopulateNetFieldsInAssembly(System.Reflection.Assembly ass)
        {
            System.Type baseClass = typeof(GameStateObject);
            
            // Constructors can read bPopulatingNetFields to tell a throwaway instance used for
            // field discovery from a real one.
            bPopulatingNetFields = true;
            System.String assname = ass.GetName().Name;

            System.Type[] ts = ass.GetTypes();
            foreach (System.Type t in ts)
            {
                // Each concrete subclass needs a parameterless constructor, public or not. The
                // throwaway instance registers in ObjectsHash from its constructor, and may take a
                // NetID, until Destroy removes it; net fields are held per class, so one instance
                // populates the list for the whole class.
                if (t.IsSubclassOf(baseClass) && !t.IsAbstract)
                {
                    // Create an instance of the object
                    GameStateObject o = (GameStateObject)System.Activator.CreateInstance(t, true);

                    // Populate the net fields in this object
                    o.PopulateNetFields();

                    // Destroy so that we don't leak memory.
                    o.Destroy();
                }
            }
            bPopulatingNetFields = false;
        }

        /// <summary>
        /// Read or write an array of NetField objects from/to disk.
        /// Expects an xml file of NetFields to be already initialized.
        /// If the file exists, the fields that do not exist in code will
        /// be marked deprecated. New fields that do not exist on disk
        /// will be initialized with defaults.
        /// </summary>
        /// <param name="bRead"></param>
        protected void DiskSerializeNetFields(bool bRead)
        {   
            DynamicArray<NetFieldInfo> nets = GetNetFields();

            string callingAssemblyName = Assembly.GetCallingAssembly().FullName;

			string path = GetClassNetFieldsFileName();
			
            FileStream fs = null;
			if (bRead)
			{
                string pathNoFile = GetClassNetFieldsPath();
                if (!Directory.Exists(pathNoFile))
                {
                    Directory.CreateDirectory(pathNoFile);
                }

				try
				{
                    if (File.Exists(path))
                    {
                        fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                        XmlSerializer xmls = new XmlSerializer(fs, bRead); 
                            
                        using (fs)
                        {                                
                            if (fs != null)
                            {
                                // Serialize in any nets from disk into a temporary array
								NetFieldInfo[] diskArray;
								// An empty file adds nothing, but every entry already in nets is
								// still marked deprecated below; UpdateNetFieldsFromReflection
								// clears the mark on fields still declared.
								if (fs.Length > 0)
								{
									diskArray = new NetFieldInfo[0];  // Just to act as template for deserialization
									diskArray = (NetFieldInfo[])xmls.Serialize(diskArray, false);
									xmls.PostLoad();

									// Add those nets to the accumulated DynamicArray of nets.
									nets.Add(diskArray);
								}

								// Mark everything deprecated so we can find deprecated fields easily.
								for (int i = 0; i < nets.Count; i++)
								{
									NetFieldInfo nfi = nets[i];
									nfi.bDeprecated = true;
								}                                
                            }
                        }
                        xmls.Close();

                    }
				}
				catch (Exception e)
				{
					Exception newe = new Exception("Could not " + (bRead ? "read" : "write") + " class net field file: " + path, e);
					throw newe;
				}
			}
			else
			{
				fs = File.Open(path, FileMode.Create, FileAccess.Write);
                XmlSerializer xmls = new XmlSerializer(fs, bRead);

                using (fs)
                {
                    if (fs != null)
                    {   
                        // nets.Data may be longer than Count, so only the first Count entries are
                        // copied into an exactly sized array before writing.
                        NetFieldInfo[] writeArray = new NetFieldInfo[nets.Count];
                        if (nets.Count > 0)
                            Array.Copy(nets.Data, writeArray, writeArray.Length);
                        xmls.Serialize(writeArray, true);
                    }
                }
                xmls.Close();
			}
			
			if ( fs != null )
			{
                fs.Dispose();
			}
        }
        #endregion



        protected void UpdateNetFieldsFromReflection( )
        {
            DynamicArray<NetFieldInfo> nets = GetNetFields();

            // Enumerate all fields in derived class, including non-public fields
            System.Reflection.FieldInfo[] fieldList = this.GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            foreach (System.Reflection.FieldInfo fi in fieldList)
            {
                System.Attribute[] attrs = System.Attribute.GetCustomAttributes(fi, false);
                foreach (System.Attribute a in attrs)
                {
                    // Exact type match, so an attribute derived from NetTransmit is not
                    // recognised.
                    if (a.GetType() == typeof(NetTransmit))
                    {
                        NetFieldInfo nfi = GetNetField(fi.Name);
                        if ( nfi == null )
						{
                            nfi = new NetFieldInfo();
                            nfi.FieldName = fi.Name;
                            // NetIndex is the list position at the time of adding, so indices are
                            // append-only: a name already in the list, from disk or an earlier
                            // pass, keeps its index, and a new field takes the next one.
                            // Reflection does not promise a field order, so fresh indices follow
                            // whatever order GetFields returns.
                            nfi.NetIndex = nets.Count;
                            nets.Add(nfi);
                        }
                        // Clears the mark set when the disk file was read; entries still flagged
                        // afterwards no longer exist in code.
                        nfi.bDeprecated = false;
                        
                        NetTransmit attrT = (NetTransmit)a;
                        nfi.Priority = attrT.priority;
                        nfi.DeltaPriority = attrT.deltapriority;
                        nfi.TimePriority = attrT.timepriority;
                    }
                }
            }
        }

        private void SetNetFieldsInitialized(bool bInitialized)
        {
            GameStateClassRegistry.SetNetFieldsInitialized(this, bInitialized);
        }

        private bool AreNetFieldsInitialized()
        {
            return GameStateClassRegistry.AreNetFieldsInitialized(this);
        }

        public ObjectStateUpdate GenerateNetFieldsKeyframe(GameTime currentTime)
        {
            ObjectStateUpdate nfd;
            System.Type t = this.GetType();

            DynamicArray<NetFieldInfo> nets = GetNetFields();

            nfd.Timestamp = currentTime.TotalGameTime;
            nfd.UpdatedFields = new FieldNetData[nets.Count];
            for (int i = 0; i < nets.Count; i++)
            {
                NetFieldInfo nfi = nets[i];
                // Deprecated fields leave their slot unset, so the keyframe array stays indexed by
                // net index with gaps.
                if (!nfi.bDeprecated)
                {
                    System.Reflection.FieldInfo rfi = t.GetField(nfi.FieldName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    nfd.UpdatedFields[i] = GenerateFieldNetData(rfi, nfi);
                }
            }

            return nfd;
        }

        public ObjectStateUpdate GenerateNetFieldsRecordedFrame(GameTime currentTime)
        {
            ObjectStateUpdate nfd;
            System.Type t = this.GetType();

            GameStateObjectEntry entry = GetObjectEntry(NetID, GetClassID());
            DynamicArray<NetFieldInfo> nets = GetNetFields();

            nfd.Timestamp = currentTime.TotalGameTime;

            int numChangedFields = 0;

            bool[] fieldWasChanged = new bool[nets.Count];

            for (int i = 0; i < nets.Count; i++)
            {
                NetFieldInfo nfi = nets[i];
                if (!nfi.bDeprecated)
                {
                    System.Reflection.FieldInfo rfi = t.GetField(nfi.FieldName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    object pointVal = rfi.GetValue(this);
                    // FlattenedFrame.UpdatedFields is indexed by net index, so it must have one
                    // slot per entry in nets, in the same order. This method only reads it.
                    object frameVal = entry.FlattenedFrame.UpdatedFields[i].Data;

                    // Boxed value types compare by value; reference-typed fields use their own
                    // Equals, which for ArrayList is identity, so changing its contents in place
                    // is not seen as a change.
                    if (!object.Equals(pointVal, frameVal))
                    {
                        fieldWasChanged[i] = true;
                        numChangedFields++;
                    }
                }
            }

            // The first pass counts changes so the output array is sized exactly. Only changed
            // fields go in, in ascending net index, each carrying its NetIndex so the receiver can
            // map it back; with no changes the array is empty.
            nfd.UpdatedFields = new FieldNetData[numChangedFields];

            int f = 0;
            for (int i = 0; i < nets.Count; i++)
            {
                if (fieldWasChanged[i])
                {
                    NetFieldInfo nfi = nets[i];
                    System.Reflection.FieldInfo rfi = t.GetField(nfi.FieldName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    nfd.UpdatedFields[f] = GenerateFieldNetData(rfi, nfi);
                    f++;
                }
            }

            return nfd;
        }

        /// <summary>
        /// This gets called to record state frames and keyframes for
        /// this game object.
        /// </summary>
        public void RecordFrame(GameTime currentTime)
        {
            GameStateObjectEntry entry = GetObjectEntry(NetID, GetClassID());
            // Both RecordedFrames and KeyFrames must already hold at least one frame; an empty
            // list gives index -1 here.
            ObjectStateUpdate lastRecordedFrame = entry.RecordedFrames[entry.RecordedFrames.Count - 1];

            // if it has been too long since the last time we recorded a frame...
            if (currentTime.TotalGameTime - lastRecordedFrame.Timestamp >= RecordedFrameInterval)
            {
                ObjectStateUpdate lastKeyFrame = entry.KeyFrames[entry.KeyFrames.Count - 1];
                // KeyFrameInterval is 10,000,000 ticks, one second, and RecordedFrameInterval is
                // 666,666 ticks, about 66.7 ms, so roughly 15 recorded frames fall between
                // keyframes. When a keyframe is due it is stored instead of a recorded frame, and
                // RecordedFrames keeps its older timestamp, so the next call records a change
                // frame straight away.
                if (currentTime.TotalGameTime - lastKeyFrame.Timestamp >= KeyFrameInterval)
                {
                    ObjectStateUpdate keyframe = GenerateNetFieldsKeyframe(currentTime);
                    entry.KeyFrames.Add(keyframe);
                    return;
                }
                ObjectStateUpdate recordedFrame = GenerateNetFieldsRecordedFrame(currentTime);
                entry.RecordedFrames.Add(recordedFrame);
            }
        }

        public ObjectStateUpdate GenerateNetFieldsUpdateForNetworkTransmission(GameTime currentTime)
        {
            ObjectStateUpdate nfd;
            System.Type t = this.GetType();

            GameStateObjectEntry entry = GetObjectEntry(NetID, GetClassID());
            // AccumulatedTransmittedState is indexed by net index and is only read here; nothing
            // in this method records what was sent, so the same difference is reported again until
            // that state is updated.
            ObjectFieldUpdate[] fields = entry.AccumulatedTransmittedState;
            DynamicArray<NetFieldInfo> nets = GetNetFields();

            nfd.Timestamp = currentTime.TotalGameTime;
            // Unlike recorded frames, UpdatedFields stays null when nothing changed, so callers
            // must check for null before sending or applying it.
            nfd.UpdatedFields = null;

            int numChangedFields = 0;

            bool[] fieldWasChanged = new bool[nets.Count];

            for (int i = 0; i < nets.Count; i++)
            {
                NetFieldInfo nfi = nets[i];
                if (!nfi.bDeprecated)
                {
                    System.Reflection.FieldInfo rfi = t.GetField(nfi.FieldName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    object pointVal = rfi.GetValue(this);
                    object lastVal = fields[i].TransmittedData.Data;

                    if (!object.Equals(pointVal, lastVal))
                    {
                        fieldWasChanged[i] = true;

                        numChangedFields++;
                    }
                }
            }

            if (numChangedFields > 0)
            {
                nfd.UpdatedFields = new FieldNetData[numChangedFields];

                int f = 0;
                for (int i = 0; i < nets.Count; i++)
                {
                    if (fieldWasChanged[i])
                    {
                        NetFieldInfo nfi = nets[i];
                        System.Reflection.FieldInfo rfi = t.GetField(nfi.FieldName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        nfd.UpdatedFields[f] = GenerateFieldNetData(rfi, nfi);
                        f++;
                    }
                }
            }
            return nfd;
        }

        public void UpdateStateData(FieldNetData[] inFieldsToUpdate)
        {
            System.Type t = this.GetType();

            DynamicArray<NetFieldInfo> nets = GetNetFields();

            // Iterate through all the received updated fields
            foreach (FieldNetData fnd in inFieldsToUpdate)
            {
                int netIndex = fnd.NetIndex;
                if (netIndex < 0 || netIndex >= nets.Count)
                {
                    continue;
                }
                NetFieldInfo nfi = nets[netIndex];
                // Deprecated fields are ignored, so data for a field removed from code is dropped
                // rather than applied.
                if (nfi != null && !nfi.bDeprecated)
                {
                    System.Reflection.FieldInfo rfi = t.GetField(nfi.FieldName);
                    if (CanAssignFieldValue(rfi, fnd.Data))
                    {
                        rfi.SetValue(this, fnd.Data);
                    }
                }
            }
        }
	}
}
