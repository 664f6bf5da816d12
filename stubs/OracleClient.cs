// Stand-in for System.Data.OracleClient: Oracle Database and its native client (OCI) cannot be had
// here. The members DBHelper uses hand on to MariaDB through MySqlConnector in sql_mode ORACLE, and
// each statement gets what that mode lacks: WM_CONCAT, date minus date in days, KEY as a column name
// and :NAME parameters (to_date is a function that stubs/start-db.sh creates).
using System.Text.RegularExpressions;
using MySqlConnector;

namespace System.Data.OracleClient
{
    public class OracleConnection : IDisposable
    {
        internal MySqlConnection Inner;

        public OracleConnection(string connectionString)
        {
            Inner = new MySqlConnection(connectionString);
        }

        public void Open()
        {
            Inner.Open();
            // Unlike the library's Open, which only opens the connection, this stub also sets the
            // session's SQL mode on each open.
            new MySqlCommand("set sql_mode='ORACLE,EMPTY_STRING_IS_NULL,NO_BACKSLASH_ESCAPES'", Inner).ExecuteNonQuery();
        }

        public OracleTransaction BeginTransaction(IsolationLevel il)
        {
            return new OracleTransaction { Inner = Inner.BeginTransaction(il) };
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    public class OracleTransaction
    {
        internal MySqlTransaction Inner;

        public void Commit()
        {
            Inner.Commit();
        }

        public void Rollback()
        {
            Inner.Rollback();
        }
    }

    public class OracleParameter
    {
        public OracleParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public string ParameterName { get; set; }
        public object Value { get; set; }
    }

    public class OracleParameterCollection
    {
        internal MySqlParameterCollection Inner;

        public void AddRange(OracleParameter[] parameters)
        {
            foreach (OracleParameter p in parameters)
            {
                Inner.AddWithValue("@" + p.ParameterName.TrimStart(':'), p.Value);
            }
        }
    }

    public class OracleCommand
    {
        internal MySqlCommand Inner;

        public OracleCommand(string sql, OracleConnection connection)
        {
            // The library sends the command text as given; this stub first rewrites it through
            // Translate.
            Inner = new MySqlCommand(Translate(sql), connection.Inner);
            Parameters = new OracleParameterCollection { Inner = Inner.Parameters };
        }

        public OracleCommand(string sql, OracleConnection connection, OracleTransaction transaction) : this(sql, connection)
        {
            Inner.Transaction = transaction.Inner;
        }

        public OracleParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            return Inner.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            return Inner.ExecuteScalar();
        }

        internal static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\((to_date\('[^']*','[^']*'\))-([\w.]+)\)", "(TIMESTAMPDIFF(SECOND,$2,$1)/86400)", RegexOptions.IgnoreCase);
            string[] parts = Regex.Split(sql, "('(?:[^']|'')*')");
            for (int i = 0; i < parts.Length; i += 2)
            {
                parts[i] = Regex.Replace(parts[i], @"\bWM_CONCAT\(", "GROUP_CONCAT(", RegexOptions.IgnoreCase);
                parts[i] = Regex.Replace(parts[i], @"\bKEY\b", "\"KEY\"");
                parts[i] = Regex.Replace(parts[i], @":(\w+)", "@$1");
            }
            return string.Concat(parts);
        }
    }

    public class OracleDataAdapter
    {
        private OracleCommand command;

        public OracleDataAdapter(OracleCommand command)
        {
            this.command = command;
        }

        public int Fill(DataTable table)
        {
            return new MySqlDataAdapter(command.Inner).Fill(table);
        }
    }
}
