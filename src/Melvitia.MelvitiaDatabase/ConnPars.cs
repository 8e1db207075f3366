/*
 * Holds the settings for reaching a SQL Server and turns them into an ADO.NET connection string
 * through SqlConnectionStringBuilder; Clone gives a separate copy to edit.
 */
using System.Data.SqlClient;

namespace Melvitia.MelvitiaDatabase
{
    public enum ServerTypeEnum
    {
        SqlServer
    }

    /// <summary>
    /// Connection parameters of a database server.
    /// </summary>
    public class ConnPars
    {
        public ServerTypeEnum ServerType { get; set; }
        public bool OSAuth { get; set; }
        public string Server { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        /// <summary>None means the server's default database.</summary>
        public string Database { get; set; }

        public ConnPars Clone()
        {
            // A shallow copy is enough, since every property is an enum, a bool or an immutable
            // string.
            return (ConnPars)MemberwiseClone();
        }

        public string ConnectionString
        {
            get
            {
                SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder();
                sb.DataSource = Server;
                sb.IntegratedSecurity = OSAuth;
                // With OS authentication the credentials are left out; otherwise a null user or
                // password becomes an empty value.
                if (!OSAuth)
                {
                    sb.UserID = User ?? "";
                    sb.Password = Password ?? "";
                }
                if (!string.IsNullOrEmpty(Database))
                {
                    sb.InitialCatalog = Database;
                }
                // Seconds to wait when opening a connection, so an unreachable server fails after
                // 10 seconds.
                sb.ConnectTimeout = 10;
                return sb.ConnectionString;
            }
        }
    }
}
