/*
 * Runs wizard page view models without their windows. Each test builds a page through PageVMs,
 * calls OnEnter or a worker's DoWorker directly, and checks the page properties or the registry
 * values that result. Some tests change state that the whole process or machine shares: the
 * Rebranding singleton, the .NET 4 setup key in the local machine registry, and the database
 * tools' keys in the current user registry. Those tests restore or delete that state in finally
 * blocks.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Melvitia.Setup;
using Melvitia.Setup.Common;
using Melvitia.Setup.Rebranding;
using Melvitia.Setup.VM;
using Melvitia.Setup.VM.Pages;
using Microsoft.Win32;
using Xunit;

namespace Setup.Tests
{
    public class WizardPagesTests
    {
        [Theory]
        [InlineData(null, new[] { LangType.English, LangType.Czech })]
        [InlineData("dalrozo", new[] { LangType.English })]
        public void LanguageSelectorOffersCzechToAllButDalrozo(string company, LangType[] languages)
        {
            // The brand is swapped through the private static field "instance", so each case can
            // run with its own company value. The previous object is put back in finally.
            FieldInfo instance = typeof(Rebranding).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
            object old = instance.GetValue(null);
            try
            {
                instance.SetValue(null, new Rebranding(company));

                LanguageSelectorVM vm = new LanguageSelectorVM(null);

                Assert.Equal(languages, vm.Languages.Select(x => x.LangType).ToArray());
                // The button text follows the selected language. It starts as English. With a null
                // company the last language is Czech, so the text changes. With the other company
                // the last and only language is English, so the text stays the same.
                Assert.Equal("Continue", vm.BtnContinueText);
                vm.SelectedLanguage = vm.Languages.Last();
                Assert.Equal(company == null ? "Pokračovat" : "Continue", vm.BtnContinueText);
                Assert.NotNull(vm.CmdContinue);
            }
            finally
            {
                instance.SetValue(null, old);
            }
        }

        [Fact]
        public void PrerequisitiesFindDotNet4InTheRegistry()
        {
            const string NDP = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4";
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            {
                try
                {
                    PrerequisitiesVM page = PageVMs.Page<PrerequisitiesVM>(PageVMs.MainWindowVM());
                    // The key is removed first, so the first OnEnter sees no .NET 4 whatever the
                    // machine has installed.
                    hklm.DeleteSubKeyTree(NDP, false);
                    page.OnEnter();
                    Assert.False(page.IsNetFw40);

                    using (RegistryKey k = hklm.CreateSubKey(NDP + @"\Full"))
                        k.SetValue("Version", "4.8.09032");
                    // OnEnter runs a second time, after the key exists, and the test expects the
                    // page to read the registry again rather than keep its first answer.
                    page.OnEnter();

                    Assert.True(page.IsNetFw40);
                    Assert.True(page.CanMoveNext);
                    // Single requires exactly one step after two OnEnter calls, so the steps must
                    // not build up across entries.
                    Assert.True(page.Steps.Single().SuccDone);
                    Assert.Equal(LocalStr.Installed, page.Steps.Single().Result);
                }
                finally
                {
                    hklm.DeleteSubKeyTree(NDP, false);
                }
            }
        }

        [Fact]
        public void DatalinkServiceIsControlledByItsServiceNameAndReportedByItsFriendlyName()
        {
            ConfigureServicesPageVM page = PageVMs.Page<ConfigureServicesPageVM>(PageVMs.MainWindowVM());

            // This machine has no service control manager: the stop fails, naming the service as the user knows it.
            Exception ex = Record.Exception(() => new ConfigureServicesPageVM.ConfigureDatalinkSvcWorker().DoWorker(null, new DoWorkEventArgs(page)));

            // The service is stopped by its service name, but the message names it by the display
            // name that the user sees.
            Assert.StartsWith("Stop service 'DataLink Service' failed", ex.Message);
        }

        [Fact]
        public void DbManagerAndViewerGetTheirConnectionParameters()
        {
            MainWindowVM mw = PageVMs.MainWindowVM();
            mw.Parameters.InstanceInfo = new MssqlInstanceInfo() { Port = 1533 };
            mw.Parameters.ReaderExtraPwd = "Extra-pwd1";
            InstallManagerViewerPageVM page = PageVMs.Page<InstallManagerViewerPageVM>(mw);
            page.IsInstalledDbmDbv = true;
            using (RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
            {
                try
                {
                    new InstallManagerViewerPageVM.ConfigureDbmDbvWorker().DoWorker(null, new DoWorkEventArgs(page));
                    // The worker writes the registry first. OnEnter then updates CanMoveNext and
                    // the configured text that the next lines assert.
                    page.OnEnter();

                    Assert.True(page.CanMoveNext);
                    Assert.Equal(LocalStr.Configured, page.DbmDbvConfiguredText);
                    using (RegistryKey viewer = hkcu.OpenSubKey(@"Software\MelvitiaLoggers\Database viewer\Dldb"))
                    {
                        Assert.Equal("127.0.0.1,1533", viewer.GetValue("Server"));
                        // The viewer gets the reader_extra account with ReaderExtraPwd, while the
                        // manager below gets sa. Both use the same server.
                        Assert.Equal("reader_extra", viewer.GetValue("User_Name"));
                        Assert.Equal("Extra-pwd1", CommonHelper.EncDecConnParsRegistryPwd((string)viewer.GetValue("Password")));
                        Assert.Equal(Consts.DATABASE, viewer.GetValue("Database"));
                    }
                    using (RegistryKey manager = hkcu.OpenSubKey(@"Software\MelvitiaLoggers\Database Administration Utility\Dldb"))
                    {
                        Assert.Equal("127.0.0.1,1533", manager.GetValue("Server"));
                        Assert.Equal("sa", manager.GetValue("User_Name"));
                    }
                }
                finally
                {
                    // Each key is deleted with false, so cleanup raises nothing when the worker
                    // failed before creating it.
                    hkcu.DeleteSubKeyTree(@"Software\MelvitiaLoggers\Database viewer\Dldb", false);
                    hkcu.DeleteSubKeyTree(@"Software\MelvitiaLoggers\Database Administration Utility\Dldb", false);
                    hkcu.DeleteSubKeyTree(@"Software\MelvitiaLoggers\Database Administration Utility\Conf", false);
                }
            }
        }
    }
}
