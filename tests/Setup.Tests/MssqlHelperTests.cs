/*
 * Fakes a SQL Server instance named CDBSQLSERVER in the 64-bit HKLM registry view. It checks how
 * MssqlHelper and InstallSqlSrvPageVM read it: port type and number, version support, and the
 * page's state when TCP has only a dynamic port. Another test runs a shell script as SETUP.exe
 * that floods stdout and stderr. It checks that the install worker drains both streams and reports
 * the exit code. Dispose removes the registry keys after each test.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Melvitia.Setup;
using Melvitia.Setup.Common;
using Melvitia.Setup.VM;
using Melvitia.Setup.VM.Pages;
using Microsoft.Win32;
using Xunit;

namespace Setup.Tests
{
    public class MssqlHelperTests : IDisposable
    {
        private const string MSSQL_KEY = @"SOFTWARE\Microsoft\Microsoft SQL Server";
        private const string REG_KEY_NAME = "MSSQL16.CDBSQLSERVER";
        private readonly RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        /// <summary>
        /// Writes the keys MssqlHelper reads. The instance name maps to REG_KEY_NAME, whose Setup
        /// key holds the version and whose IPAll key holds TcpPort and TcpDynamicPorts. In the
        /// cases below, one of the two ports is left empty.
        /// </summary>
        private void WriteInstance(string version, string tcpPort, string tcpDynamicPorts)
        {
            using (RegistryKey k = hklm.CreateSubKey(MSSQL_KEY + @"\Instance Names\SQL"))
                k.SetValue("CDBSQLSERVER", REG_KEY_NAME);
            using (RegistryKey k = hklm.CreateSubKey(MSSQL_KEY + @"\" + REG_KEY_NAME + @"\Setup"))
                k.SetValue("Version", version);
            using (RegistryKey k = hklm.CreateSubKey(MSSQL_KEY + @"\" + REG_KEY_NAME + @"\MSSQLServer\SuperSocketNetLib\Tcp"))
            {
                k.SetValue("Enabled", 1, RegistryValueKind.DWord);
                k.SetValue("ListenOnAllIPs", 1, RegistryValueKind.DWord);
            }
            using (RegistryKey k = hklm.CreateSubKey(MSSQL_KEY + @"\" + REG_KEY_NAME + @"\MSSQLServer\SuperSocketNetLib\Tcp\IPAll"))
            {
                k.SetValue("TcpPort", tcpPort);
                k.SetValue("TcpDynamicPorts", tcpDynamicPorts);
            }
        }

        private static MssqlInstanceInfo ReadCdbInstance()
        {
            return MssqlHelper.GetInfoAboutAllLocalMssqlInstances().Single(x => x.Name == "CDBSQLSERVER");
        }

        /// <summary>
        /// Removes the whole Microsoft SQL Server key, including values the test did not write;
        /// false keeps a missing key from throwing.
        /// </summary>
        public void Dispose()
        {
            hklm.DeleteSubKeyTree(MSSQL_KEY, false);
            hklm.Dispose();
        }

        [Theory]
        [InlineData("1433", "", PortTypeEnum.Normal, 1433)]
        [InlineData("", "49700", PortTypeEnum.Dynamic, 49700)]
        public void ReadsTheInstanceAsInstallSqlSrvPageConfiguresIt(string tcpPort, string tcpDynamicPorts, PortTypeEnum portType, int port)
        {
            // Version 16.0.1000.6 has major 16, which must count as supported; the two cases
            // differ only in which port value is set.
            WriteInstance("16.0.1000.6", tcpPort, tcpDynamicPorts);

            MssqlInstanceInfo info = ReadCdbInstance();

            Assert.Equal(REG_KEY_NAME, info.RegKeyName);
            Assert.True(info.Is64Bit);
            Assert.Equal("MSSQL$CDBSQLSERVER", info.ServiceProgName);
            Assert.True(info.VerInfo.SupportedByCDB);
            Assert.True(info.TcpEnabled);
            Assert.True(info.ListenOnAllIPs);
            Assert.Equal(portType, info.PortType);
            Assert.Equal(port, info.Port);
        }

        [Fact]
        public void SqlServerPageFindsTheInstanceAndAsksToConfigureItsTcpPort()
        {
            // Only a dynamic port is set, so the page must report TCP as not configured and hold
            // the sa password check until it is.
            WriteInstance("16.0.1000.6", "", "49700");
            MainWindowVM mw = PageVMs.MainWindowVM();
            mw.InitPars.SaPwd = "Sa-pwd-1";
            mw.InitPars.IsSet = true;
            InstallSqlSrvPageVM page = PageVMs.Page<InstallSqlSrvPageVM>(mw);

            // The worker runs synchronously here, with the page as its argument, so the asserts
            // see its results at once.
            new InstallSqlSrvPageVM.RecheckWorker().DoWorker(null, new DoWorkEventArgs(page));

            Assert.True(page.IsCdbInstance);
            Assert.Equal(LocalStr.Installed, page.CdbInstanceText);
            Assert.False(page.IsTcpConfigured);
            Assert.True(page.CanConfigureTcp);
            Assert.Equal(LocalStr.Notconfigured, page.TcpConfiguredText);
            Assert.Equal(LocalStr.WaitingforSQLServerTCPIPconfiguration, page.SaPwdKnownText);
            Assert.True(mw.Parameters.CorrectCdbSqlServerInstanceFound);
            Assert.Equal(49700, mw.Parameters.InstanceInfo.Port);
            Assert.Equal("Sa-pwd-1", mw.Parameters.SaPwd);
            // Only the first of the four steps may be done.
            Assert.Equal(new[] { true, false, false, false }, page.Steps.Select(x => x.SuccDone).ToArray());
        }

        [Fact]
        public void InstallerThatWritesMuchOutputIsWaitedForToTheEnd()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string installer = Path.Combine(dir, "SQLEXPR2022x64_ExpressAdv_ENU", "SETUP.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(installer));
            // The fake installer writes 200000 bytes to stdout and as many to stderr, then exits
            // with 3. That is more than a typical pipe buffer holds, so a worker reading one
            // stream after the other would leave the script blocked.
            File.WriteAllText(installer, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' x\nhead -c 200000 /dev/zero | tr '\\0' y >&2\nexit 3\n");
            Process.Start("chmod", $"+x \"{installer}\"").WaitForExit();
            string cwd = Environment.CurrentDirectory;
            InstallSqlSrvPageVM.InstallMssqlServerWorker worker = new InstallSqlSrvPageVM.InstallMssqlServerWorker();
            try
            {
                // The installer folder lies under dir, which is made current here and restored in
                // finally; from there the worker starts SETUP.exe.
                Environment.CurrentDirectory = dir;
                InstallSqlSrvPageVM page = PageVMs.Page<InstallSqlSrvPageVM>(PageVMs.MainWindowVM());
                page.SaPwd = "Sa-pwd-1";

                // Running on a pool thread turns a hang into a failure after 30 seconds;
                // Record.Exception returns what DoWorker throws instead of faulting the task.
                Task<Exception> run = Task.Run(() => Record.Exception(() => worker.DoWorker(null, new DoWorkEventArgs(page))));

                Assert.True(run.Wait(TimeSpan.FromSeconds(30)), "the installer step hangs");
                // The message must begin with the formatted text for exit code 3 and empty
                // additional info.
                Assert.StartsWith(string.Format(LocalStr.FMT_InstallationwasnotcompletedExitcodeX1AditionalinfoX2, 3, ""), run.Result.Message);
                Assert.Equal(200000, worker.Output.Length);
                Assert.Equal(200000, worker.Error.Length);
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void UnsupportedOrUnreadableVersionIsNotSupportedByCdb()
        {
            // Version 8.0.2039 has major 8, below the supported range, and "not a version" cannot
            // be parsed; the second WriteInstance overwrites the first one's values.
            WriteInstance("8.0.2039", "1433", "");
            MssqlInstanceInfo tooOld = ReadCdbInstance();
            WriteInstance("not a version", "1433", "");
            MssqlInstanceInfo unreadable = ReadCdbInstance();

            Assert.False(tooOld.VerInfo.SupportedByCDB);
            Assert.Equal(LocalStr.SQLServerOlderThen2005NotSupported, tooOld.VerInfo.Text);
            Assert.False(unreadable.VerInfo.SupportedByCDB);
            Assert.Equal(LocalStr.UnableToParseMssqlVersion, unreadable.VerInfo.Text);
        }
    }
}
