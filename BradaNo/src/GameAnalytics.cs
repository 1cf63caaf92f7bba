/*
 * Central static front end for gameplay metrics: each StoreMetrics call stamps a header with the
 * current time and the active session, match and round IDs. It forwards the header to the remote
 * implementation when the user allowed tracking and the event is important enough, and appends a
 * text line to a local game record file when recording is on. Init must run first; it loads or
 * creates per-user settings on disk, generates fresh IDs, builds the locale and starts the remote
 * implementation. OpenRecordFile and CloseRecordFile or ShutDown bracket the record file, and a
 * write failure closes it so later log calls do nothing. The database methods pass straight
 * through to AnalyticsSQL.
 */
using System;
using System.IO;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using System.Globalization;
using LitJson;
using GameWork;
using GameWork.Serialization;

namespace BradaNo {
    /// <summary>
    /// Captured once per event and passed by ref to both the remote upload and the SQL insert; its
    /// ID fields are GUID strings that the SQL insert parses back into Guid values.
    /// </summary>
    public struct GameMetricsHeader
    {
        public DateTime LocalTime;
        public DateTime UTCTime;
        public string Machine;
        public string LocalSession;
        public string MultiplayerSession;
        public string Match;
        public string Round;
        public string Build;
        public string Locale;
        public string InGameArea;

        /// <summary>
        /// Copies the IDs from GameAnalytics' current static state, so it reflects the most
        /// recently begun session, match and round; before GameAnalytics.Init those are null.
        /// DateTime.Now has Kind Local, so ToUniversalTime converts it using the machine's offset.
        /// </summary>
        public void Init(DateTime now, string area)
        {
            LocalTime = now;
            UTCTime = now.ToUniversalTime();
            // GetUserPersistentData returns the struct by value, so this reads a copy of the
            // stored machine ID.
            Machine = GameAnalytics.GetUserPersistentData().MachineID;
            LocalSession = GameAnalytics.LocalSession;
            MultiplayerSession = GameAnalytics.MultiplayerSession;
            Match = GameAnalytics.Match;
            Round = GameAnalytics.Round;
            Build = GameAnalytics.BuildName;
            Locale = GameAnalytics.Locale;
            InGameArea = area;
        }
    }

    public static class GameAnalytics {
        // Persistent data
        const string PersistentDataFilename = "persistentdata.txt";

        /// <summary>
        /// Set by Init from the implementation's result; while false, no event reaches the remote
        /// implementation even when tracking is allowed.
        /// </summary>
        static bool bServerConnectionInitialized;
        /// <summary>
        /// Once OnCrash sets this, nothing in this class clears it, so every later record file
        /// takes the crash prefix.
        /// </summary>
        static bool bGameCrashed;
        static string LastLogFilename;
        static IGameAnalytics Implementation;
        public static string BuildName { get; private set; }
        public static string LocalSession { get; private set; }
        public static string MultiplayerSession { get; private set; }
        public static string Match { get; private set; }
        public static string Round { get; private set; }
        public static string Locale { get; private set; }

        /// <summary>
        /// Events below this importance skip the remote upload but are still written to the local
        /// record; Init sets 1 and the implementation's Init may then replace it.
        /// </summary>
        public static int MinimumImportanceLevel { get; set; }

        // Game data recording
        static FileStream LogFile;
        /// <summary>
        /// Wraps LogFile; both are null whenever no record file is open, and LogMetrics checks for
        /// that.
        /// </summary>
        static StreamWriter LogWriter;
        /// <summary>
        /// Reused and cleared for each line instead of allocating a new builder per event; it is
        /// created only after a record file opens successfully.
        /// </summary>
        static StringBuilder RecordLogBuilder;

        // Record mode
        public static bool UploadDuringGameplay { get; set; }

        static char[] EndLines = new char[] { '\n', '\r' };

