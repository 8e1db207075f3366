/*
 * Checks that entering the finish page writes a PDF report of the run, for a completed and for a
 * failed run. The test fills Parameters by hand and calls OnEnter. It extracts the PDF's text with
 * the pdftotext tool and looks for the status line, page and step results, ports, passwords and
 * database name. Dispose removes the report, and the folder too when the test created it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Melvitia.Setup.Common;
using Melvitia.Setup.VM;
using Melvitia.Setup.VM.Pages;
using Xunit;

namespace Setup.Tests
{
    public class FinishPageTests : IDisposable
    {
        private readonly string reportFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MelvitiaDatabase");
        /// <summary>
        /// Remembered so that Dispose deletes the folder only when this test created it.
        /// </summary>
        private readonly bool reportFolderExisted;
        private string reportFile;

        public FinishPageTests()
        {
            reportFolderExisted = Directory.Exists(reportFolder);
            // Registers the DejaVu resolver, so PDFsharp can find a font for the report when it
            // runs on Linux.
            DejaVuFontResolver.Register();
        }

        public void Dispose()
        {
            // reportFile is set only after OnEnter, so a test that fails earlier leaves nothing to
            // delete.
            if (reportFile != null)
                File.Delete(reportFile);
            if (!reportFolderExisted && Directory.Exists(reportFolder))
                Directory.Delete(reportFolder);
        }

        private static string PdfText(string file)
        {
            // The "-" argument sends the text to stdout; -layout keeps each report line together,
            // so label and value can be matched as one string.
            ProcessStartInfo psi = new ProcessStartInfo("pdftotext", $"-layout \"{file}\" -") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                // Output is read to the end before WaitForExit, so a large text cannot fill the
                // pipe and block pdftotext.
                string text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return text;
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ReportOfTheRunIsWrittenAsPdfIntoDocuments(bool completed)
        {
            MainWindowVM mw = PageVMs.MainWindowVM();
            Parameters pars = mw.Parameters;
            pars.SuccCompleted = completed;
            // The interruption message is set only for the failed run; the asserts below require
            // it in that report and nowhere else.
            pars.ExcMsg = completed ? null : "Installation was interrupted by user";
            pars.PageResults = new List<PageResult>()
            {
                new PageResult() { PageTitle = "Install SQL Server", SuccDone = true,
                                   Steps = new List<StepInfo>() { new StepInfo() { Task = "SQL Server instance", Result = "Installed", SuccDone = true } } },
            };
            pars.CorrectCdbSqlServerInstanceFound = true;
            pars.InstanceInfo = new MssqlInstanceInfo() { Name = "CDBSQLSERVER", Port = 1533 };
            pars.SaPwdSetNotVerified = pars.SaPwdSetAndVerified = true;
            pars.SaPwd = "Sa-Pwd-1";
            pars.MelvitiaDatabaseFound = true;
            pars.WriterPwd = "WriterPwd2";
            pars.IsSoapSvcPrepared = true;
            pars.SoapSvcPort = 8087;
            FinishPageVM page = PageVMs.Page<FinishPageVM>(mw);

            page.OnEnter();
            reportFile = pars.ReportFile;

            Assert.Equal(completed, page.SuccDone);
            // The report must land in reportFolder under the name ReportFileOnly gives.
            Assert.Equal(Path.Combine(reportFolder, pars.ReportFileOnly), pars.ReportFile);
            Assert.StartsWith("MelvitiaSetupReport_", pars.ReportFileOnly);
            Assert.NotNull(pars.ReportGeneratedAt);
            string text = PdfText(pars.ReportFile);
            Assert.Contains(completed ? "PREPARATION SUCCESSFULLY COMPLETED" : "PREPARATION FAILED", text);
            Assert.Equal(!completed, text.Contains("Installation was interrupted by user"));
            Assert.Contains("DONE - Install SQL Server", text);
            Assert.Contains("OK - SQL Server instance", text);
            Assert.Contains("Listens at TCP port: 1533", text);
            Assert.Contains("password: Sa-Pwd-1", text);
            Assert.Contains("Password: WriterPwd2", text);
            Assert.Contains("SOAP Service listening port: 8087", text);
            Assert.Contains("Database name: " + Consts.DATABASE, text);
        }
    }
}
