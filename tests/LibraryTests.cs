/*
 * Builds a throwaway SQLite database from the shipped schema script and points the registry's
 * main-database string at it. It then checks that SafQuery, which reads that string, and
 * SafMSAccessQuery, which is given the file path, both format the same table text for a request
 * name. Two formatting checks cover a NULL column, DONOTUSE columns and refused requests. The
 * Logger checks depend on settings written before the call: LogFile and FileLogging must be in
 * place first.
 */
using System;
using System.IO;
using Jalsavex.BraronexLib;
using Mono.Data.Sqlite;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The library's queries on a database made from stubs/ssMainData.sql, and its Logger.
    /// </summary>
    public class LibraryTests : Support
    {
        internal const string Password = "s3cret-word";

        /// <summary>
        /// Expected text is a header naming the table and its column types, then one ';'-ended row;
        /// the NULL address and both DONOTUSE columns come out empty, so the inserted "unused" and
        /// 10 never appear.
        /// </summary>
        private const string Zones =
            "braronex.zones:INT32,STRING,STRING,INT32,INT32,DONOTUSE,INT32,DONOTUSE:;1,S2,Hall,,7,,9,;";

        // Makes a database with a door, a zone whose address is NULL and a counter, and points
        // ADO.MainDatabase at it as an OLE DB string with a password.
        internal static string MakeDatabase()
        {
            string database = Path.Combine(NewFolder(), "ssMainData.db");
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + database))
            {
                connection.Open();
                // The schema script is read from the test output folder and run as one batch, so
                // every table exists before the rows below go in.
                using (SqliteCommand schema = new SqliteCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ssMainData.sql")), connection))
                {
                    schema.ExecuteNonQuery();
                }
                Insert(connection, "ssDoors", 1, "S1", "Front", 2, 3, 4, 5, null);
                // A null becomes SQL NULL through Insert, which is how the empty fourth field in
                // Zones is produced.
                Insert(connection, "ssZones", 1, "S2", "Hall", null, 7, "unused", 9, 10);
                Insert(connection, "ssCounters", 1, "S3", "Entries", 4, 5, 6);
            }
            // Runs only after the connection is disposed, so the file is complete and closed
            // before a query opens it.
            PointMainDatabaseAt(database);
            return database;
        }

        internal static void PointMainDatabaseAt(string database)
        {
            // The value has OLE DB form with Provider and Password parts; the logger test relies
            // on this Password appearing here.
            SetValue(@"SOFTWARE\Braronex Systems\SACS\Common\Data", "ADO.MainDatabase",
                "Provider=SQLOLEDB.1;Data Source=" + database + ";User ID=sa;Password=" + Password);
        }

        internal static void Insert(SqliteConnection connection, string table, params object[] values)
        {
            using (SqliteCommand insert = new SqliteCommand(connection))
            {
                // One placeholder per value: with 8 values, new string(',', 7) becomes ",?" seven
                // times, giving "?,?,?,?,?,?,?,?"; no values makes the count -1 and the string
                // constructor throws.
                insert.CommandText = "INSERT INTO " + table + " VALUES (?" + new string(',', values.Length - 1).Replace(",", ",?") + ")";
                foreach (object value in values)
                {
                    // Null is swapped for DBNull.Value so the column is stored as SQL NULL.
                    insert.Parameters.Add(new SqliteParameter { Value = value ?? DBNull.Value });
                }
                insert.ExecuteNonQuery();
            }
        }

        [Fact]
        public void SafQueryFormatsATableFromTheRegistryDatabase()
        {
            MakeDatabase();
            string buf = "";
            // formatRequest reports success by its return value and writes the formatted table
            // into buf through ref.
            Assert.True(new SafQuery().formatRequest("braronex.req.zones", ref buf));
            Assert.Equal(Zones, buf);
        }

        [Fact]
        public void SafMSAccessQueryFormatsATableFromItsDatabaseFile()
        {
            string buf = "";
            Assert.True(new SafMSAccessQuery(MakeDatabase()).formatRequest("braronex.req.zones", ref buf));
            Assert.Equal(Zones, buf);
        }

        [Fact]
        public void UnknownRequestsAreRefusedAndCountersAreFormatted()
        {
            string database = MakeDatabase();
            string buf = "untouched";
            Assert.False(new SafQuery().formatRequest("braronex.req.unknown", ref buf));
            Assert.False(new SafMSAccessQuery(database).formatRequest("braronex.req.unknown", ref buf));
            // Both refusals must leave buf exactly as it was.
            Assert.Equal("untouched", buf);

            const string Counters = "braronex.counters:INT32,STRING,STRING,INT32,INT32,INT32:;1,S3,Entries,4,5,6;";
            // The same buf is reused, so equality proves each call replaces the text rather than
            // appending to it.
            Assert.True(new SafQuery().formatRequest("braronex.req.counters", ref buf));
            Assert.Equal(Counters, buf);
            Assert.True(new SafMSAccessQuery(database).formatRequest("braronex.req.counters", ref buf));
            Assert.Equal(Counters, buf);
        }

        [Fact]
        public void SafQueryGivesFalseWhenTheDatabaseCannotBeOpened()
        {
            PointMainDatabaseAt(Path.Combine(NewFolder(), "missing.db"));
            string buf = "";
            // The registry points at a file that was never made, and the query must report false
            // instead of throwing.
            Assert.False(new SafQuery().formatRequest("braronex.req.doors", ref buf));

            // Any other provider gets SqlClient, which takes the string without its Provider.
            SetValue(@"SOFTWARE\Braronex Systems\SACS\Common\Data", "ADO.MainDatabase",
                "Provider=SQLNCLI11;Data Source=localhost,1;User ID=sa;Password=" + Password + ";Connect Timeout=1");
            // Port 1 on localhost with a one-second timeout keeps this connection failure fast.
            Assert.False(new SafQuery().formatRequest("braronex.req.doors", ref buf));
        }

        [Fact]
        public void LoggerWritesToTheLogFileWithThePasswordMasked()
        {
            string logFile = Path.Combine(NewFolder(), "library.log");
            SetSetting("FileLogging", 1);
            SetSetting("LogFile", logFile);
            MakeDatabase();
            string buf = "";
            new SafQuery().formatRequest("braronex.req.doors", ref buf);

            string log = WaitForLog(logFile, "Database connection string read from registry");
            // Matched ignoring case, and the real Password must not appear anywhere in the log.
            Assert.Contains("password=*****", log, StringComparison.OrdinalIgnoreCase);
            Assert.DoesNotContain(Password, log);
        }

        [Fact]
        public void LoggerWritesNothingWithFileLoggingZero()
        {
            string logFile = Path.Combine(NewFolder(), "library.log");
            // LogFile is set before either message, so both would go to the same file if both were
            // written.
            SetSetting("LogFile", logFile);
            SetSetting("FileLogging", 0);
            Logger.Log("while file logging is off");
            SetSetting("FileLogging", 1);
            Logger.Log("while file logging is on");

            // The later message acts as a marker, so the absence check runs only once logging has
            // clearly reached the file.
            Assert.DoesNotContain("while file logging is off", WaitForLog(logFile, "while file logging is on"));
        }

        [Fact]
        public void LoggerTrimsALogOverMaximumLogSizeToItsLast80PercentAndAppends()
        {
            string logFile = Path.Combine(NewFolder(), "library.log");
            SetSetting("FileLogging", 1);
            string kept = OversizedLog(logFile);

            Logger.Log(LogLevel.Warning, "the new line");

            // The trimmed remainder must lead the file, with the new line after it.
            Assert.StartsWith(kept, WaitForLog(logFile, "the new line"));
        }
    }
}
