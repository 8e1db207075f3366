/*
 * Renders the installation report as a PDF of one or more pages. GenReport collects a title, a
 * timestamp and the report text into lines. It draws them with PdfSharp in a monospaced font,
 * wrapping long lines and adding pages as needed, then records the file in the shared Parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Melvitia.Setup.VM.Pages
{
    internal partial class FinishPageVM
    {
        private const double REPORT_MARGIN = 40;
        private const string REPORT_FONT = "Courier New";

        /// <summary>
        /// Writes the report (the text that DeprecatedReport builds) into a PDF file, creating its folder when missing.
        /// </summary>
        private void GenReport(string file)
        {
            DeprecatedReport();
            Parameters pars = mainWindowVM.Parameters;
            // The timestamp is stored in Parameters before it is printed, so the PDF and
            // Parameters show the same time.
            pars.ReportGeneratedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            List<string> lines = new List<string>();
            lines.Add(LocalStr.FRX_FMT_CDBOneClickInstallerReport);
            lines.Add(LocalStr.FRX_tReportGeneratedAtItem + " " + pars.ReportGeneratedAt);
            lines.Add("");
            lines.AddRange(Text.Replace("\r", "").Split('\n'));

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            using (PdfDocument doc = new PdfDocument())
            {
                doc.Info.Title = LocalStr.FRX_FMT_CDBOneClickInstallerReport;
                GlobalFontSettings.UseWindowsFontsUnderWindows = true;
                XFont font = new XFont(REPORT_FONT, 9);
                XGraphics gfx = null;
                double y = 0, width = 0, bottom = 0;
                foreach (string line in lines)
                {
                    string rest = line;
                    do
                    {
                        // A page starts before the first line and whenever the next row would pass
                        // the bottom margin.
                        if (gfx == null || y + font.Height > bottom)
                        {
                            gfx?.Dispose();
                            PdfPage page = doc.AddPage();
                            gfx = XGraphics.FromPdfPage(page);
                            y = REPORT_MARGIN;
                            width = page.Width.Point - 2 * REPORT_MARGIN;
                            bottom = page.Height.Point - REPORT_MARGIN;
                        }
                        int len = rest.Length;
                        // Shortens to the last space before len, or by one character when there is
                        // none: "abc def ghi", too wide at 11, is next tried as "abc def". len
                        // never drops below 1, so each pass draws something.
                        while (len > 1 && gfx.MeasureString(rest.Substring(0, len), font).Width > width)
                        {
                            int space = rest.LastIndexOf(' ', len - 1, len - 1);
                            len = space > 0 ? space : len - 1;
                        }
                        gfx.DrawString(rest.Substring(0, len), font, XBrushes.Black, REPORT_MARGIN, y, XStringFormats.TopLeft);
                        y += font.Height;
                        // Leading spaces of the remainder are dropped; an empty line draws nothing
                        // but still takes a row.
                        rest = rest.Substring(len).TrimStart();
                    } while (rest.Length > 0);
                }
                // The list always holds at least the title rows, so gfx is set here.
                gfx.Dispose();
                doc.Save(file);
            }

            pars.ReportFile = file;
            pars.ReportFileOnly = Path.GetFileName(file);
        }
    }
}
