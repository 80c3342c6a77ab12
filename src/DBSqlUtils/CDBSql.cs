/*
 * Builds a SQL Server connection string for the ReadingsDb catalog from the DbUser, DbPassword and
 * DbServer app settings. stConn keeps one string built when the class is initialized, while
 * Construct_SQL_SERVER_ConnectionString builds a fresh one on every call.
 */
using System.Data.SqlClient;
using System.Web;

namespace WeldaRio.DBSqlUtils
{
    public static class CDBSql
    {
        public static string stConn = Construct_SQL_SERVER_ConnectionString();

        public static string Construct_SQL_SERVER_ConnectionString()
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.UserID = System.Configuration.ConfigurationManager.AppSettings["DbUser"];
            builder.Password = System.Configuration.ConfigurationManager.AppSettings["DbPassword"];
            builder.InitialCatalog = "ReadingsDb";
            // Falls back to a fixed server when the DbServer setting is absent.
            builder.DataSource = System.Configuration.ConfigurationManager.AppSettings["DbServer"] ?? "203.0.113.10";

            return builder.ConnectionString;
        }
    }
}
