using System.IO;
using PdfSharp.Fonts;

namespace Setup.Tests
{
    /// <summary>
    /// The report asks for Windows fonts; on Linux every family is drawn with DejaVu Sans Mono (Debian's fonts-dejavu-core).
    /// </summary>
    internal class DejaVuFontResolver : IFontResolver
    {
        private const string FONT_FILE = "/usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf";

        /// <summary>
        /// PdfSharp's resolver is process-wide and can be set only once. Each test constructor
        /// calls this, so it is set only while none is present.
        /// </summary>
        public static void Register()
        {
            if (GlobalFontSettings.FontResolver == null)
                GlobalFontSettings.FontResolver = new DejaVuFontResolver();
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            // Every family, bold or italic, maps to one face, so GetFont always reads the same
            // file.
            return new FontResolverInfo("DejaVuSansMono");
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(FONT_FILE);
        }
    }
}