        // Persistent data
        public struct PersistentDataFields
        {
            /// <summary>
            /// Fields marked DiskSerializable are the ones read from and written to the persistent
            /// data file.
            /// </summary>
            [DiskSerializable] public string MachineID;
            [DiskSerializable] public bool bAllowMetricsTracking;
            [DiskSerializable] public bool bRecordGameplay;
            [DiskSerializable] public bool bAskedPermission;

            /// <summary>
            /// Defaults for a first run: a new random machine ID, tracking off, recording on and
            /// permission not yet asked.
            /// </summary>
            public void Init()
            {
                MachineID = Guid.NewGuid().ToString();
                bAllowMetricsTracking = false;
                bRecordGameplay = true;
                bAskedPermission = false;
            }
        }
        static PersistentDataFields UserPersistentData;

        /// <summary>
        /// Defaults are set, then read over by the file if one exists, then written back. On a
        /// first launch there is no file, so the read is skipped and the write stores the new
        /// MachineID; on later launches the read replaces the fresh GUID with the stored one,
        /// keeping MachineID stable across runs. Always returns true; a failed remote start is only
        /// logged.
        /// </summary>
        public static bool Init(string buildName, bool bServer, string serverURL = null)
        {
            UserPersistentData.Init();
            SerializePersistentDataFile(false);
            SerializePersistentDataFile(true);

            BuildName = buildName;
            LocalSession = Guid.NewGuid().ToString();
            BeginNewMultiplayerSession();
            Match = Guid.NewGuid().ToString();
            Round = Guid.NewGuid().ToString();

            RegionInfo currentRegion = RegionInfo.CurrentRegion;
            // Takes the form EnglishName.GeoId, both from the current region.
            Locale = currentRegion.EnglishName + "." + currentRegion.GeoId;

            MinimumImportanceLevel = 1;
             
            // Created after MinimumImportanceLevel is set to 1, so the implementation's Init can
            // override that level.
            Implementation = new GameAnalytics_GADotCom();
            bServerConnectionInitialized = Implementation.Init(buildName, bServer, serverURL);

            if (!bServerConnectionInitialized)
            {
                Console.WriteLine("Could not communicate with analytics server");
            }

            return true;
        }

        /// <summary>
        /// Requires Init to have run, since Implementation is assigned only there.
        /// </summary>
        public static void ShutDown()
        {
            Implementation.ShutDown();

            CloseRecordFile();
        }

        public static bool EnsureDatabaseConnection()
        {
            return AnalyticsSQL.EnsureDatabaseConnection();
        }

        public static void BeginNewMultiplayerSession()
        {
            MultiplayerSession = Guid.NewGuid().ToString();
        }

        public static void BeginNewMatch()
        {
            Match = Guid.NewGuid().ToString();
        }

        public static void BeginNewRound()
        {
            Round = Guid.NewGuid().ToString();
        }

        public static void OnCrash()
        {
            bGameCrashed = true;
        }

        public static string GetLastWrittenFilename()
        {
            return LastLogFilename;
        }

        /// <summary>
        /// Closing first finishes any previous file before the static handles are replaced.
        /// </summary>
        public static void OpenRecordFile(StringBuilder filename)
        {
            CloseRecordFile();

            OpenRecordFileForWriting(filename);
        }

        public static void StoreMetrics(int importance, double time, string tag, string inGameArea, int intVal, float floatVal, string payload)
        {
            GameMetricsHeader header = new GameMetricsHeader();
            header.Init(DateTime.Now, inGameArea);

            StoreMetrics(importance, ref header, time, tag, intVal, floatVal, payload);
        }

        public static void StoreMetrics(int importance, double time, string tag, string inGameArea, string payload)
        {
            GameMetricsHeader header = new GameMetricsHeader();
            header.Init(DateTime.Now, inGameArea);

            StoreMetrics(importance, ref header, time, tag, 0, 0, payload);
        }

