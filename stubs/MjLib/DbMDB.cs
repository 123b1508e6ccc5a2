// Stand-in for the maker's library MjLib (MjLib.DB.DbMDB), which cannot be had; an Access file over
// System.Data.OleDb with the Jet provider, the file being the server argument.
using System.Data.Common;
using System.Data.OleDb;

namespace MjLib.DB
{
    public class DbMDB : Database
    {
        protected override DbConnection CreateConnection(string connString)
        {
            return new OleDbConnection(connString);
        }

        protected override string BuildConnectionString(string server, string database, string user, string password)
        {
            OleDbConnectionStringBuilder csb = new OleDbConnectionStringBuilder();
            csb.Provider = "Microsoft.Jet.OLEDB.4.0";
            csb.DataSource = server;
            csb["Jet OLEDB:Database Password"] = password;
            return csb.ConnectionString;
        }
    }
}
