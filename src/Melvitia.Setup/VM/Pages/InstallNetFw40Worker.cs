/*
 * Runs a .NET Framework 4.0 installer from a path relative to the current working directory, in
 * passive mode without restart, and blocks until that process exits.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace Melvitia.Setup.VM.Pages
{
    public class InstallNetFw40Worker : BaseWorker
    {
        public override void DoWorker(object sender, DoWorkEventArgs e)
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            processStartInfo.CreateNoWindow = true;
            processStartInfo.UseShellExecute = false;
            processStartInfo.FileName = @"DotNetFramework40\Setup.exe";
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processStartInfo.Arguments = @"/x86 /x64 /passive /showfinalerror /norestart";
            using (Process process = Process.Start(processStartInfo))
            {
                process.WaitForExit();
            }
            // Pauses one more second after the installer exits; callers re-run their installed
            // check only once this returns.
            System.Threading.Thread.Sleep(1000);
        }
    }
}
