/*
 * Checks Cdb against a port where nothing listens, and checks the SQL that the account-creation
 * resources give once formatted. Each resource takes the account, its password with quotes already
 * doubled and the database. It must create the login and user, add db_datareader, and then add
 * db_datawriter or only the viewerNotes rights, depending on the account kind.
 */
using System.Net;
using System.Net.Sockets;
using Melvitia.MelvitiaDatabase;
using Melvitia.Setup.Properties;
using Xunit;

namespace Setup.Tests
{
    public class CdbTests
    {
        [Fact]
        public void ServerWhereNothingListensIsNotAvailable()
        {
            // Port 0 lets the OS pick a free port. Stopping the listener leaves nothing there, so
            // the connection fails and is reported as NotAvailable.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            ConnPars connPars = new ConnPars() { ServerType = ServerTypeEnum.SqlServer, OSAuth = false, Server = $"127.0.0.1,{port}", User = "sa", Password = "x" };

            Assert.Equal(CheckConnectionToSqlServerResultEnum.NotAvailable, new Cdb(connPars).CheckConnectionToSqlServer());
        }

        [Theory]
        [InlineData("SQL_CREATE_READER", "reader", false, false)]
        [InlineData("SQL_CREATE_RESTRICTED_WRITER", "reader_extra", false, true)]
        [InlineData("SQL_CREATE_WRITER", "writer", true, false)]
        public void AccountSqlTakesItsArgumentsAndGrantsWhatTheAccountNeeds(string resource, string user, bool writer, bool restrictedWriter)
        {
            string format = Resources.ResourceManager.GetString(resource, Resources.Culture);

            // As CreateUserWorker formats it: the account, its password with quotes doubled, the database.
            string sql = string.Format(format, user, "pa''ss", "Dldb");

            // The doubled quote must arrive unchanged, so the format places {1} inside N'...'
            // without escaping it again.
            Assert.Contains($"CREATE LOGIN [{user}] WITH PASSWORD = N'pa''ss'", sql);
            Assert.Contains("USE [Dldb]", sql);
            Assert.Contains($"CREATE USER [{user}] FOR LOGIN [{user}]", sql);
            Assert.Contains($"EXEC sp_addrolemember N'db_datareader', N'{user}'", sql);
            Assert.Equal(writer, sql.Contains($"EXEC sp_addrolemember N'db_datawriter', N'{user}'"));
            // Of the three accounts, only the restricted writer gets write rights, and only on
            // viewerNotes.
            Assert.Equal(restrictedWriter, sql.Contains($"GRANT INSERT, UPDATE, DELETE ON dbo.viewerNotes TO [{user}]"));
        }
    }
}
