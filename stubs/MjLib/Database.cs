// Stand-in for the maker's library MjLib (MjLib.DB.Database), which cannot be had.
// Written from its callers in CaldeRel: only the members they call.
using System;
using System.Data;
using System.Data.Common;
using System.Text;

namespace MjLib.DB
{
    /// <summary>
    /// One database connection for the caller. By default one connection is kept open and shared
    /// by every call (calls are serialised, so several threads may use it); NotReuse opens a new
    /// connection for each call. Errors never throw, apart from ExecuteNonQuery: they give null,
    /// a negative count or "".
    /// </summary>
    public abstract class Database
    {
        public enum ConnectionStrategy { NotReuse }

        private readonly object m_lock = new object();
        private DbConnection m_conn;
        private string m_connString;
        private bool m_bNotReuse;

        protected string UserId { get; private set; }

        protected abstract DbConnection CreateConnection(string connString);
        protected abstract string BuildConnectionString(string server, string database, string user, string password);

        public void SetConnectionStrategy(ConnectionStrategy strategy)
        {
            m_bNotReuse = strategy == ConnectionStrategy.NotReuse;
        }

        public bool OpenDB(string server, string database, string user, string password)
        {
            return OpenDB(server, database, user, password, false, string.Empty);
        }

        /// <summary>extra is appended to the connection string when useExtra is true.</summary>
        public bool OpenDB(string server, string database, string user, string password, bool useExtra, string extra)
        {
            UserId = user;
            try
            {
                m_connString = BuildConnectionString(server, database, user, password);
                if (useExtra && !string.IsNullOrEmpty(extra))
                    m_connString = m_connString.TrimEnd(';') + ";" + extra.Trim(';');
                DbConnection conn = CreateConnection(m_connString);
                conn.Open();
                lock (m_lock)
                {
                    if (m_bNotReuse)
                        conn.Dispose();
                    else
                        m_conn = conn;
                }
                return true;
            }
            catch (Exception)
            {
                m_connString = null;
                return false;
            }
        }

        public void CloseDB()
        {
            lock (m_lock)
            {
                if (m_conn != null)
                    m_conn.Dispose();
                m_conn = null;
            }
        }

        /// <summary>Runs work on the kept connection (under the lock) or on a new one.</summary>
        protected T Run<T>(Func<DbConnection, T> work)
        {
            if (m_connString == null)
                throw new InvalidOperationException("The database is not open.");
            if (m_bNotReuse)
            {
                using (DbConnection conn = CreateConnection(m_connString))
                {
                    conn.Open();
                    return work(conn);
                }
            }
            lock (m_lock)
            {
                if (m_conn == null || m_conn.State != ConnectionState.Open)
                {
                    if (m_conn != null)
                        m_conn.Dispose();
                    m_conn = CreateConnection(m_connString);
                    m_conn.Open();
                }
                return work(m_conn);
            }
        }

        /// <summary>A command whose ? placeholders take values in order.</summary>
        protected static DbCommand Command(DbConnection conn, string sql, params object[] values)
        {
            DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                DbParameter p = cmd.CreateParameter();
                p.Value = values[i];
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        public DataTable GetDataTable(string sql)
        {
            return GetDataTable(sql, true, true);
        }

        public DataTable GetDataTable(string sql, bool silent)
        {
            return GetDataTable(sql, silent, true);
        }

        public DataTable GetDataTable(string sql, bool silent, bool log)
        {
            return GetDataTable(sql, new object[0]);
        }

        /// <summary>values fill the ? placeholders of sql in order.</summary>
        public DataTable GetDataTable(string sql, params object[] values)
        {
            try
            {
                return Run(conn =>
                {
                    using (DbCommand cmd = Command(conn, sql, values))
                    using (DbDataReader reader = cmd.ExecuteReader())
                        return Fill(reader);
                });
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Plain columns (no keys, nothing read-only), as a data adapter's Fill gives them.</summary>
        private static DataTable Fill(DbDataReader reader)
        {
            DataTable dt = new DataTable();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                for (int n = 1; dt.Columns.Contains(name); n++)
                    name = reader.GetName(i) + n;
                dt.Columns.Add(name, reader.GetFieldType(i));
            }
            object[] values = new object[reader.FieldCount];
            dt.BeginLoadData();
            while (reader.Read())
            {
                reader.GetValues(values);
                dt.LoadDataRow(values, true);
            }
            dt.EndLoadData();
            return dt;
        }

        public int ExecuteNonQuery(string sql, params object[] values)
        {
            return Run(conn =>
            {
                using (DbCommand cmd = Command(conn, sql, values))
                    return cmd.ExecuteNonQuery();
            });
        }

        /// <summary>values fill the ? placeholders of sql in order.</summary>
        public int ExecuteNonQuerySilent(string sql, params object[] values)
        {
            try
            {
                return ExecuteNonQuery(sql, values);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public string ExecuteScalar(string sql)
        {
            return ExecuteScalar(sql, true);
        }

        public string ExecuteScalar(string sql, bool silent)
        {
            try
            {
                object value = Run(conn =>
                {
                    using (DbCommand cmd = Command(conn, sql))
                        return cmd.ExecuteScalar();
                });
                return value == null || value == DBNull.Value ? string.Empty : value.ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>True when a table of that name can be read.</summary>
        public bool IsExistTable(string table)
        {
            return GetDataTable("SELECT * FROM " + table + " WHERE 1 = 0") != null;
        }

        public bool IsExistRow(string table, string where)
        {
            return GetRowCount(table, where, true) > 0;
        }

        /// <summary>Rows of table that meet where; -1 on error.</summary>
        public int GetRowCount(string table, string where, bool silent)
        {
            string value = ExecuteScalar("SELECT COUNT(*) FROM " + table + " WHERE " + where, silent);
            return value == string.Empty ? -1 : Convert.ToInt32(value);
        }

        /// <summary>The largest value of column over the rows that meet where, "" for none.</summary>
        public string GetMaxData(string table, string column, string where, bool silent)
        {
            return ExecuteScalar("SELECT MAX(" + column + ") FROM " + table + " WHERE " + where, silent);
        }

        /// <summary>The number of open server sessions of this account.</summary>
        public virtual int GetConnectUsersCount(int kind, bool silent)
        {
            return 0;
        }

        /// <summary>Adds a quoted value to the list of an INSERT ... VALUES ( text.</summary>
        public void InsertAppendA(StringBuilder sb, string value)
        {
            if (sb.Length > 0)
                sb.Append(", ");
            sb.Append(Quote(value));
        }

        /// <summary>Adds column = quoted value to the list of an UPDATE ... SET text.</summary>
        public void UpdateAppendA(StringBuilder sb, string column, string value)
        {
            if (sb.Length > 0)
                sb.Append(", ");
            sb.Append(column).Append(" = ").Append(Quote(value));
        }

        protected virtual string Quote(string value)
        {
            return value == null ? "NULL" : "'" + value.Replace("'", "''") + "'";
        }
    }
}
