using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;

namespace Melvitia.Setup.Common
{
    public static class CommonHelper
    {
        /// <summary>
        /// The first port of the list that no local TCP listener holds.
        /// </summary>
        public static int GetAvailPort(int[] ports)
        {
            var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
            foreach (int port in ports)
            {
                if (!listeners.Any(x => x.Port == port))
                {
                    return port;
                }
            }
            throw new Exception(LocalStr.NoAvailPortFnd);
        }

        private const string CONN_PARS_PWD_KEY = "MelvitiaConnPars";

        /// <summary>
        /// Encodes the password as the registry keeps it for DB Manager, DB Viewer and the services; the same call decodes it.
        /// Every character is XORed with the lower 5 bits of the key, so the same call restores it.
        /// </summary>
        public static string EncDecConnParsRegistryPwd(string pwd)
        {
            if (pwd == null)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder(pwd.Length);
            for (int i = 0; i < pwd.Length; i++)
            {
                sb.Append((char)(pwd[i] ^ (CONN_PARS_PWD_KEY[i % CONN_PARS_PWD_KEY.Length] & 0x1F)));
            }
            return sb.ToString();
        }
    }
}