        /// <summary>
        /// Two separate gates: the remote upload needs tracking permission, a started
        /// implementation and enough importance, while the local record only needs bRecordGameplay.
        /// With a threshold of 10, an importance 5 event is still logged locally.
        /// </summary>
        public static void StoreMetrics(int importance, ref GameMetricsHeader header, double time, string tag, int intVal, float floatVal, string payload)
        {
            if (UserPersistentData.bAllowMetricsTracking && bServerConnectionInitialized && importance >= MinimumImportanceLevel)
            {
                Implementation.StoreMetrics(ref header, tag, intVal, floatVal, payload);
            }

            if (UserPersistentData.bRecordGameplay)
            {
                LogMetrics(ref header, time, tag, intVal, floatVal, payload);
            }
        }

        /// <summary>
        /// Writes time and float with 3 decimals, then tag, int and payload, joined by ", ";
        /// returns without writing when no record file is open.
        /// </summary>
        static void LogMetrics(ref GameMetricsHeader header, double time, string tag, int intVal, float floatVal, string payload)
        {
            if (RecordLogBuilder == null || LogWriter == null)
            {
                return;
            }

            RecordLogBuilder.Clear();
            
            StringHelpers.AppendDouble(RecordLogBuilder, time, 3);
            RecordLogBuilder.Append(", ");
            RecordLogBuilder.Append(tag);
            RecordLogBuilder.Append(", ");
            StringHelpers.AppendInt(RecordLogBuilder, intVal);
            RecordLogBuilder.Append(", ");
            StringHelpers.AppendFloat(RecordLogBuilder, floatVal, 3);
            RecordLogBuilder.Append(", ");
            RecordLogBuilder.Append(payload);

            try
            {
                LogWriter.WriteLine(RecordLogBuilder);
            }
            catch (System.Exception e)
            {
                Console.WriteLine("Caught exception when writing to game record file: " + e.ToString());

                // The nested try keeps a failing close from escaping; nulling both handles
                // afterwards makes every later call return at the top check.
                try
                {
                    LogWriter.Close();
                    LogFile.Close();
                }
                catch (System.Exception f)
                {
                    Console.WriteLine("Caught exception trying to write exception to log.");
                    Console.WriteLine(f);
                }

                LogWriter = null;
                LogFile = null;
            }
        }

        /// <summary>
        /// Builds the name from the records path, then "GameRecord " or "CrashRecord ", the
        /// optional filename plus a space, the formatted local date and ".txt"; for example
        /// filename Level3 gives "GameRecord Level3 " followed by the date. Returns without opening
        /// anything when recording is disabled.
        /// </summary>
        static void OpenRecordFileForWriting(StringBuilder filename)
        {
            // Don't write the game record if the user doesn't want us to
            if(UserPersistentData.bRecordGameplay == false)
            {
                return;
            }

            string path = FileHelpers.GetGameRecordsPath();

            string logName;
            if(bGameCrashed)
            {
                logName = System.IO.Path.Combine(path, "CrashRecord ");
            }
            else
            {
                logName = System.IO.Path.Combine(path, "GameRecord ");
            }

            if (filename != null)
            {
                logName += filename + " ";
            }

            logName += StringHelpers.FormatDateForFilename(DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Local)) + ".txt";

            try
            {
                if(!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                // FileMode.Create overwrites an existing file with the same name.
                LogFile = new FileStream(logName, FileMode.Create, FileAccess.Write);
                LogWriter = new StreamWriter(LogFile);
                LastLogFilename = logName;
            }
            catch(System.Exception e)
            {
                Console.WriteLine(String.Format("Could not open Log file '{0}' for writing", logName));
                Console.WriteLine(e.ToString());

                LogFile = null;
            }

            // Without a writer, any stream still held is closed and no header is written.
            if (LogWriter == null)
            {
                if (LogFile != null)
                {
                    LogFile.Close();
                    LogFile = null;
                }

                return;
            }

            // Prepare a string builder
            RecordLogBuilder = new StringBuilder(1024);

            // Write the build version name
            RecordLogBuilder.Append(BuildName);
            // The first line of each record holds build name, machine ID, local session, current
            // local time and locale.
            RecordLogBuilder.Append(", ");
            RecordLogBuilder.Append(UserPersistentData.MachineID);
            RecordLogBuilder.Append(", ");
            RecordLogBuilder.Append(LocalSession);
            RecordLogBuilder.Append(", ");
            RecordLogBuilder.Append(DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Local).ToString());
            RecordLogBuilder.Append(", ");
            RecordLogBuilder.Append(Locale);

