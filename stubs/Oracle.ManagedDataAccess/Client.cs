// Stand-in for the Oracle client and server, holding only the members the program calls. The data
// source is the path of an SQLite database file standing in for the schema, and Mono.Data.Sqlite does
// the work. Login and password are not checked: SQLite has none.
using System.Collections.Generic;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client {

    public class OracleConnection {
        private readonly SqliteConnection connection;

        public OracleConnection(string connectionString) {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            connection = new SqliteConnection("Data Source=" + builder["Data Source"] + ";FailIfMissing=True");
        }

        public void Open() {
            connection.Open();
            // Oracle's data dictionary views that the program reads; LIKE is case sensitive, as in Oracle.
            SqliteCommand command = connection.CreateCommand();
            command.CommandText =
                "PRAGMA case_sensitive_like = ON;" +
                "CREATE TEMP VIEW user_tables AS SELECT name AS table_name FROM main.sqlite_master " +
                "WHERE type = 'table' AND name NOT LIKE 'sqlite!_%' ESCAPE '!';" +
                "CREATE TEMP VIEW user_tab_columns AS SELECT t.table_name, c.name AS column_name " +
                "FROM user_tables t, pragma_table_info(t.table_name) c ORDER BY c.cid;";
            command.ExecuteNonQuery();
        }

        public void Close() {
            connection.Close();
        }

        public OracleCommand CreateCommand() {
            return new OracleCommand(connection.CreateCommand());
        }
    }

    public class OracleCommand {
        private readonly SqliteCommand command;

        internal OracleCommand(SqliteCommand command) {
            this.command = command;
        }

        public string CommandText {
            get { return command.CommandText; }
            set { command.CommandText = value; }
        }

        public List<OracleParameter> Parameters { get; } = new List<OracleParameter>();

        public OracleDataReader ExecuteReader() {
            foreach (OracleParameter parameter in Parameters) {
                command.Parameters.Add(new SqliteParameter(parameter.Name, parameter.Value));
            }
            return new OracleDataReader(command.ExecuteReader());
        }
    }

    public class OracleParameter {
        public OracleParameter(string name, object value) {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    public class OracleDataReader {
        private readonly SqliteDataReader reader;

        internal OracleDataReader(SqliteDataReader reader) {
            this.reader = reader;
        }

        public object this[string name] {
            get { return reader[name]; }
        }

        public bool Read() {
            return reader.Read();
        }

        public void Close() {
            reader.Close();
        }
    }
}
