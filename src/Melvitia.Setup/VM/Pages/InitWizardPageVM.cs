/*
 * Collects the four database passwords for the wizard: sa, writer, reader and reader_extra. They
 * are either generated automatically or entered by the user, depending on InitWizType. OnMoveNext
 * copies the chosen values into mainWindowVM.InitPars and sets IsSet, or warns and returns false
 * if an entered length is out of range. GenAlfaNumPwd and GetRandomInt32 are static helpers for
 * random passwords and unbiased random indexes.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Security;
using System.Windows;
using Melvitia.Setup.VM.Dialogs;
using Melvitia.Setup.Views.Pages;

namespace Melvitia.Setup.VM.Pages
{
    public partial class InitWizardPageVM : PageVMBase
    {
        #region PROPs

        public enum InitWizTypeEnum
        {
            GenPwdsAutomatically,
            EnterPasswords
        }
        private InitWizTypeEnum initWizType;
        public InitWizTypeEnum InitWizType
        {
            get => initWizType;
            set
            {
                initWizType = value;
                OnPropertyChanged(nameof(InitWizType));
            }
        }

        private string saPwd = "";
        public string SaPwd
        {
            get => saPwd;
            set
            {
                saPwd = value;
                OnPropertyChanged(nameof(SaPwd));
            }
        }

        private string writerPwd = "";
        public string WriterPwd
        {
            get => writerPwd;
            set
            {
                writerPwd = value;
                OnPropertyChanged(nameof(WriterPwd));
            }
        }

        private string readerPwd = "";
        public string ReaderPwd
        {
            get => readerPwd;
            set
            {
                readerPwd = value;
                OnPropertyChanged(nameof(ReaderPwd));
            }
        }

        private string readerExtraPwd = "";
        public string ReaderExtraPwd
        {
            get => readerExtraPwd;
            set
            {
                readerExtraPwd = value;
                OnPropertyChanged(nameof(ReaderExtraPwd));
            }
        }
        #endregion



        public InitWizardPageVM(MainWindowVM mainWindowVM) : base(mainWindowVM)
        {
            View = new InitWizardPageView();
            View.DataContext = this;
        }

        public override bool MoveBackBtnVisible => true;

        public override bool StartBtnVisible => true;
        
        /// <summary>
        /// This is evaluated on every read. It is true when any command-line argument contains the
        /// substring "detail", for example "-details".
        /// </summary>
        public override bool MoveNextBtnVisible => Environment.GetCommandLineArgs().Any(x => x.Contains("detail"));
        
        public override bool CanMoveNext => true;

        public override bool QuitBtnVisible => true;

        public override string PageTitle => LocalStr.Passwords;

        public override bool OnMoveNext(bool success)
        {            
            switch (InitWizType)
            {
                case InitWizTypeEnum.GenPwdsAutomatically:
                    {
                        // The sa password comes from the call with 14 and the last flag true. The
                        // three database users get 10 with the last flag false.
                        mainWindowVM.InitPars.SaPwd = GenStrongPwd(14, true, true, true, true);
                        mainWindowVM.InitPars.WriterPwd = GenStrongPwd(10, true, true, true, false);
                        mainWindowVM.InitPars.ReaderPwd = GenStrongPwd(10, true, true, true, false);
                        mainWindowVM.InitPars.ReaderExtraPwd = GenStrongPwd(10, true, true, true, false);
                        mainWindowVM.InitPars.IsSet = true;
                        return true;
                    }
                case InitWizTypeEnum.EnterPasswords:
                    {
                        // The bounds are inclusive: lengths 4 and 128 pass, and 3 or 129 fail. A
                        // single field out of range rejects the whole page, and nothing is written
                        // to InitPars.
                        if (SaPwd.Length < 4 || SaPwd.Length > 128 ||
                            WriterPwd.Length < 4 || WriterPwd.Length > 128 ||
                            ReaderPwd.Length < 4 || ReaderPwd.Length > 128 ||
                            ReaderExtraPwd.Length < 4 || ReaderExtraPwd.Length > 128
                            )
                        {
                            mainWindowVM.ShowDialog(DlgTypeEnum.Warning, LocalStr.Passwordlengthmustbebetween4and128characters, "");
                            return false;
                        }

                        mainWindowVM.InitPars.SaPwd = SaPwd;
                        mainWindowVM.InitPars.WriterPwd = WriterPwd;
                        mainWindowVM.InitPars.ReaderPwd = ReaderPwd;
                        mainWindowVM.InitPars.ReaderExtraPwd = ReaderExtraPwd;
                        mainWindowVM.InitPars.IsSet = true;
                        return true;
                    }
                default:
                    // Reached only for an enum value outside the two defined members, such as an
                    // integer cast to InitWizTypeEnum.
                    throw new InvalidOperationException("InitWizardPageVM.OnMoveNext()");
            }
        }

        /// <summary>
        /// Takes 5-character chunks from Membership.GeneratePassword, filters each one, and appends
        /// them until the length is reached, then cuts to size. For length 8, chunks that keep 4
        /// and then 5 characters give 9, which is cut to 8. A length of 0 returns an empty string,
        /// and a negative length throws from Substring.
        /// </summary>
        public static string GenAlfaNumPwd(int length)
        {
            string res = "";
            while (res.Length < length)
            {
                var pwdString = Membership.GeneratePassword(5, 0);
                //remove special characters
                pwdString = Regex.Replace(pwdString, "[^a-zA-Z0-9]", "");
                //remove confusing characters
                pwdString = Regex.Replace(pwdString, "[Il]", "");
                res += pwdString;
            }
            return res.Substring(0, length);
        }

        /// <summary>
        /// Rejection sampling avoids modulo bias. For maxExclusive 10, UInt32.MaxValue % 10 is 5,
        /// so evenLimit is 4294967290. Draws at or above that value are discarded, leaving
        /// 429496729 full blocks in which each remainder from 0 to 9 is equally likely.
        /// </summary>
        private static int GetRandomInt32(RandomNumberGenerator rng, int maxExclusive)
        {
            if (maxExclusive <= 0)
                throw new ArgumentOutOfRangeException("maxExclusive");

            // One 4-byte buffer is reused for every draw until a value is accepted.
            byte[] randomNumber = new byte[sizeof(UInt32)];

            // Max value UInt32 is evenly divisible by maxExclusive.
            uint evenLimit = (UInt32.MaxValue - (UInt32.MaxValue % (UInt32)maxExclusive));

            while (true)
            {
                rng.GetBytes(randomNumber);
                UInt32 rnd32 = BitConverter.ToUInt32(randomNumber, 0);
                if (rnd32 < evenLimit)
                    return (Int32)(rnd32 % (UInt32)maxExclusive);
            }
        }
    }
}
