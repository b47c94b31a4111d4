// Stand-in for OLE DB (System.Data.OleDb), which Mono does not implement, and for the SQL Server
// or Access database behind it. It holds only what JalsavexBraronexLib calls and hands the work on
// to SQLite through Mono.Data.Sqlite: the connection string's Data Source names the SQLite file,
// and nothing else of it (Provider, User ID, Password) is passed on. Compiled on non-Windows only.
using System.Data.Common;
using System.Reflection;
using Mono.Data.Sqlite;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace System.Data.OleDb
{
    public sealed class OleDbFactory : DbProviderFactory
    {
        public static readonly OleDbFactory Instance = new OleDbFactory();

        public override DbConnection CreateConnection()
        {
            return new OleDbConnection();
        }

        // DbProviderFactories takes System.Data.OleDb from its built-in table (Mono keeps it in
        // _providerTable) and ignores a config file's entry of that name, so that row is pointed
        // at this factory when the assembly loads.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register()
        {
            DbProviderFactories.GetFactoryClasses();
            DataTable providers = (DataTable)typeof(DbProviderFactories)
                .GetField("_providerTable", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            providers.Columns["AssemblyQualifiedName"].ReadOnly = false;
            foreach (DataRow row in providers.Rows)
            {
                if ((string)row["InvariantName"] == "System.Data.OleDb")
                {
                    row["AssemblyQualifiedName"] = typeof(OleDbFactory).AssemblyQualifiedName;
                }
            }
        }
    }

    public sealed class OleDbConnection : DbConnection
    {
        private readonly SqliteConnection d_sqlite = new SqliteConnection();
        private string d_connectionString = "";

        public OleDbConnection()
        {
        }

        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return d_connectionString; }
            set
            {
                d_connectionString = value;
                object source;
                new DbConnectionStringBuilder { ConnectionString = value }.TryGetValue("Data Source", out source);
                // A missing file fails to open, as a missing database would.
                d_sqlite.ConnectionString = new SqliteConnectionStringBuilder { DataSource = (string)source, FailIfMissing = true }.ConnectionString;
            }
        }

        public override string Database { get { return d_sqlite.Database; } }
        public override string DataSource { get { return d_sqlite.DataSource; } }
        public override string ServerVersion { get { return d_sqlite.ServerVersion; } }
        public override ConnectionState State { get { return d_sqlite.State; } }

        public override void Open()
        {
            d_sqlite.Open();
        }

        public override void Close()
        {
            d_sqlite.Close();
        }

        public override void ChangeDatabase(string databaseName)
        {
            d_sqlite.ChangeDatabase(databaseName);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return d_sqlite.BeginTransaction(isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            return d_sqlite.CreateCommand();
        }
    }

    public sealed class OleDbCommand
    {
        private readonly DbCommand d_command;

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            d_command = connection.CreateCommand();
            d_command.CommandText = cmdText;
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(d_command.ExecuteReader());
        }
    }

    // SQLite's typed getters throw InvalidCastException for NULL or a mistyped value.
    public sealed class OleDbDataReader
    {
        private readonly DbDataReader d_reader;

        internal OleDbDataReader(DbDataReader reader)
        {
            d_reader = reader;
        }

        public int FieldCount { get { return d_reader.FieldCount; } }

        public bool Read()
        {
            return d_reader.Read();
        }

        public int GetInt32(int ordinal)
        {
            return d_reader.GetInt32(ordinal);
        }

        public string GetString(int ordinal)
        {
            return d_reader.GetString(ordinal);
        }

        public void Close()
        {
            d_reader.Close();
        }
    }
}
