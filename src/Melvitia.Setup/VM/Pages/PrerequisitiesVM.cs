/*
 * A wizard page that checks the registry for .NET Framework 4.0 or later and lets the wizard move
 * on only when it is found. OnEnter rebuilds the page's single step entry from that check. The
 * install command runs the installer in the background and calls OnEnter again when it completes,
 * while RunAuto does the same check-install-recheck sequence synchronously on the calling thread.
 */
using System;
using System.ComponentModel;
using Melvitia.GUICompoment.MVVMCommon;
using Microsoft.Win32;

namespace Melvitia.Setup.VM.Pages
{
    public class PrerequisitiesVM : WizardPageVM
    {
        bool isNetFw40;
        string netFw40Task = LocalStr.NETFramework40;
        
        public PrerequisitiesVM(MainWindowVM mainWindowVM)
            : base(mainWindowVM)
        {
            View = new Views.Pages.PrerequisitiesPageView();
            View.DataContext = this;
            InitCmds();
        }

        public override string PageTitle { get { return LocalStr.Prerequisities; } }
        /// <summary>
        /// The IsNetFw40 setter also raises change for CanMoveNext, so the Next state re-evaluates
        /// whenever the check result changes.
        /// </summary>
        public override bool CanMoveNext { get { return IsNetFw40; } }

        public override void OnEnter()
        {
            try
            {
                IsNetFw40 = IsDotNet40OrHigherInstalled();
            }
            finally
            {
                // Cleared first so re-entering, such as after an install, leaves exactly one step
                // instead of stacking duplicates.
                Steps.Clear();
                Steps.Add(new StepInfo()
                {
                    Task = NetFw40Task,
                    Result = IsNetFw40 ? LocalStr.Installed : LocalStr.NotInstalled,
                    SuccDone = IsNetFw40
                });
            }
        }

        public bool IsNetFw40
        {
            get { return isNetFw40; }
            set
            {
                isNetFw40 = value;
                OnPropertyChanged(nameof(IsNetFw40));
                OnPropertyChanged(nameof(CanMoveNext));
            }
        }

        public string NetFw40Task { get { return netFw40Task; } }

        public RelayCommand InstallNetFw40Cmd { get; private set; }
        public void InitCmds()
        {
            InstallNetFw40Cmd = new RelayCommand(delegate (object o)
            {
                DoAsynchBaseWorkerCompletedFinallyCallsOnEnter(new InstallNetFw40Worker());
            },
              delegate (object o)
              {
                  // Disabled while the main window is busy, and starting the worker raises that
                  // busy state, so a second install cannot start until the first has completed.
                  return
                      !mainWindowVM.IsBusy;
              });
        }

        bool IsDotNet40OrHigherInstalled()
        {
            try
            {
                // A missing v4 key leaves ndpKey null, so GetSubKeyNames throws and the outer
                // catch returns false; otherwise the first subkey whose Version parses to 4.0 or
                // above, such as "4.5.51209", ends the scan with true.
                using (var ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4"))
                    foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                    {
                        // A subkey with a missing or unparseable Version throws here and is
                        // skipped, so the scan goes on to the next one.
                        try
                        {
                            using (var versionKey = ndpKey.OpenSubKey(versionKeyName))
                            {
                                var version = new Version((string)versionKey.GetValue("Version"));
                                if (version.CompareTo(new Version(4, 0)) >= 0)
                                {
                                    return true;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                return false;
            }
            catch
            {
                return false;
            }
        }

        public override void RunAuto()
        {
            OnEnter();
            if (!IsNetFw40)
            {
                // Calls DoWorker directly on the calling thread, skipping the busy counter, the
                // culture setting and the error capture, so an installer failure throws out of
                // RunAuto.
                new InstallNetFw40Worker().DoWorker(null, new DoWorkEventArgs(this));
                OnEnter();
            }
        }
    }
}
