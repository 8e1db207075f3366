/*
 * Runs the framework DES on one raw block: ECB without padding, so one 8-byte block goes in and
 * one comes out.
 */
using System.Security.Cryptography;

namespace Melvitia.Setup.Common
{
    public static class IcsDES
    {
        /// <summary>
        /// DES of one 8-byte block, from input into output.
        /// </summary>
        public static void DES(byte[] input, byte[] output, byte[] key, bool encrypt)
        {
            using (DES des = System.Security.Cryptography.DES.Create())
            {
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.None;
                using (ICryptoTransform t = encrypt ? des.CreateEncryptor(key, new byte[8]) : des.CreateDecryptor(key, new byte[8]))
                {
                    // Only the first 8 bytes of input are read; the zero IV has no effect in ECB.
                    t.TransformBlock(input, 0, 8, output, 0);
                }
            }
        }
    }
}