            LogWriter.WriteLine(RecordLogBuilder);
        }

        /// <summary>
        /// Does nothing while recording is disabled; the writer is closed before the stream it
        /// wraps, and its Close flushes buffered text.
        /// </summary>
        public static void CloseRecordFile()
        {
            if (UserPersistentData.bRecordGameplay == false)
            {
                return;
            }

            if(LogWriter != null)
            {
                LogWriter.Close();
                LogWriter = null;
            }
            if(LogFile != null)
            {
                LogFile.Close();
                LogFile = null;
            }
        }

        /// <summary>
        /// Flushes the writer's buffered text into the stream, then the stream to the file, while
        /// leaving both open.
        /// </summary>
        public static void FlushRecordFile()
        {
            if(LogWriter != null)
            {
                LogWriter.Flush();
            }

            if(LogFile != null)
            {
                LogFile.Flush();
            }
        }

        public static void SaveMetricsToDatabase(ref GameMetricsHeader header, string tag, int intVal, float floatVal, string payload)
        {
            AnalyticsSQL.AddMetricsEntryToDatabase(ref header, tag, intVal, floatVal, payload);
        }

        public static void SendCommandToServer(string cmd)
        {
            Implementation.SendCommandToServer(cmd);
        }

        public static void Server_ProcessNextMessage()
        {
             Implementation.Server_ProcessNextMessage();
        }

        public static void DumpMetricsToConsole()
        {
            AnalyticsSQL.DumpMetricsToConsole();
        }

        /// <summary>
        /// With bWrite false the file is read only if it exists, so a missing file keeps the
        /// in-memory values; with bWrite true FileMode.Create truncates it. On any exception the
        /// error is logged and UserPersistentData keeps its earlier value, because it is assigned
        /// only after Serialize returns. When writing, asset references are recorded and written
        /// before the struct itself.
        /// </summary>
        public static void SerializePersistentDataFile(bool bWrite)
        {
            string filename = System.IO.Path.Combine(FileHelpers.GetGameUserPath(), PersistentDataFilename);

            // Open existing persistent data file
            if(bWrite || File.Exists(filename))
            {
                try
                {
                    using (FileStream stream = new FileStream(filename, bWrite ? FileMode.Create : FileMode.Open)) // create if it doesn't exist
                    {
                        DiskTextSerializer serializer = new DiskTextSerializer(stream, bWrite);

                        if (bWrite)
                        {
                            serializer.RecordAssetReferences(UserPersistentData);
                            serializer.WriteAssetReferences();
                        }

                        UserPersistentData = (PersistentDataFields) serializer.Serialize(UserPersistentData, true);

                        serializer.Close();
                    }
                }
                catch (System.Exception e)
                {
                    Console.WriteLine("Error reading analytics persistent data file: " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Returns a copy; changes take effect only through SetUserPersistentData.
        /// </summary>
        public static PersistentDataFields GetUserPersistentData()
        {
            return UserPersistentData;
        }

        /// <summary>
        /// Replaces the in-memory settings only; SerializePersistentDataFile(true) is needed to
        /// store them on disk.
        /// </summary>
        public static void SetUserPersistentData(PersistentDataFields data)
        {
            UserPersistentData = data;
        }
    }
}
