/*
 * Finds the SQL Server instances installed on this machine by reading the registry, and reports
 * for each its version support, service name and TCP settings. GetInfoAboutAllLocalMssqlInstances
 * lists the names under Instance Names\SQL and hands each instance's key to ReadInstance.
 * ReadInstance fills the version through GetVersionInfo, then the TCP and port values. Registry
 * keys are opened only for reading and are disposed after use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Melvitia.Setup.Common
{
    public enum PortTypeEnum
    {
        None,
        Normal,
        Dynamic
    }

    public class MssqlVersionInfo
    {
        public Version Version { get; set; }
        public bool SupportedByCDB { get; set; }
        /// <summary>Why the version is not supported; empty when it is.</summary>
        public string Text { get; set; }
    }

    public class MssqlInstanceInfo
    {
        public string Name { get; set; }
        public string RegKeyName { get; set; }
        public bool Is64Bit { get; set; }
        public string ServiceProgName { get; set; }
        public MssqlVersionInfo VerInfo { get; set; }
        public bool TcpEnabled { get; set; }
        public bool ListenOnAllIPs { get; set; }
        public PortTypeEnum PortType { get; set; }
        public int Port { get; set; }
    }

    public static class MssqlHelper
    {
        private const string MSSQL_KEY = @"SOFTWARE\Microsoft\Microsoft SQL Server";

        /// <summary>
        /// SQL Server instances registered in HKLM, 64-bit view first, then the 32-bit one.
        /// </summary>
        public static List<MssqlInstanceInfo> GetInfoAboutAllLocalMssqlInstances()
        {
            List<MssqlInstanceInfo> res = new List<MssqlInstanceInfo>();
            // A 32-bit OS has only one registry view; on a 64-bit OS the 64-bit view comes first,
            // so an instance present in both views is reported once, as 64-bit.
            RegistryView[] views = Environment.Is64BitOperatingSystem ? new[] { RegistryView.Registry64, RegistryView.Registry32 } : new[] { RegistryView.Registry32 };
            foreach (RegistryView view in views)
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey namesKey = baseKey.OpenSubKey(MSSQL_KEY + @"\Instance Names\SQL", false))
                {
                    if (namesKey == null)
                    {
                        continue;
                    }
                    foreach (string name in namesKey.GetValueNames())
                    {
                        if (res.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }
                        string regKeyName = (string)namesKey.GetValue(name);
                        MssqlInstanceInfo info = new MssqlInstanceInfo()
                        {
                            Name = name,
                            RegKeyName = regKeyName,
                            Is64Bit = view == RegistryView.Registry64,
                            ServiceProgName = name.ToUpper() == "MSSQLSERVER" ? "MSSQLSERVER" : "MSSQL$" + name,
                        };
                        ReadInstance(baseKey, MSSQL_KEY + @"\" + regKeyName, info);
                        res.Add(info);
                    }
                }
            }
            return res;
        }

        private static void ReadInstance(RegistryKey baseKey, string instanceKey, MssqlInstanceInfo info)
        {
            using (RegistryKey setupKey = baseKey.OpenSubKey(instanceKey + @"\Setup", false))
            {
                info.VerInfo = GetVersionInfo(setupKey == null ? null : setupKey.GetValue("Version") as string);
            }
            using (RegistryKey tcpKey = baseKey.OpenSubKey(instanceKey + @"\MSSQLServer\SuperSocketNetLib\Tcp", false))
            {
                if (tcpKey != null)
                {
                    // A missing value reads as 0, so TCP counts as disabled unless Enabled is
                    // exactly 1.
                    info.TcpEnabled = Convert.ToInt32(tcpKey.GetValue("Enabled", 0)) == 1;
                    info.ListenOnAllIPs = Convert.ToInt32(tcpKey.GetValue("ListenOnAllIPs", 0)) == 1;
                }
            }
            using (RegistryKey ipAllKey = baseKey.OpenSubKey(instanceKey + @"\MSSQLServer\SuperSocketNetLib\Tcp\IPAll", false))
            {
                // When neither port value parses, PortType stays None and Port keeps its earlier
                // value, which is 0 for a new object.
                info.PortType = PortTypeEnum.None;
                if (ipAllKey == null)
                {
                    return;
                }
                int port;
                // A value of a registry type other than string becomes null through as, so
                // TryParse fails and the value is treated as absent.
                if (int.TryParse(ipAllKey.GetValue("TcpDynamicPorts", "") as string, out port))
                {
                    info.PortType = PortTypeEnum.Dynamic;
                    info.Port = port;
                }
                // When both values parse, PortType stays Dynamic but Port takes TcpPort:
                // TcpDynamicPorts "49172" with TcpPort "1433" gives Dynamic and 1433.
                if (int.TryParse(ipAllKey.GetValue("TcpPort", "") as string, out port))
                {
                    info.PortType = info.PortType == PortTypeEnum.Dynamic ? PortTypeEnum.Dynamic : PortTypeEnum.Normal;
                    info.Port = port;
                }
            }
        }

        private static MssqlVersionInfo GetVersionInfo(string versionStr)
        {
            Version version;
            // A missing Setup key or Version value arrives as null and fails parsing, giving an
            // unsupported entry with no Version.
            if (!Version.TryParse(versionStr, out version))
            {
                return new MssqlVersionInfo() { SupportedByCDB = false, Text = LocalStr.UnableToParseMssqlVersion };
            }
            // Major version 9 is the lowest accepted: "8.00.194" is rejected, while "15.0.2000.5"
            // is supported with empty Text.
            if (version.Major < 9)
            {
                return new MssqlVersionInfo() { Version = version, SupportedByCDB = false, Text = LocalStr.SQLServerOlderThen2005NotSupported };
            }
            return new MssqlVersionInfo() { Version = version, SupportedByCDB = true, Text = "" };
        }
    }
}
