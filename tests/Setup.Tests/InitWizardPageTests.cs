/*
 * Drives the init wizard page with automatic passwords and checks the four it stores in InitPars.
 * The sa password has 14 characters with lower and upper case, a digit and a special character.
 * The other three have 10 letters and digits, with each kind present. SPECIAL matches
 * PWD_SPECIAL_CHARS in GenStrongPwd.
 */
using System.Linq;
using Melvitia.Setup.VM;
using Melvitia.Setup.VM.Pages;
using Xunit;

namespace Setup.Tests
{
    public class InitWizardPageTests
    {
        private const string SPECIAL = "!#$%*+-=?@_";

        [Fact]
        public void AutomaticPasswordsHoldTheChosenKindsOnly()
        {
            // The passwords are random, so fifty fresh runs make a missing kind or a stray
            // character likely to show.
            for (int i = 0; i < 50; i++)
            {
                MainWindowVM mw = PageVMs.MainWindowVM();
                InitWizardPageVM page = PageVMs.Page<InitWizardPageVM>(mw);
                page.InitWizType = InitWizardPageVM.InitWizTypeEnum.GenPwdsAutomatically;

                Assert.True(page.OnMoveNext(true));

                Assert.True(mw.InitPars.IsSet);
                string sa = mw.InitPars.SaPwd;
                Assert.Equal(14, sa.Length);
                Assert.Contains(sa, char.IsLower);
                Assert.Contains(sa, char.IsUpper);
                Assert.Contains(sa, char.IsDigit);
                Assert.Contains(sa, c => SPECIAL.Contains(c));
                foreach (string pwd in new[] { mw.InitPars.WriterPwd, mw.InitPars.ReaderPwd, mw.InitPars.ReaderExtraPwd })
                {
                    Assert.Equal(10, pwd.Length);
                    Assert.Contains(pwd, char.IsLower);
                    Assert.Contains(pwd, char.IsUpper);
                    Assert.Contains(pwd, char.IsDigit);
                    Assert.All(pwd, c => Assert.True(char.IsLetterOrDigit(c)));
                }
                // Only ASCII letters, digits and the safe special characters; none easily confused.
                Assert.All(sa + mw.InitPars.WriterPwd + mw.InitPars.ReaderPwd + mw.InitPars.ReaderExtraPwd, c =>
                {
                    Assert.True(c < 128 && (char.IsLetterOrDigit(c) || SPECIAL.Contains(c)));
                    // GenStrongPwd's character sets leave out I, l, O and 0, so none of them may
                    // appear.
                    Assert.DoesNotContain(c, "IlO0");
                });
            }
        }
    }
}
