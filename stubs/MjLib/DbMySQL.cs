// Stand-in for the maker's library MjLib (MjLib.DB.DbMySQL), which cannot be had; over MySqlConnector.
using System;
using System.Collections.Generic;
using System.Data.Common;
using MySqlConnector;

namespace MjLib.DB
{
    public class DbMySQL : Database
    {
        protected override DbConnection CreateConnection(string connString)
        {
            return new MySqlConnection(connString);
        }

        protected override string BuildConnectionString(string server, string database, string user, string password)
        {
            // Pooling is off, so that a closed connection is no longer a session on the server.
            MySqlConnectionStringBuilder csb = new MySqlConnectionStringBuilder
            {
                Server = server,
                Database = database,
                UserID = user,
                Password = password,
                Pooling = false,
            };
            return csb.ConnectionString;
        }

        public override int GetConnectUsersCount(int kind, bool silent)
        {
            try
            {
                return Run(conn =>
                {
                    using (DbCommand cmd = Command(conn, "SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE USER = ?", UserId))
                        return Convert.ToInt32(cmd.ExecuteScalar());
                });
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>Kills this account's sleeping sessions other than the one asking.</summary>
        public void KillSleepProcess(int kind, int usersCount, bool silent)
        {
            try
            {
                Run(conn =>
                {
                    List<long> ids = new List<long>();
                    using (DbCommand cmd = Command(conn, "SELECT ID FROM information_schema.PROCESSLIST WHERE USER = ? AND COMMAND = 'Sleep' AND ID <> CONNECTION_ID()", UserId))
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                            ids.Add(Convert.ToInt64(reader[0]));
                    }
                    foreach (long id in ids)
                    {
                        using (DbCommand kill = Command(conn, "KILL " + id))
                            kill.ExecuteNonQuery();
                    }
                    return ids.Count;
                });
            }
            catch (Exception)
            {
            }
        }

        protected override string Quote(string value)
        {
            return value == null ? "NULL" : "'" + MySqlHelper.EscapeString(value) + "'";
        }
    }
}
