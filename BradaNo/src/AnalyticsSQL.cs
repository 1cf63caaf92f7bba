/*
 * Keeps one static SQL Server connection for metrics storage, and writes, counts or prints rows of
 * the metrics table through the SQL helper class. InitServer opens the connection against the
 * master catalog, then has the helper open the named database and create the metrics table.
 * EnsureDatabaseConnection reruns that setup whenever the stored connection is missing, closed or
 * broken. AddMetricsEntryToDatabase and the count and dump methods all use the shared SqlConn, so
 * EnsureDatabaseConnection should succeed before they are called.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using GameWork;

namespace BradaNo
{
    public class AnalyticsSQL
    {
        /// <summary>
        /// Passed to SQL.OpenDatabase after connecting, because the connection string opens the
        /// master catalog.
        /// </summary>
        public const string DatabaseName = "Paperbound";
        /// <summary>
        /// Used for table creation and dumping, but the INSERT and the default count query write
        /// Metrics directly into their SQL text, so changing this constant does not change them.
        /// </summary>
        public const string TableName = "Metrics";

        /// <summary>
        /// Shared by every static method; null until InitServer runs, and set back to null by
        /// EnsureDatabaseConnection once its state is Broken or Closed.
        /// </summary>
        static SqlConnection SqlConn;

        /// <summary>
        /// Returns true only when the open, database and table steps all complete; any exception is
        /// logged, the connection is closed and false is returned.
        /// </summary>
        public static bool InitServer()
        {
            try
            {
                // With pooling off, Close releases the physical connection instead of handing it
                // back to a pool; integrated security logs in as the Windows identity of the
                // process.
                SqlConn = new SqlConnection("Data Source=localhost\\BRADANO;Initial Catalog=master;" + "Integrated Security=True;Pooling=False");

                Console.WriteLine("Establishing connection to SQL server...");
                SqlConn.Open();
                Console.WriteLine("Connected to SQL server");

                // Both helpers receive the already open connection, so they must run after Open;
                // the table step runs after the database step.
                SQL.OpenDatabase(SqlConn, DatabaseName);

                SQL.CreateMetricsTable(SqlConn, TableName);
            }
            catch (System.Exception e)
            {
                Console.WriteLine("Error initializing for SQL: " + e.ToString());
                // This leaves SqlConn non-null but Closed, which EnsureDatabaseConnection treats
                // as a reason to rebuild it on its next call.
                SqlConn.Close();

                return false;
            }

            return true;
        }

        /// <summary>
        /// Each call after a failure retries the whole setup; for example, a connection left Closed
        /// by a failed InitServer is nulled here and InitServer runs again.
        /// </summary>
        public static bool EnsureDatabaseConnection()
        {
            // Any other state, such as Open, Connecting or Executing, keeps the existing
            // connection.
            if (SqlConn != null && (SqlConn.State == ConnectionState.Broken || SqlConn.State == ConnectionState.Closed))
            {
                SqlConn = null;
            }

            if (SqlConn == null)
            {
                if (!InitServer())
                    return false; // Couldn't connect!
            }

            return true;
        }

        /// <summary>
        /// Builds a parameterized INSERT for one row, so every value travels as a typed parameter
        /// and none is pasted into the SQL text; the command is bound to whatever SqlConn holds
        /// when this method starts.
        /// </summary>
        public static void AddMetricsEntryToDatabase(ref GameMetricsHeader header, string tag, int intVal, float floatVal, string payload)
        {
            string sql = "INSERT INTO Metrics ";
            sql += "([DbTime], [PlayerLocalTime], [PlayerUniversalTime], [Machine], [LocalSession], [MultiplayerSession], [Match], [Round], [Integer], [Float], [Build], [Locale], [Tag], [Payload]) ";
            sql += "VALUES ";
            // DbTime comes from the database server's UTC clock, separate from the player's clock,
            // which fills the two player time columns.
            sql += "(GETUTCDATE(), @ParamPlayerLocalTime, @ParamPlayerUniversalTime, @ParamMachine, @ParamLocalSession, @ParamMultiplayerSession, @ParamMatch, @ParamRound, @ParamInt, @ParamFloat, @ParamBuild, @ParamLocale, @ParamTag, @ParamPayload)";
            SqlCommand cmd = new SqlCommand(sql, SqlConn);

            SqlParameter playerLocalTimeParam = new SqlParameter("@ParamPlayerLocalTime", SqlDbType.DateTime);
            playerLocalTimeParam.Value = header.LocalTime;
            cmd.Parameters.Add(playerLocalTimeParam);

            SqlParameter playerUTCTimeParam = new SqlParameter("@ParamPlayerUniversalTime", SqlDbType.DateTime);
            playerUTCTimeParam.Value = header.UTCTime;
            cmd.Parameters.Add(playerUTCTimeParam);

            SqlParameter machineParam = new SqlParameter("@ParamMachine", SqlDbType.UniqueIdentifier);
            // The Guid constructor throws FormatException for text that is not in a GUID format
            // and ArgumentNullException for null, before the command runs; the IDs set by
            // GameMetricsHeader.Init come from Guid.ToString and parse.
            machineParam.Value = new Guid(header.Machine);
            cmd.Parameters.Add(machineParam);

            SqlParameter localSessionParam = new SqlParameter("@ParamLocalSession", SqlDbType.UniqueIdentifier);
            localSessionParam.Value = new Guid(header.LocalSession);
            cmd.Parameters.Add(localSessionParam);

            SqlParameter multiplayerSessionParam = new SqlParameter("@ParamMultiplayerSession", SqlDbType.UniqueIdentifier);
            multiplayerSessionParam.Value = new Guid(header.MultiplayerSession);
            cmd.Parameters.Add(multiplayerSessionParam);

            SqlParameter matchParam = new SqlParameter("@ParamMatch", SqlDbType.UniqueIdentifier);
            matchParam.Value = new Guid(header.Match);
            cmd.Parameters.Add(matchParam);

            SqlParameter roundParam = new SqlParameter("@ParamRound", SqlDbType.UniqueIdentifier);
            roundParam.Value = new Guid(header.Round);
            cmd.Parameters.Add(roundParam);

            SqlParameter intValParam = new SqlParameter("@ParamInt", SqlDbType.Int);
            intValParam.Value = intVal;
            cmd.Parameters.Add(intValParam);

            SqlParameter floatValParam = new SqlParameter("@ParamFloat", SqlDbType.Float);
            floatValParam.Value = floatVal;
            cmd.Parameters.Add(floatValParam);

            // The sizes 32, 50 and 64 on these varchar parameters cap how many characters are sent
            // for build, locale and tag.
            SqlParameter buildParam = new SqlParameter("@ParamBuild", SqlDbType.VarChar, 32);
            buildParam.Value = header.Build;
            cmd.Parameters.Add(buildParam);

            SqlParameter localeParam = new SqlParameter("@ParamLocale", SqlDbType.VarChar, 50);
            localeParam.Value = header.Locale;
            cmd.Parameters.Add(localeParam);

            SqlParameter tagParam = new SqlParameter("@ParamTag", SqlDbType.VarChar, 64);
            tagParam.Value = tag;
            cmd.Parameters.Add(tagParam);

            // Size -1 declares varchar(max), so the payload parameter has no fixed length cap.
            SqlParameter payloadParam = new SqlParameter("@ParamPayload", SqlDbType.VarChar, -1);
            payloadParam.Value = payload;
            cmd.Parameters.Add(payloadParam);

            // The helper runs the command with its non-query executor; the label travels with it.
            SQL.RunSqlCommand(cmd, 
                SQL.ExecuteNonQueryCommand,
                "Add row");
        }

        /// <summary>
        /// Counts every row in the metrics table through the query overload.
        /// </summary>
        public static int GetRecordCount()
        {
            return GetRecordCount("SELECT * FROM Metrics");
        }

        public static int GetRecordCount(string query)
        {
            // The helper returns an object; casting to int? keeps a null result as null.
            int? count = (int?)SQL.RunSqlCommand(SqlConn, query, SQL.CountResults, "Counting query");
            // A null result is reported as zero rows, the same value an empty table gives.
            if (count == null)
            {
                return 0;
            }
            return (int)count;
        }

        public static void DumpMetricsToConsole()
        {
            // Prints the rows of the configured table over the shared connection.
            SQL.ReadRowsFromTable(SqlConn, AnalyticsSQL.TableName);
        }
    }
}
