/*
 * Creates a SQL Server database and a fixed-column metrics table only when they are missing, and
 * runs commands through one wrapper. Object names travel as parameters and are bracketed with
 * QUOTENAME inside dynamic SQL. The wrapper passes each command to a callback, disposes the
 * command afterwards, and turns any exception into a console message and a null result.
 * OpenDatabase switches the connection to the named database, so it has to run before
 * CreateMetricsTable for the table to land there.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace BradaNo
{
    /// <summary>
    /// SQL Server helpers used by AnalyticsSQL: database/table creation and running commands.
    /// </summary>
    public static class SQL
    {
        /// <summary>
        /// Callback that receives the prepared command; whatever it returns becomes RunSqlCommand's
        /// result.
        /// </summary>
        public delegate object SqlCommandFunction(SqlCommand cmd);

        public static void OpenDatabase(SqlConnection conn, string databaseName)
        {
            // DB_ID is NULL only when no database has that name, so an existing database is left
            // as it is.
            SqlCommand cmd = new SqlCommand("IF DB_ID(@Name) IS NULL EXEC('CREATE DATABASE ' + QUOTENAME(@Name))", conn);
            cmd.Parameters.Add("@Name", SqlDbType.NVarChar, 128).Value = databaseName;
            RunSqlCommand(cmd, ExecuteNonQueryCommand, "Create database");
            // This runs even when the create step only printed a failure.
            conn.ChangeDatabase(databaseName);
        }

        public static void CreateMetricsTable(SqlConnection conn, string tableName)
        {
            // OBJECT_ID with type 'U' matches user tables only; an existing table keeps its
            // columns unchanged.
            SqlCommand cmd = new SqlCommand("IF OBJECT_ID(@Name, 'U') IS NULL EXEC('CREATE TABLE ' + QUOTENAME(@Name) + ' (" +
                "[DbTime] datetime, [PlayerLocalTime] datetime, [PlayerUniversalTime] datetime, " +
                "[Machine] uniqueidentifier, [LocalSession] uniqueidentifier, [MultiplayerSession] uniqueidentifier, " +
                "[Match] uniqueidentifier, [Round] uniqueidentifier, [Integer] int, [Float] float, " +
                "[Build] varchar(32), [Locale] varchar(50), [Tag] varchar(64), [Payload] varchar(max))')", conn);
            cmd.Parameters.Add("@Name", SqlDbType.NVarChar, 128).Value = tableName;
            RunSqlCommand(cmd, ExecuteNonQueryCommand, "Create table");
        }

        public static object RunSqlCommand(SqlConnection conn, string query, SqlCommandFunction function, string description)
        {
            return RunSqlCommand(new SqlCommand(query, conn), function, description);
        }

        public static object RunSqlCommand(SqlCommand cmd, SqlCommandFunction function, string description)
        {
            try
            {
                // The command is disposed whether the callback returns or throws, so a callback
                // must finish reading before it returns.
                using (cmd)
                {
                    return function(cmd);
                }
            }
            catch (Exception e)
            {
                // Failure and a null callback result look the same to the caller; PrintRows always
                // returns null.
                Console.WriteLine(description + " failed: " + e);
                return null;
            }
        }

        public static object ExecuteNonQueryCommand(SqlCommand cmd)
        {
            return cmd.ExecuteNonQuery();
        }

        public static object CountResults(SqlCommand cmd)
        {
            // Rows are counted by reading each one on the client.
            int count = 0;
            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                    count++;
            }
            return count;
        }

        public static void ReadRowsFromTable(SqlConnection conn, string tableName)
        {
            // A table name cannot be a parameter in FROM, so it is quoted into a dynamic query.
            SqlCommand cmd = new SqlCommand("DECLARE @Query nvarchar(max) = N'SELECT * FROM ' + QUOTENAME(@Name); EXEC(@Query)", conn);
            cmd.Parameters.Add("@Name", SqlDbType.NVarChar, 128).Value = tableName;
            RunSqlCommand(cmd, PrintRows, "Read rows");
        }

        static object PrintRows(SqlCommand cmd)
        {
            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                // One buffer, sized once from FieldCount, is reused for every row.
                object[] values = new object[reader.FieldCount];
                while (reader.Read())
                {
                    reader.GetValues(values);
                    Console.WriteLine(string.Join(", ", values));
                }
            }
            return null;
        }
    }
}
