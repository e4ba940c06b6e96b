// Stand-in for Dorvitec.DB.DataAccess, the maker's SQL Server data-access class, which is not
// available here. It runs the engine's commands on MariaDB, the SQL Server stand-in, through
// MySqlConnector, taking the connection string from the SPROMOEX_DB environment variable. Before a
// command runs, the T-SQL forms that SPromoEx.cs sends, and only those, are rewritten into MariaDB's.
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Dorvitec.DB
{
    public class DataAccess
    {
        public enum DataType { String, Int, DateTime }

        public struct CommandStruct
        {
            public string CommandText;
            public IDataParameter[] Parameters;
            public CommandType CommandType;
        }

        // SELECT <list> INTO [t] FROM ... makes a temporary table from the query.
        private static readonly Regex SelectInto = new Regex(@"^\s*SELECT\s+([^\[]*?)\s+INTO\s+(\[[^\]]+\])", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        private static readonly Regex ClusteredIndex = new Regex(@"^\s*CREATE\s+CLUSTERED\s+INDEX", RegexOptions.IgnoreCase);
        private static readonly Regex OnPrimary = new Regex(@"\s+ON\s+\[PRIMARY\]\s*$", RegexOptions.IgnoreCase);
        // UPDATE A SET <s> FROM [t] A INNER JOIN <j> ON <c> WHERE <w>
        private static readonly Regex UpdateFrom = new Regex(@"^\s*UPDATE\s+\w+\s+SET\s+(.*?)\s+FROM\s+(\[[^\]]+\]\s+\w+)\s+(INNER\s+JOIN\s+.*?)\s+WHERE\s+(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        // IF EXISTS(<q>) <stmt> ELSE <stmt>, the condition on its own line
        private static readonly Regex IfExists = new Regex(@"^\s*IF\s+(EXISTS\s*\([^\r\n]*\))\s+(.*?)\s+ELSE\s+(.*?)\s*$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        private static readonly Regex IsNull = new Regex(@"\bISNULL\(", RegexOptions.IgnoreCase);
        private static readonly Regex Bracketed = new Regex(@"\[([^\]\r\n]+)\]");

        private readonly string connectionString;
        private MySqlConnection connection;

        public bool ManualConnection { get; set; }

        public DataAccess()
        {
            connectionString = Environment.GetEnvironmentVariable("SPROMOEX_DB");
        }

        public IDataParameter AddParameter(string name, DataType type)
        {
            switch (type)
            {
                case DataType.Int:
                    return new MySqlParameter(name, MySqlDbType.Int32);
                case DataType.DateTime:
                    return new MySqlParameter(name, MySqlDbType.DateTime);
                default:
                    return new MySqlParameter(name, MySqlDbType.VarChar);
            }
        }

        public int ExecuteNonQuery(string commandText)
        {
            return ExecuteNonQuery(Text(commandText));
        }

        public int ExecuteNonQuery(CommandStruct cs)
        {
            return Run(cs, cmd => cmd.ExecuteNonQuery());
        }

        public object ExecuteScalar(CommandStruct cs)
        {
            return Run(cs, cmd => cmd.ExecuteScalar());
        }

        public DataTable ExecuteQueryDataTable(string commandText)
        {
            return ExecuteQueryDataTable(Text(commandText));
        }

        public DataTable ExecuteQueryDataTable(CommandStruct cs)
        {
            return Run(cs, cmd =>
            {
                DataTable dt = new DataTable();
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    dt.Load(reader);
                }
                return dt;
            });
        }

        /// <summary>
        /// Copies dt into a temporary table, named ##&lt;guid&gt; when name is empty, and returns its
        /// name. The table lives as long as the connection, so ManualConnection should be true.
        /// </summary>
        public string DataTableToSqlTmpTable(string name, DataTable dt)
        {
            if (string.IsNullOrEmpty(name)) name = "##" + Guid.NewGuid().ToString("N");
            List<string> columns = new List<string>();
            List<string> values = new List<string>();
            foreach (DataColumn column in dt.Columns)
            {
                columns.Add(string.Format("[{0}] {1}", column.ColumnName, SqlType(column.DataType)));
                values.Add("@p" + values.Count);
            }
            ExecuteNonQuery(string.Format("CREATE TEMPORARY TABLE [{0}]({1})", name, string.Join(",", columns)));
            string insert = string.Format("INSERT INTO [{0}] VALUES({1})", name, string.Join(",", values));
            foreach (DataRow dr in dt.Rows)
            {
                if (dr.RowState == DataRowState.Deleted) continue;
                CommandStruct cs = Text(insert);
                cs.Parameters = new IDataParameter[dt.Columns.Count];
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    cs.Parameters[i] = new MySqlParameter(values[i], dr[i]);
                }
                ExecuteNonQuery(cs);
            }
            return name;
        }

        public void Close()
        {
            if (connection == null) return;
            connection.Dispose();
            connection = null;
        }

        private static CommandStruct Text(string commandText)
        {
            CommandStruct cs = new CommandStruct();
            cs.CommandText = commandText;
            cs.CommandType = CommandType.Text;
            return cs;
        }

        private static string SqlType(Type type)
        {
            if (type == typeof(int)) return "INT";
            if (type == typeof(long)) return "BIGINT";
            if (type == typeof(decimal)) return "DECIMAL(18,4)";
            if (type == typeof(double)) return "DOUBLE";
            if (type == typeof(DateTime)) return "DATETIME";
            return "VARCHAR(255)";
        }

        /// <summary>
        /// Rewrites the T-SQL forms the engine sends into MariaDB's.
        /// </summary>
        private static string Rewrite(string sql)
        {
            sql = SelectInto.Replace(sql, "CREATE TEMPORARY TABLE $2 AS SELECT $1");
            if (ClusteredIndex.IsMatch(sql))
            {
                sql = OnPrimary.Replace(ClusteredIndex.Replace(sql, "CREATE INDEX"), string.Empty);
            }
            sql = UpdateFrom.Replace(sql, "UPDATE $2 $3 SET $1 WHERE $4");
            sql = IfExists.Replace(sql, "BEGIN NOT ATOMIC IF $1 THEN $2; ELSE $3; END IF; END");
            sql = IsNull.Replace(sql, "IFNULL(");
            return Bracketed.Replace(sql, "`$1`");
        }

        private T Run<T>(CommandStruct cs, Func<MySqlCommand, T> execute)
        {
            if (connection == null)
            {
                connection = new MySqlConnection(connectionString);
                connection.Open();
            }
            try
            {
                using (MySqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = Rewrite(cs.CommandText);
                    cmd.CommandType = cs.CommandType;
                    if (cs.Parameters != null)
                    {
                        foreach (IDataParameter p in cs.Parameters) cmd.Parameters.Add(p);
                    }
                    return execute(cmd);
                }
            }
            finally
            {
                if (!ManualConnection) Close();
            }
        }
    }
}
