/*
 * A wizard start page where the user picks fully automatic, automatic with password entry, or
 * manual operation; choosing manual keeps the wizard on this page when Next is pressed. It also
 * holds static helpers that read registry values under the 32-bit view. One parses a hexadecimal
 * string as an OLE Automation date, and the other compares a stored byte value against an
 * uppercase MD5 hex digest built from drive C's volume serial number joined with a fixed suffix.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using Melvitia.GUICompoment.MVVMCommon;
using Microsoft.Win32;

namespace Melvitia.Setup.VM.Pages
{
    public class WelcomePageVM : PageVMBase
    {
        public enum WhatToDoEnum
        {
            FullAuto,
            AutoWithEnteringPwds,
            Manual
        }

        /// <summary>
        /// Defaults to FullAuto, the first enum member, until the view sets it.
        /// </summary>
        WhatToDoEnum whatToDo;

        public WelcomePageVM(MainWindowVM mainWindowVM)
            : base(mainWindowVM)
        {
            View = new Views.Pages.WelcomePageView();
            View.DataContext = this;
            InitCmds();
        }

        public override string PageTitle
        {
            get { return LocalStr.Welcome; }
        }
        public override bool MoveNextBtnVisible { get { return true; } }
        public override bool CanMoveNext { get { return true; } }
        public override bool QuitBtnVisible { get { return true; } }
        public override bool OnMoveNext(bool success)
        {
            if (WhatToDo == WhatToDoEnum.Manual)
            {
                return false;  //we stay at this page
            }
            return true;
        }

        public WhatToDoEnum WhatToDo
        {
            get { return whatToDo; }
            set
            {
                whatToDo = value;
                OnPropertyChanged(nameof(WhatToDo));
            }
        }

        public void InitCmds()
        {
        }

        /// <summary>
        /// date is set to the current time first so it holds a value on every false return, as an
        /// out parameter must be assigned.
        /// </summary>
        protected static bool ReadDbManagerInstallDateFromRegitry(out DateTime date)
        {
            date = DateTime.Now;
            try
            {
                object InstallDate;
                using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (var key = localKey.OpenSubKey(@"software\MelvitiaLoggers\Database Administration Utility\MainForm"))
                    {
                        if (key == null)
                            return false;
                        InstallDate = key.GetValue("Environment");
                    }
                }
                if (InstallDate == null)
                    return false;

                // The stored string is read as hexadecimal, so "1A" gives 26, which FromOADate
                // takes as a day count from the OLE Automation base date; a non-string or non-hex
                // value throws and the catch returns false.
                int tmp = int.Parse((string)InstallDate, NumberStyles.HexNumber);

                date = DateTime.FromOADate(tmp);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false for a missing key, a missing or non-byte value, or a mismatch, and any
        /// exception, including one from the volume lookup, also becomes false.
        /// </summary>
        protected static bool IsSoapServerFullLicActivated()
        {
            try
            {
                using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (var key = localKey.OpenSubKey(@"software\MelvitiaLoggers\DldbSoapServer\Licence"))
                    {
                        if (key == null)
                            return false;
                        byte[] regVal = (byte[])key.GetValue("fquqficp");
                        if (regVal == null)
                            return false;

                        // Decoded with the system's default ANSI code page, so a match needs the
                        // stored bytes to be that encoding of the 32-character uppercase digest.
                        string regStr = Encoding.Default.GetString(regVal);
                        // When the volume lookup fails, GetVolSN returns an empty string and the
                        // digest is taken over the suffix alone.
                        string compVal = CalculateMD5Hash(GetVolSN("c:\\") + "<LICENCE_SALT>");
                        if (regStr == compVal)
                        {
                            return true;
                        }
                        else
                            return false;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Hashes the ASCII bytes of the input, where any non-ASCII character becomes '?', and
        /// writes each of the 16 digest bytes as two uppercase hex digits, giving 32 characters.
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        [DllImport("kernel32.dll")]
        private static extern long GetVolumeInformation(
            string PathName,
            StringBuilder VolumeNameBuffer,
            UInt32 VolumeNameSize,
            ref UInt32 VolumeSerialNumber,
            ref UInt32 MaximumComponentLength,
            ref UInt32 FileSystemFlags,
            StringBuilder FileSystemNameBuffer,
            UInt32 FileSystemNameSize);

        /// <summary>
        /// Formats the serial as uppercase hex without padding, so 0x0A1B2C3D gives "A1B2C3D"; a
        /// zero return from the call means failure and gives an empty string.
        /// </summary>
        private static string GetVolSN(string volumn)
        {
            uint serialNum = 0;
            uint maxLen = 0;
            StringBuilder volLabel = new StringBuilder(256); // Label
            UInt32 sysFlags = 0;
            StringBuilder sysFilesType = new StringBuilder(256); // 文件系统名称

            //获取磁盘信息
            long ret = GetVolumeInformation(
                volumn,
                volLabel,
                (UInt32)volLabel.Capacity,
                ref serialNum,
                ref maxLen,
                ref sysFlags,
                sysFilesType,
                (UInt32)sysFilesType.Capacity);

            if (ret == 0)
            {
                return "";
            }

            return serialNum.ToString("X");
        }
    }
}
