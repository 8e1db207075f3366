/*
 * Answers the setup's questions about a SQL Server and the Melvitia database, and runs scripts and
 * backups there. Each instance method opens its own connection from the stored ConnPars through
 * Open, reads through Query and disposes the connection before returning, so the calls share no
 * state and need no order. Of the checks, only CheckConnectionToSqlServer and CheckServiceability
 * turn connection and login failures into enum values; the rest let exceptions through. The static
 * members work on a CdbContext whose connection the caller opens, and UpgradeDB splits a script on
 * GO lines and runs it batch by batch.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Melvitia.MelvitiaDatabase
{
    public enum CheckConnectionToSqlServerResultEnum { Ok, CannotCreateOrUpdate, NotAuthorized, NotAvailable }

    public enum CheckConnectionToDatabaseResultEnum { Exists, NotExists, SystemDatabase, NoRightToOpenDatabase, ReadonlyDatabase }

    public enum CheckMelvitiaDatabaseResultEnum { CorrectVersion, OlderVersion, NewerVersion, Damaged, Empty, OtherDatabase }

    public enum CheckServiceabilityResult { Reader, Writer, NoRights, NotAuthorized, NotAvailable }

    /// <summary>
    /// Checks and commands on the Melvitia database over SQL Server.
    /// </summary>
    public class Cdb
    {
        /// <summary>Version of the database structure this code works with; SYSTEM\dldb_mssql_script.sql records it in keyDbVersion.</summary>
        public const int DB_VERSION = 2;
        /// <summary>Tables of the structure of DB_VERSION.</summary>
        private static readonly string[] DB_TABLES = { "keyDbIdentification", "keyDbVersion", "loggers", "measurements", "viewerNotes" };
        /// <summary>
        /// SqlException.Number for a failed login; both checks that catch it return NotAuthorized.
        /// </summary>
        private const int LOGIN_FAILED = 18456;
        private const int MIN_SERVER_MAJOR_VERSION = 9;  // SQL Server 2005

        private readonly ConnPars connPars;

        public Cdb(ConnPars connPars)
        {
            this.connPars = connPars;
        }

        /// <summary>
        /// On a failed Open the connection is disposed before the exception is rethrown; on success
        /// the caller owns the open connection and must dispose it.
        /// </summary>
        private SqlConnection Open()
        {
            SqlConnection conn = new SqlConnection(connPars.ConnectionString);
            try
            {
                conn.Open();
            }
            catch
            {
                conn.Dispose();
                throw;
            }
            return conn;
        }

        /// <summary>
        /// Buffers every row as an object array in column order, with NULLs as DBNull.Value, so the
        /// reader is closed before the caller uses the data; no rows gives an empty list.
        /// </summary>
        private static List<object[]> Query(DbConnection conn, string sql, params SqlParameter[] pars)
        {
            using (DbCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.Parameters.AddRange(pars);
                List<object[]> rows = new List<object[]>();
                using (DbDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        object[] row = new object[r.FieldCount];
                        r.GetValues(row);
                        rows.Add(row);
                    }
                }
                return rows;
            }
        }

        /// <summary>
        /// A failed login gives NotAuthorized; any other failure, including a ServerVersion that
        /// Version cannot parse, gives NotAvailable. Example: ServerVersion 16.00.1000 has major
        /// 16, so Ok; 08.00.2039 has major 8, below 9, so CannotCreateOrUpdate.
        /// </summary>
        public CheckConnectionToSqlServerResultEnum CheckConnectionToSqlServer()
        {
            try
            {
                using (SqlConnection conn = Open())
                {
                    return new Version(conn.ServerVersion).Major < MIN_SERVER_MAJOR_VERSION ?
                        CheckConnectionToSqlServerResultEnum.CannotCreateOrUpdate : CheckConnectionToSqlServerResultEnum.Ok;
                }
            }
            catch (SqlException ex) when (ex.Number == LOGIN_FAILED)
            {
                return CheckConnectionToSqlServerResultEnum.NotAuthorized;
            }
            catch (Exception)
            {
                return CheckConnectionToSqlServerResultEnum.NotAvailable;
            }
        }

        /// <summary>
        /// The state of ConnPars.Database, seen from the server's default database.
        /// </summary>
        public CheckConnectionToDatabaseResultEnum CheckConnectionToDatabase()
        {
            // Connects through a clone with Database cleared, so the connection does not depend on
            // the database under check; connection failures are not caught and reach the caller.
            ConnPars serverPars = connPars.Clone();
            serverPars.Database = null;
            using (SqlConnection conn = new Cdb(serverPars).Open())
            {
                List<object[]> rows = Query(conn, "SELECT database_id, is_read_only, ISNULL(HAS_DBACCESS(name), 0) FROM sys.databases WHERE name = @db",
                                            new SqlParameter("@db", connPars.Database));
                if (rows.Count == 0)
                    return CheckConnectionToDatabaseResultEnum.NotExists;
                // database_id 1 to 4 are the system databases master, tempdb, model and msdb,
                // which are refused before any rights are looked at.
                if (Convert.ToInt32(rows[0][0]) <= 4)
                    return CheckConnectionToDatabaseResultEnum.SystemDatabase;
                // HAS_DBACCESS gives 1 only when the login may open the database; ISNULL turns its
                // NULL into 0, so anything but 1 means no right. A read-only database without
                // access therefore reads as NoRightToOpenDatabase.
                if (Convert.ToInt32(rows[0][2]) != 1)
                    return CheckConnectionToDatabaseResultEnum.NoRightToOpenDatabase;
                if (Convert.ToBoolean(rows[0][1]))
                    return CheckConnectionToDatabaseResultEnum.ReadonlyDatabase;
                return CheckConnectionToDatabaseResultEnum.Exists;
            }
        }

        public CheckMelvitiaDatabaseResultEnum CheckMelvitiaDatabase()
        {
            using (SqlConnection conn = Open())
            {
                // Only user tables count (is_ms_shipped = 0), and names are compared ignoring
                // case. No user tables gives Empty; a database lacking either key table gives
                // OtherDatabase.
                List<string> tables = Query(conn, "SELECT name FROM sys.tables WHERE is_ms_shipped = 0").Select(x => (string)x[0]).ToList();
                if (tables.Count == 0)
                    return CheckMelvitiaDatabaseResultEnum.Empty;
                if (!tables.Contains("keyDbIdentification", StringComparer.OrdinalIgnoreCase) || !tables.Contains("keyDbVersion", StringComparer.OrdinalIgnoreCase))
                    return CheckMelvitiaDatabaseResultEnum.OtherDatabase;
                List<object[]> versions = Query(conn, "SELECT db_version FROM keyDbVersion");
                // Each key table must hold exactly one row; zero or several rows make the database
                // Damaged before its version is used.
                if (versions.Count != 1 || Query(conn, "SELECT db_guid FROM keyDbIdentification").Count != 1)
                    return CheckMelvitiaDatabaseResultEnum.Damaged;
                int version = Convert.ToInt32(versions[0][0]);
                // The full table list is checked only at DB_VERSION, because DB_TABLES describes
                // that structure. Example: db_version 1 gives OlderVersion even when a table of
                // DB_TABLES is missing.
                if (version < DB_VERSION)
                    return CheckMelvitiaDatabaseResultEnum.OlderVersion;
                if (version > DB_VERSION)
                    return CheckMelvitiaDatabaseResultEnum.NewerVersion;
                if (DB_TABLES.Any(t => !tables.Contains(t, StringComparer.OrdinalIgnoreCase)))
                    return CheckMelvitiaDatabaseResultEnum.Damaged;
                return CheckMelvitiaDatabaseResultEnum.CorrectVersion;
            }
        }

        /// <summary>
        /// What the connecting account may do in the database: read (db_datareader) or read and write (db_datareader and db_datawriter).
        /// </summary>
        public CheckServiceabilityResult CheckServiceability()
        {
            try
            {
                using (SqlConnection conn = Open())
                {
                    // IS_ROLEMEMBER tells, as 1 or 0, whether the connected user is in each role;
                    // the query always returns exactly one row.
                    object[] row = Query(conn, "SELECT IS_ROLEMEMBER('db_datareader'), IS_ROLEMEMBER('db_datawriter')")[0];
                    bool reader = Convert.ToInt32(row[0]) == 1;
                    bool writer = Convert.ToInt32(row[1]) == 1;
                    // Writer needs both roles, so db_datawriter without db_datareader counts as
                    // NoRights. Only SqlException is mapped to a result; other failures reach the
                    // caller.
                    if (reader && writer)
                        return CheckServiceabilityResult.Writer;
                    if (reader)
                        return CheckServiceabilityResult.Reader;
                    return CheckServiceabilityResult.NoRights;
                }
            }
            catch (SqlException ex) when (ex.Number == LOGIN_FAILED)
            {
                return CheckServiceabilityResult.NotAuthorized;
            }
            catch (SqlException)
            {
                return CheckServiceabilityResult.NotAvailable;
            }
        }

        /// <summary>
        /// Opens its own connection on each call. The result is true only when user is a principal
        /// of this database and IS_ROLEMEMBER(role, user) gives 1; an unknown user gives no row, so
        /// false.
        /// </summary>
        private bool IsUserInRole(string user, string role)
        {
            using (SqlConnection conn = Open())
            {
                return Query(conn, "SELECT 1 FROM sys.database_principals WHERE name = @user AND IS_ROLEMEMBER(@role, @user) = 1",
                             new SqlParameter("@user", user), new SqlParameter("@role", role)).Count > 0;
            }
        }

        public bool ExistsUserAsReader(string user)
        {
            return IsUserInRole(user, "db_datareader");
        }

        public bool ExistsUserAsWriter(string user)
        {
            // Makes two queries on two connections; the second runs only when the first is true.
            return IsUserInRole(user, "db_datareader") && IsUserInRole(user, "db_datawriter");
        }

        public void ExecuteStoreCommand(string sql)
        {
            ExecuteStoreCommand(sql, false);
        }

        /// <summary>
        /// Runs the batch; with inTransaction, all of it or nothing.
        /// </summary>
        public void ExecuteStoreCommand(string sql, bool inTransaction)
        {
            // Without inTransaction tr is null, which using accepts, and the batch runs in
            // autocommit, so statements done before a failure stay done. With it, an exception
            // skips Commit, and disposing the uncommitted transaction rolls everything back.
            using (SqlConnection conn = Open())
            using (SqlTransaction tr = inTransaction ? conn.BeginTransaction() : null)
            {
                using (SqlCommand cmd = new SqlCommand(sql, conn, tr))
                {
                    // 0 removes the client-side timeout, so long scripts are not cut off. The text
                    // goes to the server as one batch and must contain no GO lines.
                    cmd.CommandTimeout = 0;
                    cmd.ExecuteNonQuery();
                }
                tr?.Commit();
            }
        }

        /// <summary>
        /// BACKUP DATABASE into file, reporting the server's percentage messages through progress;
        /// the errors, which then come as messages too, are thrown when it ends.
        /// </summary>
        public void BackupDatabase(string file, string databaseName, Action<double> progress)
        {
            using (SqlConnection conn = Open())
            {
                StringBuilder errors = new StringBuilder();
                // With this set, errors up to severity 16 arrive as InfoMessage events instead of
                // exceptions, so ExecuteNonQuery returns and the handler collects them; severity
                // above 10 marks an error, lower is informational.
                conn.FireInfoMessageEventOnUserErrors = true;
                conn.InfoMessage += (s, e) =>
                {
                    foreach (SqlError error in e.Errors)
                        if (error.Class > 10)
                            errors.AppendLine(error.Message);
                    // STATS = 1 makes the server send a message for each percent done, such as "25
                    // percent processed.", from which 25 is passed to progress.
                    Match m = Regex.Match(e.Message, @"^(\d+) percent");
                    if (m.Success)
                        progress(double.Parse(m.Groups[1].Value));
                };
                // The name is bracketed with each ] doubled, so a]b becomes [a]]b]. The path goes
                // as @file, and WITH INIT overwrites earlier backup sets in that file.
                using (SqlCommand cmd = new SqlCommand(string.Format("BACKUP DATABASE [{0}] TO DISK = @file WITH INIT, STATS = 1", databaseName.Replace("]", "]]")), conn))
                {
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@file", file);
                    cmd.ExecuteNonQuery();
                }
                if (errors.Length > 0)
                    throw new Exception(errors.ToString().TrimEnd());
            }
        }

        public static void ClearConnectionPool()
        {
            // Clears every SqlConnection pool in the process, not only the pool of one ConnPars.
            SqlConnection.ClearAllPools();
        }

        public static CdbContext CreateCdbContext(ConnPars connPars, bool contextOwnsConnection)
        {
            // The connection is created but not opened; with contextOwnsConnection the context
            // disposes it along with itself.
            return new CdbContext(new SqlConnection(connPars.ConnectionString), contextOwnsConnection);
        }

        public static void ExecuteStoreCommand(CdbContext cdb, string sql)
        {
            // Uses the context's connection as it is: it must already be open. No transaction is
            // started, so batches that ran before a failure stay applied.
            using (DbCommand cmd = cdb.Database.Connection.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Splits a script into its batches on GO lines.
        /// </summary>
        private static List<string> SplitScript(IEnumerable<string> lines)
        {
            List<string> batches = new List<string>();
            StringBuilder sb = new StringBuilder();
            // The appended GO flushes the last batch when the script does not end with GO. Only a
            // line that is GO alone, in any case and with any surrounding whitespace, separates
            // batches; blank batches are dropped. Example: CREATE..., go, an empty line, INSERT...
            // gives two batches.
            foreach (string line in lines.Concat(new[] { "GO" }))
            {
                if (line.Trim().ToLower() == "go")
                {
                    if (sb.ToString().Trim() != string.Empty)
                        batches.Add(sb.ToString().Trim());
                    sb.Clear();
                }
                else
                {
                    sb.AppendLine(line);
                }
            }
            return batches;
        }

        /// <summary>
        /// Runs the alter script batch by batch on the open context; progress gets the percentage of the script done and of the current batch.
        /// </summary>
        public static void UpgradeDB(CdbContext cdb, Stream script, Action<double, double> progress)
        {
            List<string> lines = new List<string>();
            // Read with Encoding.Default unless the stream starts with a byte order mark, which
            // StreamReader honours; the whole script is read before any batch runs.
            using (StreamReader sr = new StreamReader(script, Encoding.Default))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                    lines.Add(line);
            }
            List<string> batches = SplitScript(lines);
            for (int i = 0; i < batches.Count; i++)
            {
                // The first value is the share of batches done; the second, for the current batch,
                // only jumps from 0 to 100. Example: with 4 batches, i = 1 reports 25, 0 before
                // the batch and 50, 100 after it. A script without batches never calls progress.
                progress(100.0 * i / batches.Count, 0);
                ExecuteStoreCommand(cdb, batches[i]);
                progress(100.0 * (i + 1) / batches.Count, 100);
            }
        }
    }
}
