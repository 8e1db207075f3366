/*
 * Tests the installer's port choice and its check of stored writer connection values, using real
 * loopback sockets and the 32-bit local machine registry. The constructor takes one port from the
 * OS and keeps it held for the whole test, and takes a second one that it releases at once, so
 * every test has one taken port and one free port. The nested Worker reaches the services page's
 * inherited static helpers, all under one subkey. Dispose stops the listener and deletes the test
 * registry tree, so no state carries into the next test.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Melvitia.Setup;
using Melvitia.Setup.Common;
using Melvitia.Setup.VM;
using Melvitia.Setup.VM.Pages;
using Microsoft.Win32;
using Xunit;

namespace Setup.Tests
{
    public class PortTests : IDisposable
    {
        /// <summary>
        /// Every helper call and Store use this subkey, and Dispose deletes its parent tree.
        /// </summary>
        private const string SUB_KEY = @"software\MelvitiaLoggers\SetupTests\HttpServer";
        private readonly RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        /// <summary>
        /// Port 0 makes the OS choose an unused loopback port, and this listener keeps that port
        /// taken until Dispose.
        /// </summary>
        private readonly TcpListener held = new TcpListener(IPAddress.Loopback, 0);
        private readonly int heldPort, freePort;

        public PortTests()
        {
            held.Start();
            heldPort = ((IPEndPoint)held.LocalEndpoint).Port;
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            freePort = ((IPEndPoint)l.LocalEndpoint).Port;
            // After Stop, nothing the test owns holds freePort, so the tests can treat it as free.
            l.Stop();
        }

        public void Dispose()
        {
            held.Stop();
            // Passing false means no exception is thrown when the tree was never created, as in
            // the GetAvailPort test, which writes nothing.
            hklm.DeleteSubKeyTree(@"software\MelvitiaLoggers\SetupTests", false);
            hklm.Dispose();
        }

        // Reaches the first commit's port and connection checks of the services page.
        private class Worker : ConfigureServicesPageVM.ConfigureServicesBaseWorker
        {
            /// <summary>
            /// DoWorker does nothing, because only the static helpers below are used.
            /// </summary>
            public override void DoWorker(object sender, System.ComponentModel.DoWorkEventArgs e) { }
            public static void Write(RegistryKey rk, int[] ports) { WriteHttpPort(rk, SUB_KEY, "Port", ports, "Test service"); }
            public static bool Check(RegistryKey rk, int[] ports, out int port) { return CheckHttpPort(rk, SUB_KEY, "Port", ports, out port); }
            public static bool CheckConnPars(RegistryKey rk, Parameters pars) { return CheckWriterConnPars(rk, SUB_KEY, pars); }
        }

        /// <summary>
        /// The port is stored as a string, so a test can also store a value that is not in the
        /// list.
        /// </summary>
        private void Store(string port)
        {
            using (RegistryKey k = hklm.CreateSubKey(SUB_KEY))
                k.SetValue("Port", port);
        }

        [Fact]
        public void GetAvailPortSkipsHeldPortsAndThrowsWhenAllAreHeld()
        {
            // A held port in the list is skipped in favour of the free one. When the only port in
            // the list is held, the expected error message is NoAvailPortFnd.
            Assert.Equal(freePort, CommonHelper.GetAvailPort(new[] { heldPort, freePort }));
            Exception ex = Assert.ThrowsAny<Exception>(() => CommonHelper.GetAvailPort(new[] { heldPort }));
            Assert.Equal(LocalStr.NoAvailPortFnd, ex.Message);
        }

        [Fact]
        public void StoredPortThatIsFreeAndInTheListIsKept()
        {
            // The first entry must differ from freePort, so it is heldPort + 1, or heldPort + 2
            // when that would equal freePort. For example, with held 50000 and free 50001 the list
            // is {50002, 50001}, so a kept value cannot be explained as the first entry.
            int[] ports = { heldPort + 1 == freePort ? heldPort + 2 : heldPort + 1, freePort };
            Store(freePort.ToString());

            Worker.Write(hklm, ports);

            int port;
            Assert.True(Worker.Check(hklm, ports, out port));
            Assert.Equal(freePort, port);
        }

        [Theory]
        [InlineData("1")]
        [InlineData("held")]
        [InlineData(null)]
        public void StoredPortOutOfTheListOrHeldIsReplacedByAFreeOne(string stored)
        {
            int[] ports = { heldPort, freePort };
            int port;
            if (stored != null)
            {
                Store(stored == "held" ? heldPort.ToString() : stored);
                // Before Write, Check accepts the held port because it is in the list, and it
                // rejects "1". Check therefore does not test whether a port is free, so it is
                // Write that must move off the held port. The null case stores nothing, so Write
                // starts with no value.
                Assert.Equal(stored == "held", Worker.Check(hklm, ports, out port));
            }

            Worker.Write(hklm, ports);

            Assert.True(Worker.Check(hklm, ports, out port));
            Assert.Equal(freePort, port);
        }

        [Fact]
        public void WriterConnParsAreAcceptedOnlyWithTheSamePassword()
        {
            Parameters pars = new Parameters() { InstanceInfo = new MssqlInstanceInfo() { Port = 1433 }, WriterPwd = "Wr1ter-pwd" };
            using (RegistryKey k = hklm.CreateSubKey(SUB_KEY))
            {
                k.SetValue("DriverID", "MSSQL", RegistryValueKind.String);
                k.SetValue("Server", "127.0.0.1,1433", RegistryValueKind.String);
                k.SetValue("OSAuthent", "No", RegistryValueKind.String);
                k.SetValue("User_Name", "writer", RegistryValueKind.String);
                // Writes the password in its encoded form, the form the next lines expect to find
                // stored.
                k.SetValue("Password", CommonHelper.EncDecConnParsRegistryPwd(pars.WriterPwd), RegistryValueKind.String);
                k.SetValue("Database", Consts.DATABASE, RegistryValueKind.String);
            }
            string stored = (string)hklm.OpenSubKey(SUB_KEY).GetValue("Password");
            Assert.NotEqual(pars.WriterPwd, stored);
            // The plain text differs from the stored value, and encoding the stored value once
            // more gives the plain text back. This shows that EncDecConnParsRegistryPwd reverses
            // itself.
            Assert.Equal(pars.WriterPwd, CommonHelper.EncDecConnParsRegistryPwd(stored));

            Assert.True(Worker.CheckConnPars(hklm, pars));
            // Only the password changes here, so a false result shows that the check compares the
            // stored password too.
            pars.WriterPwd = "other-pwd";
            Assert.False(Worker.CheckConnPars(hklm, pars));
        }
    }
}
