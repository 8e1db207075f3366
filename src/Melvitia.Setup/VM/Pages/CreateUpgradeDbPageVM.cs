/*
 * Runs the wizard page that creates or upgrades the application's SQL Server database and then
 * creates the reader, reader_extra and writer accounts, showing the outcome as rows in Steps.
 * RecheckWorker reads the server state back into the page: it resets every status flag, probes the
 * database through ConnParsSa and, for a database at the correct version, logs in as each account
 * whose password is known. CreateDbWorker creates a missing database in the instance's default
 * folders and fills an empty one from a script split on GO lines. For an older database it asks
 * for confirmation, takes a backup and runs an upgrade. CreateUserWorker runs a small state
 * machine that asks for a password, looks for an existing account and creates it from an SQL
 * resource template, rechecking after each password entry and creation. The commands in the UI and
 * RunAuto in unattended mode drive the same workers, and the page can move on once the database
 * and the writer account check out.
 */
using Melvitia.MelvitiaDatabase;
using Melvitia.GUICompoment.MVVMCommon;
using Melvitia.Setup.Common;
using Melvitia.Setup.VM.Dialogs;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Melvitia.Setup.VM.Pages
{
  /// <summary>
  /// Holds the state of each step as a created flag, a status text and a fixed task caption. Each
  /// account also has an in-memory password and a was-set flag.
  /// </summary>
  public class CreateUpgradeDbPageVM : WizardPageVM
  {
    /// <summary>
    /// True only when the last recheck found the database at the correct version. It opens the
    /// account steps and is half of CanMoveNext.
    /// </summary>
    private bool isDbCreatedUpgraded = false;
    private string dbCreatedUpgradedText;
    private string dbCreatedUpgradedTask = LocalStr.CreateUpgradeDatabase;
    /// <summary>
    /// While true, CanCreateUpgradeDb is false, so the wizard cannot get past this page by creating
    /// or upgrading.
    /// </summary>
    private bool dbExistsButProblemAndCanNotContinueWizard = false;
    /// <summary>
    /// Set by RecheckWorker only when it finds an older database version, and reset on every
    /// recheck.
    /// </summary>
    private bool dbIsOfOldDbApiVersion = false;

    private bool isReaderCreated = false;
    private string readerText;
    private string readerTask = LocalStr.Createreadonlyreaderaccount;
    /// <summary>
    /// The password is kept in memory. readerPwdWasSet tells RecheckWorker and CreateUserWorker
    /// whether there is a password to test or use, so a null value with the flag set is still
    /// treated as a given password.
    /// </summary>
    private string readerPwd;
    private bool readerPwdWasSet = false;

    private bool isReaderExtraCreated = false;
    private string readerExtraText;
    private string readerExtraTask = LocalStr.Createreadrestrictedwritereaderextraaccount;
    private string readerExtraPwd;
    private bool readerExtraPwdWasSet = false;

    private bool isWriterCreated = false;
    private string writerText;
    private string writerTask = LocalStr.Createreadwritewriteraccount;
    private string writerPwd;
    private bool writerPwdWasSet = false;

    /// <summary>
    /// Creates the view, makes this instance its data context and then builds the commands.
    /// </summary>
    public CreateUpgradeDbPageVM(MainWindowVM mainWindowVM)
      : base(mainWindowVM)
    {
      View = new Views.Pages.CreateDbPageView();
      View.DataContext = this;
      InitCmds();
    }

    public override string PageTitle { get { return LocalStr.CreateUpgradeDb; } }

    /// <summary>
    /// Every entry into the page probes the server again through RecheckWorker. RefreshCmd calls
    /// this method as well.
    /// </summary>
    public override void OnEnter()
    {
      DoAsynchBaseWorkerCompleted(new RecheckWorker());
    }

    /// <summary>
    /// Only the database and the writer account are required here. The reader and reader_extra
    /// results do not affect moving on.
    /// </summary>
    public override bool CanMoveNext { get { return isDbCreatedUpgraded && IsWriterCreated; } }

    /// <summary>
    /// Raises change notifications for every property computed from the created and problem flags,
    /// so the bound buttons update. Each flag setter below calls this method after it changes.
    /// </summary>
    public void UpdateDependedProperties()
    {
      OnPropertyChanged("CanCreateUpgradeDb");
      OnPropertyChanged("CanCreateReader");
      OnPropertyChanged("CanCreateReaderExtra");
      OnPropertyChanged("CanCreateWriter");
      OnPropertyChanged("CanMoveNext");
    }

    public bool IsDbCreatedUpgraded { get { return isDbCreatedUpgraded; } set { isDbCreatedUpgraded = value; OnPropertyChanged("IsDbCreatedUpgraded"); UpdateDependedProperties(); } }
    public string DbCreatedUpgradeTask { get { return dbCreatedUpgradedTask; } }
    public string DbCreatedUpgradedText { get { return dbCreatedUpgradedText; } set { dbCreatedUpgradedText = value; OnPropertyChanged("DbCreatedUpgradedText"); } }
    /// <summary>
    /// Example: a database of a newer version leaves IsDbCreatedUpgraded false and the problem flag
    /// true after a recheck, so this returns false and creation stays disabled.
    /// </summary>
    public bool CanCreateUpgradeDb { get { return !IsDbCreatedUpgraded && !DbExistsButProblemAndCanNotContinueWizard; } }
    public bool DbExistsButProblemAndCanNotContinueWizard
    {
      get { return dbExistsButProblemAndCanNotContinueWizard; }
      set { dbExistsButProblemAndCanNotContinueWizard = value; OnPropertyChanged("DbExistsButProblemAndCanNotContinueWizard"); UpdateDependedProperties(); }
    }
    public bool DbIsOfOldDbApiVersion { get { return dbIsOfOldDbApiVersion; } set { dbIsOfOldDbApiVersion = value; OnPropertyChanged("DbIsOfOldDbApiVersion"); UpdateDependedProperties(); } }

    public bool IsReaderCreated { get { return isReaderCreated; } set { isReaderCreated = value; OnPropertyChanged("IsReaderCreated"); UpdateDependedProperties(); } }
    public string ReaderTask { get { return readerTask; } }
    public string ReaderText { get { return readerText; } set { readerText = value; OnPropertyChanged("ReaderText"); } }
    /// <summary>
    /// An account step opens only once the database is in place, and it closes once its account
    /// passes the login test.
    /// </summary>
    public bool CanCreateReader { get { return IsDbCreatedUpgraded && !IsReaderCreated; } }
    /// <summary>
    /// The password setters raise no change notification; the workers read these values directly.
    /// </summary>
    public string ReaderPwd { get { return readerPwd; } set { readerPwd = value; } }
    public bool ReaderPwdWasSet { get { return readerPwdWasSet; } set { readerPwdWasSet = value; } }

    public bool IsReaderExtraCreated { get { return isReaderExtraCreated; } set { isReaderExtraCreated = value; OnPropertyChanged("IsReaderExtraCreated"); UpdateDependedProperties(); } }
    public string ReaderExtraTask { get { return readerExtraTask; } }
    public string ReaderExtraText { get { return readerExtraText; } set { readerExtraText = value; OnPropertyChanged("ReaderExtraText"); } }
    public bool CanCreateReaderExtra { get { return isDbCreatedUpgraded && !IsReaderExtraCreated; } }
    public string ReaderExtraPwd { get { return readerExtraPwd; } set { readerExtraPwd = value; } }
    public bool ReaderExtraPwdWasSet { get { return readerExtraPwdWasSet; } set { readerExtraPwdWasSet = value; } }

    public bool IsWriterCreated { get { return isWriterCreated; } set { isWriterCreated = value; OnPropertyChanged("IsWriterCreated"); UpdateDependedProperties(); } }
    public string WriterTask { get { return writerTask; } }
    public string WriterText { get { return writerText; } set { writerText = value; OnPropertyChanged("WriterText"); } }
    public bool CanCreateWriter { get { return IsDbCreatedUpgraded && !IsWriterCreated; } }
    public string WriterPwd { get { return writerPwd; } set { writerPwd = value; } }
    public bool WriterPwdWasSet { get { return writerPwdWasSet; } set { writerPwdWasSet = value; } }

    public RelayCommand CreateUpgradeDbCmd { get; private set; }
    public RelayCommand CreateReaderCmd { get; private set; }
    public RelayCommand CreateReaderExtraCmd { get; private set; }
    public RelayCommand CreateWriterCmd { get; private set; }
    public RelayCommand RefreshCmd { get; private set; }

    /// <summary>
    /// Every command's CanExecute is false while mainWindowVM.IsBusy is true, and each create
    /// command also requires its matching Can property. Each create command passes a new worker
    /// instance to the base helper.
    /// </summary>
    private void InitCmds()
    {
      RefreshCmd = new RelayCommand(o => { OnEnter(); },
                                    o => { return !mainWindowVM.IsBusy; });
      CreateUpgradeDbCmd = new RelayCommand(o => { DoAsynchBaseWorkerCompletedFinallyCallsOnEnter(new CreateDbWorker()); },
                                            o => { return !mainWindowVM.IsBusy && CanCreateUpgradeDb; });
      CreateReaderCmd = new RelayCommand(o => { DoAsynchBaseWorkerCompletedFinallyCallsOnEnter(new CreateUserWorker(CreateUserWorker.UserEnum.Reader)); },
                                         o => { return !mainWindowVM.IsBusy && CanCreateReader; });
      CreateReaderExtraCmd = new RelayCommand(o => { DoAsynchBaseWorkerCompletedFinallyCallsOnEnter(new CreateUserWorker(CreateUserWorker.UserEnum.ReaderExtra)); },
                                              o => { return !mainWindowVM.IsBusy && CanCreateReaderExtra; });
      CreateWriterCmd = new RelayCommand(o => { DoAsynchBaseWorkerCompletedFinallyCallsOnEnter(new CreateUserWorker(CreateUserWorker.UserEnum.Writer)); },
                                         o => { return !mainWindowVM.IsBusy && CanCreateWriter; });
    }

    /// <summary>
    /// Shows the password dialog prefilled with the current reader password. On confirm, the new
    /// value is stored and marked as set. On cancel, the flag is cleared but the old value stays in
    /// ReaderPwd. CreateUserWorker calls this through the dispatcher.
    /// </summary>
    private void SetReaderPwd()
    {
      string pwd = null;
      if (mainWindowVM.ShowPasswordDialog(ReaderPwd, "reader", LocalStr.Readonly, out pwd))
      {
        ReaderPwd = pwd;
        ReaderPwdWasSet = true;
        return;
      }
      ReaderPwdWasSet = false;
    }

    /// <summary>
    /// Works like SetReaderPwd, for the reader_extra account and its rights text.
    /// </summary>
    private void SetReaderExtraPwd()
    {
      string pwd = null;
      if (mainWindowVM.ShowPasswordDialog(ReaderExtraPwd, "reader_extra", LocalStr.Readrestrictedwrite, out pwd))
      {
        ReaderExtraPwd = pwd;
        ReaderExtraPwdWasSet = true;
        return;
      }
      ReaderExtraPwdWasSet = false;
    }

    /// <summary>
    /// Works like SetReaderPwd, for the writer account and its rights text.
    /// </summary>
    private void SetWriterPwd()
    {
      string pwd = null;
      if (mainWindowVM.ShowPasswordDialog(WriterPwd, "writer", LocalStr.Readwrite, out pwd))
      {
        WriterPwd = pwd;
        WriterPwdWasSet = true;
        return;
      }
      WriterPwdWasSet = false;
    }

    /// <summary>
    /// Unattended run: calls each worker's DoWorker directly on the current thread, with this page
    /// as the argument. A recheck follows every create step so the Can and Is flags reflect the
    /// server. The run stops at the first step whose database or account is still missing
    /// afterwards, so the order database, reader, reader_extra, writer is also a chain of
    /// prerequisites.
    /// </summary>
    public override void RunAuto()
    {
      new RecheckWorker().DoWorker(null, new DoWorkEventArgs(this));
      if (CanCreateUpgradeDb)
      {
        new CreateDbWorker().DoWorker(null, new DoWorkEventArgs(this));
        new RecheckWorker().DoWorker(null, new DoWorkEventArgs(this));
      }
      // Example: a damaged database leaves both CanCreateUpgradeDb and IsDbCreatedUpgraded false,
      // so nothing is created and the method returns here.
      if (!IsDbCreatedUpgraded)
      {
        return;
      }

      if (CanCreateReader)
      {
        new CreateUserWorker(CreateUserWorker.UserEnum.Reader).DoWorker(null, new DoWorkEventArgs(this));
        new RecheckWorker().DoWorker(null, new DoWorkEventArgs(this));
      }
      if (!IsReaderCreated)
      {
        return;
      }

      if (CanCreateReaderExtra)
      {
        new CreateUserWorker(CreateUserWorker.UserEnum.ReaderExtra).DoWorker(null, new DoWorkEventArgs(this));
        new RecheckWorker().DoWorker(null, new DoWorkEventArgs(this));
      }
      if (!IsReaderExtraCreated)
      {
        return;
      }

      // The writer step comes last, so its result is not checked here; CanMoveNext shows whether
      // the page is complete.
      if (CanCreateWriter)
      {
        new CreateUserWorker(CreateUserWorker.UserEnum.Writer).DoWorker(null, new DoWorkEventArgs(this));
        new RecheckWorker().DoWorker(null, new DoWorkEventArgs(this));
      }
    }

    /// <summary>
    /// Rebuilds the page state from the server. It resets all flags to a failing state, then sets
    /// them only where a probe succeeds, so a thrown exception leaves the page showing nothing as
    /// ready.
    /// </summary>
    public class RecheckWorker : BaseWorker
    {
      public override void DoWorker(object sender, DoWorkEventArgs e)
      {
        CreateUpgradeDbPageVM vm = (CreateUpgradeDbPageVM)e.Argument;
        try
        {
          Cdb.ClearConnectionPool();

          // With start parameters present, each password not yet set is filled from them. A
          // password already entered by the user keeps priority, because its was-set flag is
          // already true.
          if (vm.mainWindowVM.InitPars.IsSet)
          {
            if (!vm.ReaderPwdWasSet)
            {
              vm.ReaderPwd = vm.mainWindowVM.InitPars.ReaderPwd;
              vm.ReaderPwdWasSet = true;
            }
            if (!vm.ReaderExtraPwdWasSet)
            {
              vm.ReaderExtraPwd = vm.mainWindowVM.InitPars.ReaderExtraPwd;
              vm.ReaderExtraPwdWasSet = true;
            }
            if (!vm.WriterPwdWasSet)
            {
              vm.WriterPwd = vm.mainWindowVM.InitPars.WriterPwd;
              vm.WriterPwdWasSet = true;
            }
          }

          // The Parameters fields about accounts, such as ReaderCreated and ReaderPwd, are set
          // again below only for accounts that pass the login test.
          vm.mainWindowVM.Parameters.ClearParsAboutReaderWriter();
          // Only the missing, empty and older-version cases below set it back to false.
          vm.DbExistsButProblemAndCanNotContinueWizard = true;  //if we will not get to this sett later on, then we can not contunue in wizard
          vm.IsDbCreatedUpgraded = false;
          vm.DbIsOfOldDbApiVersion = false;
          vm.IsReaderCreated = false;
          vm.IsReaderExtraCreated = false;
          vm.IsWriterCreated = false;


          // The account rows show a waiting text unless the correct-version branch overwrites it.
          vm.ReaderText = vm.ReaderExtraText = vm.WriterText = LocalStr.Waitingforcreateddatabase;
          // The connection check comes first, and the database content is examined only when it
          // reports Exists.
          CheckConnectionToDatabaseResultEnum ccdr = new Cdb(vm.mainWindowVM.Parameters.ConnParsSa).CheckConnectionToDatabase();
          if (ccdr == CheckConnectionToDatabaseResultEnum.Exists)
          {
            CheckMelvitiaDatabaseResultEnum cddr = new Cdb(vm.mainWindowVM.Parameters.ConnParsSa).CheckMelvitiaDatabase();
            switch (cddr)
            {
              // CreateDbWorker can upgrade an older version, so this case clears the problem flag
              // and sets the old-version flag.
              case CheckMelvitiaDatabaseResultEnum.OlderVersion:
                vm.DbCreatedUpgradedText = LocalStr.Databasestructureisofolderversion;
                vm.DbExistsButProblemAndCanNotContinueWizard = false;
                vm.DbIsOfOldDbApiVersion = true;
                break;
              // Newer, damaged and foreign databases keep the problem flag true, which disables
              // creation and holds the wizard on this page.
              case CheckMelvitiaDatabaseResultEnum.NewerVersion:
                vm.DbCreatedUpgradedText = LocalStr.Databasestructureisofnewerversion;
                break;
              case CheckMelvitiaDatabaseResultEnum.Damaged:
                vm.DbCreatedUpgradedText = LocalStr.Databaseiscorrupted;
                break;
              // This is the only case that marks the database as ready and tests the accounts.
              case CheckMelvitiaDatabaseResultEnum.CorrectVersion:
                vm.IsDbCreatedUpgraded = true;
                vm.DbCreatedUpgradedText = LocalStr.Databaseexists;
                vm.mainWindowVM.Parameters.MelvitiaDatabaseFound = true;

                // Without a known password, the account is reported as not created even if it
                // exists on the server; CreateUserWorker then asks for the password.
                if (!vm.readerPwdWasSet)
                {
                  vm.IsReaderCreated = false;
                  vm.ReaderText = LocalStr.Notcreatedyet;
                }
                else
                {
                  // The login test takes ConnParsSa through Clone and replaces only the user and
                  // password. Only a Reader result counts as success, and Parameters then receives
                  // the tested password.
                  ConnPars connParsReader = vm.mainWindowVM.Parameters.ConnParsSa.Clone();
                  connParsReader.User = "reader";
                  connParsReader.Password = vm.readerPwd;
                  CheckServiceabilityResult csr = new Cdb(connParsReader).CheckServiceability();
                  if (csr != CheckServiceabilityResult.Reader)
                  {
                    vm.IsReaderCreated = false;
                    vm.ReaderText = LocalStr.Notcreatedyet;
                  }
                  else
                  {
                    vm.IsReaderCreated = true;
                    vm.ReaderText = LocalStr.Created;
                    vm.mainWindowVM.Parameters.ReaderCreated = true;
                    vm.mainWindowVM.Parameters.ReaderPwd = vm.ReaderPwd;
                  }
                }

                if (!vm.readerExtraPwdWasSet)
                {
                  vm.IsReaderExtraCreated = false;
                  vm.ReaderExtraText = LocalStr.Notcreatedyet;
                }
                else
                {
                  ConnPars connParsReaderExtra = vm.mainWindowVM.Parameters.ConnParsSa.Clone();
                  connParsReaderExtra.User = "reader_extra";
                  connParsReaderExtra.Password = vm.readerExtraPwd;
                  // reader_extra is accepted on a Reader result from CheckServiceability, the same
                  // result as the reader account.
                  CheckServiceabilityResult csre = new Cdb(connParsReaderExtra).CheckServiceability();
                  if (csre != CheckServiceabilityResult.Reader)
                  {
                    vm.IsReaderExtraCreated = false;
                    vm.ReaderExtraText = LocalStr.Notcreatedyet;
                  }
                  else
                  {
                    vm.IsReaderExtraCreated = true;
                    vm.ReaderExtraText = LocalStr.Created;
                    vm.mainWindowVM.Parameters.ReaderExtraCreated = true;
                    vm.mainWindowVM.Parameters.ReaderExtraPwd = vm.ReaderExtraPwd;
                  }
                }

                if (!vm.WriterPwdWasSet)
                {
                  vm.IsWriterCreated = false;
                  vm.WriterText = LocalStr.Notcreatedyet;
                }
                else
                {
                  ConnPars connParsWriter = vm.mainWindowVM.Parameters.ConnParsSa.Clone();
                  connParsWriter.User = "writer";
                  connParsWriter.Password = vm.writerPwd;
                  CheckServiceabilityResult csw = new Cdb(connParsWriter).CheckServiceability();
                  // The writer account must return a Writer result.
                  if (csw != CheckServiceabilityResult.Writer)
                  {
                    vm.IsWriterCreated = false;
                    vm.WriterText = LocalStr.Notcreatedyet;
                  }
                  else
                  {
                    vm.IsWriterCreated = true;
                    vm.WriterText = LocalStr.Created;
                    vm.mainWindowVM.Parameters.WriterCreated = true;
                    vm.mainWindowVM.Parameters.WriterPwd = vm.WriterPwd;
                  }
                }
                break;
              // CreateDbWorker can fill an empty database from the script, so this case clears the
              // problem flag.
              case CheckMelvitiaDatabaseResultEnum.Empty:
                vm.DbCreatedUpgradedText = LocalStr.Databaseisempty;
                vm.DbExistsButProblemAndCanNotContinueWizard = false;
                break;
              case CheckMelvitiaDatabaseResultEnum.OtherDatabase:
                // The message names the expected database through the rebranding source.
                vm.DbCreatedUpgradedText = string.Format(LocalStr.FMT_DatabaseisnotX1, Rebranding.Rebranding.Instance.Source.CdbName);
                break;
            }
          }
          else
          {
            // Connection failures end the worker here. The problem flag stays true unless the
            // database does not exist, which CreateDbWorker can create.
            switch (ccdr)
            {
              case CheckConnectionToDatabaseResultEnum.NotExists:
                vm.DbCreatedUpgradedText = LocalStr.Databasedoesntexists;
                vm.DbExistsButProblemAndCanNotContinueWizard = false;
                break;
              case CheckConnectionToDatabaseResultEnum.SystemDatabase:
                vm.DbCreatedUpgradedText = LocalStr.Databaseissystem;
                break;
              case CheckConnectionToDatabaseResultEnum.NoRightToOpenDatabase:
                vm.DbCreatedUpgradedText = LocalStr.Notenoughrights;
                break;
              case CheckConnectionToDatabaseResultEnum.ReadonlyDatabase:
                vm.DbCreatedUpgradedText = LocalStr.Readonlyrights;
                break;
            }
            // This return still runs the finally block, so the rows show the failure text.
            return;
          }
        }
        finally
        {
          // Runs on every exit, whether the recheck succeeded, returned early or threw. The list
          // is rebuilt with three rows for the database, reader and writer; reader_extra has no
          // row.
          vm.Steps.Clear();
          vm.Steps.Add(new StepInfo() { Task = vm.DbCreatedUpgradeTask, Result = vm.DbCreatedUpgradedText, SuccDone = vm.IsDbCreatedUpgraded });
          vm.Steps.Add(new StepInfo() { Task = vm.ReaderTask, Result = vm.ReaderText, SuccDone = vm.IsReaderCreated });
          vm.Steps.Add(new StepInfo() { Task = vm.WriterTask, Result = vm.WriterText, SuccDone = vm.IsWriterCreated });
        }
      }
    }

    /// <summary>
    /// Brings the database to the current structure. It creates the database if it is missing, then
    /// runs the creation script on an empty one or backs up and upgrades an older one. Any other
    /// state after the creation step raises an exception.
    /// </summary>
    public class CreateDbWorker : BaseWorker
    {
      public override void DoWorker(object sender, DoWorkEventArgs e)
      {
        CreateUpgradeDbPageVM vm = (CreateUpgradeDbPageVM)e.Argument;

        // The new files go into the instance's default data and log folders, which are read from
        // the registry.
        if (new Cdb(vm.mainWindowVM.Parameters.ConnParsSa).CheckConnectionToDatabase() == CheckConnectionToDatabaseResultEnum.NotExists)  // neccessary for example after install once more Melvitia server
        {
          string instDataPath = null;
          string instLogFolder = null;
          try
          {
            // The registry view follows the instance's bitness, so a 32-bit instance is read from
            // the 32-bit view.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, vm.mainWindowVM.Parameters.InstanceInfo.Is64Bit ? RegistryView.Registry64 : RegistryView.Registry32))
            {
              using (RegistryKey dataKey = baseKey.OpenSubKey(string.Format(@"SOFTWARE\Microsoft\Microsoft SQL Server\{0}\MSSQLServer", vm.mainWindowVM.Parameters.InstanceInfo.RegKeyName), false))
              {
                // Either value can be absent, which gives null and triggers the fallbacks below.
                instDataPath = (string)dataKey.GetValue("DefaultData");
                instLogFolder = (string)dataKey.GetValue("DefaultLog");
              }

              // When only the data folder is known, the log files go into the data folder.
              if (instDataPath != null && instLogFolder == null)
              {
                instLogFolder = instDataPath;
              }

              // Otherwise the folders come from the startup arguments SQLArg0 and SQLArg2, each
              // treated as a file path after dropping its first two characters. Example: two
              // characters followed by C:\Data\master.mdf yield C:\Data.
              if (instDataPath == null || instLogFolder == null)
              {
                using (RegistryKey paramKey = baseKey.OpenSubKey(string.Format(@"SOFTWARE\Microsoft\Microsoft SQL Server\{0}\MSSQLServer\Parameters", vm.mainWindowVM.Parameters.InstanceInfo.RegKeyName), true))
                {
                  if (instDataPath == null)
                  {
                    instDataPath = (string)paramKey.GetValue("SQLArg0");
                    instDataPath = Path.GetDirectoryName(instDataPath.Substring(2));
                  }
                  if (instLogFolder == null)
                  {
                    instLogFolder = (string)paramKey.GetValue("SQLArg2");
                    instLogFolder = Path.GetDirectoryName(instLogFolder.Substring(2));
                  }
                }
              }

              // Empty strings are rejected as well as null, so a blank registry value fails here
              // rather than in CREATE DATABASE.
              if (instDataPath == null || instDataPath == string.Empty)
              {
                throw new Exception("Failed to retrieve data folder.");
              }

              if (instLogFolder == null || instLogFolder == string.Empty)
              {
                throw new Exception("Failed to retrieve log folder.");
              }
            }
          }
          catch (Exception ex)
          {
            throw new Exception(string.Format("Failed to detect default data folder of SQL server: {0}", ex.Message));
          }

          // The timestamp suffix gives the files a new name on each creation a second or more
          // apart, so files left in the folder do not clash.
          string creationTime = DateTime.Now.ToString("yyyyMMdd_HHmmss");

          string dbFileName = Consts.DATABASE;
          string logFileName = Consts.DATABASE + "_log";

          string dbFilePath = Path.Combine(instDataPath, string.Format("{0}_{1}.mdf", dbFileName, creationTime));
          string logFilePath = Path.Combine(instLogFolder, string.Format("{0}_{1}.ldf", logFileName, creationTime));

          // Placeholders: {0} is the database and data logical name, {1} the data file path, {2}
          // the log logical name and {3} the log file path. The paths go inside single quotes as
          // they stand.
          string cmdCrDb = string.Format(new StringBuilder().AppendLine("CREATE DATABASE {0}")
                                                             .AppendLine("ON")
                                                             .AppendLine("( NAME = {0},")
                                                             .AppendLine("    FILENAME = '{1}')")
                                                             .AppendLine("LOG ON")
                                                             .AppendLine("( NAME = {2},")
                                                             .AppendLine("    FILENAME = '{3}')").ToString(),
                                                                            dbFileName, dbFilePath,
                                                                            logFileName, logFilePath);

          // Runs through ConnParsSaNoDb, because the database does not exist yet.
          new Cdb(vm.mainWindowVM.Parameters.ConnParsSaNoDb).ExecuteStoreCommand(cmdCrDb);
        }

        // The database is checked again after a possible creation, so a newly created database
        // counts as Empty and gets filled by the script.
        CheckMelvitiaDatabaseResultEnum ccdr = new Cdb(vm.mainWindowVM.Parameters.ConnParsSa).CheckMelvitiaDatabase();
        if (ccdr == CheckMelvitiaDatabaseResultEnum.Empty)
        {
          // The script is read with the system default encoding. GO is a client batch separator
          // rather than a T-SQL statement, so the loop below sends each batch separately.
          string[] scriptLines = File.ReadAllLines(Path.Combine(AppSettings.WeldetixPath, "SYSTEM\\dldb_mssql_script.sql"), Encoding.Default);
          Cdb cdb = new Cdb(vm.mainWindowVM.Parameters.ConnParsSa);
          // Switches to the new database so the script creates its objects there.
          cdb.ExecuteStoreCommand(string.Format("use {0}", Consts.DATABASE));

          vm.mainWindowVM.ProgressVisible = true;
          vm.mainWindowVM.StepProgress = 0;
          try
          {
            int lineCnt = scriptLines.Length;
            int lineNum = 0;

            StringBuilder sbCmd = new StringBuilder();
            String strCmd;
            foreach (string s in scriptLines)
            {
              // A line counts as a separator if it reads go in any case, with any surrounding
              // spaces. Example: the lines CREATE TABLE a, GO, CREATE TABLE b run as two batches,
              // and empty batches are skipped.
              if (s.ToLower().Trim() == "go")
              {
                strCmd = sbCmd.ToString().Trim();
                if (strCmd != string.Empty)
                {
                  cdb.ExecuteStoreCommand(strCmd);
                }
                sbCmd.Clear();
              }
              else
              {
                sbCmd.AppendLine(s);
              }
              lineNum++;
              vm.mainWindowVM.StepProgress = (int)((double)lineNum / lineCnt * 100);
            }
            // Text after the last separator runs as a final batch, so a script need not end with
            // go.
            strCmd = sbCmd.ToString().Trim();
            if (strCmd != string.Empty)
            {
              cdb.ExecuteStoreCommand(strCmd);
            }
            sbCmd.Clear();
          }
          finally
          {
            vm.mainWindowVM.ProgressVisible = false;
            vm.mainWindowVM.StepProgress = 0;
          }

          // Each new database gets a new identifier, written in the braced GUID format.
          cdb.ExecuteStoreCommand(string.Format("INSERT INTO keyDbIdentification (db_guid) VALUES ('{0}')", Guid.NewGuid().ToString("B")));
        }
        else if (ccdr == CheckMelvitiaDatabaseResultEnum.OlderVersion)
        {
          UserControl textView = null;
          // The text view is a WPF control, so it is built on the UI thread through the dispatcher
          // before being passed to the dialog.
          Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { textView = new Views.Dialogs.TextViews.ContinueUpgradeTextView(); }));

          // Any answer but Yes leaves the database untouched and ends the worker without an error.
          if (vm.mainWindowVM.ShowDialog(DlgTypeEnum.Question,
                                         LocalStr.OldDbVerDetectedBackupUpgradeWillBePerformed,
                                         textView) != DlgReturnEnum.Yes)
          {
            return;
          }

          InstallManagerViewerPageVM.InstallDbmDbvWorker.StopAllCdbServices();

          // One context with an open connection serves the whole upgrade path. It is switched to
          // the source database name before the backup and the upgrade.
          using (CdbContext cdb = Cdb.CreateCdbContext(vm.mainWindowVM.Parameters.ConnParsSa, true))
          {
            cdb.Database.Connection.Open();

            Cdb.ExecuteStoreCommand(cdb, "use " + Rebranding.Rebranding.Instance.Source.DatabaseName);

            // The save dialog runs on the UI thread. Its result comes back as a confirmed flag and
            // the chosen path, and a null dialog result counts as cancelled.
            Tuple<bool, string> saveFileDlgResult = (Tuple<bool, string>)Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                                                                   new Func<Tuple<bool, string>>(() =>
                                                                   {
                                                                     string suggestedBackupFileName = string.Format("{0}_{1}.bkp", Rebranding.Rebranding.Instance.Source.DatabaseName, DateTime.Now.ToString("yyyy_MM_dd__HH-mm-ss"));
                                                                     string suggestedFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                                                                                           Rebranding.Rebranding.Instance.Source.CdbName);
                                                                     // A failure to create the suggested folder is
                                                                     // ignored; the dialog still opens with that folder
                                                                     // as its initial directory.
                                                                     try
                                                                     {
                                                                       Directory.CreateDirectory(suggestedFolder);
                                                                     }
                                                                     catch { }

                                                                     var sfd = new SaveFileDialog();
                                                                     sfd.FileName = suggestedBackupFileName;
                                                                     sfd.DefaultExt = ".bkp";
                                                                     sfd.Filter = string.Format("{0} backups (.bkp)|*.bkp", Rebranding.Rebranding.Instance.Source.DatabaseName);
                                                                     sfd.InitialDirectory = suggestedFolder;
                                                                     bool? ret = sfd.ShowDialog();
                                                                     return new Tuple<bool, string>(ret.GetValueOrDefault(), sfd.FileName);
                                                                   }));

            if (saveFileDlgResult.Item1)
            {
              vm.mainWindowVM.ProgressVisible = true;
              vm.mainWindowVM.StepProgress = 0;
              try
              {
                // Clamps backup progress to 0..100. Example: 42.9 shows 42, 150 shows 100, and a
                // negative value or NaN shows 0.
                Action<double> progressAct = new Action<double>(d =>
                                                                {
                                                                  int progress = 0;
                                                                  if (d > 100)
                                                                  {
                                                                    progress = 100;
                                                                  }
                                                                  else if (d > 0)
                                                                  {
                                                                    progress = (int)d;
                                                                  }
                                                                  vm.mainWindowVM.StepProgress = progress;
                                                                });

                new Cdb(vm.mainWindowVM.Parameters.ConnParsSa).BackupDatabase(saveFileDlgResult.Item2, Rebranding.Rebranding.Instance.Source.DatabaseName, progressAct);
              }
              finally
              {
                vm.mainWindowVM.ProgressVisible = false;
                vm.mainWindowVM.StepProgress = 0;
              }
            }
            else
            {
              // Cancelling the save dialog ends the worker before any upgrade starts.
              return;
            }

            // A last confirmation names the backup file, and any answer but Yes stops before the
            // upgrade.
            if (vm.mainWindowVM.ShowDialog(DlgTypeEnum.Question,
                                           LocalStr.LastAskBeforeUpgrade,
                                           string.Format(LocalStr.CheckAndKeepBackupFileBeforeContinue, saveFileDlgResult.Item2)) != DlgReturnEnum.Yes)
            {
              return;
            }

            vm.mainWindowVM.ProgressVisible = true;
            vm.mainWindowVM.StepProgress = 0;
            vm.mainWindowVM.Progress2Visible = true;
            vm.mainWindowVM.StepProgress2 = 0;
            try
            {
              // Feeds two progress bars, each clamped to 0..100 in the same way as the backup
              // progress.
              Action<double, double> progressAct = new Action<double, double>((d, d2) =>
              {
                int progress = 0;
                if (d > 100)
                {
                  progress = 100;
                }
                else if (d > 0)
                {
                  progress = (int)d;
                }
                vm.mainWindowVM.StepProgress = progress;

                int progress2 = 0;
                if (d2 > 100)
                {
                  progress2 = 100;
                }
                else if (d2 > 0)
                {
                  progress2 = (int)d2;
                }
                vm.mainWindowVM.StepProgress2 = progress2;
              });

              // The alter script is opened from the SYSTEM folder under AppSettings.WeldetixPath
              // and handed to UpgradeDB together with the open context.
              using (FileStream fs = new FileStream(Path.Combine(AppSettings.WeldetixPath, "SYSTEM\\dldb_mssql_alter_script.sql"), FileMode.Open))
              {
                Cdb.UpgradeDB(cdb, fs, progressAct);
              }
            }
            finally
            {
              vm.mainWindowVM.ProgressVisible = false;
              vm.mainWindowVM.StepProgress = 0;
              vm.mainWindowVM.Progress2Visible = false;
              vm.mainWindowVM.StepProgress2 = 0;
            }
          }
        }
        else
        {
          // Reached for any result other than Empty or OlderVersion, such as a newer, damaged or
          // foreign database.
          throw new Exception("Create/Upgrade database: Unexpected state reached: Database is not empty and can not create or upgrade.");
        }
      }
    }

    /// <summary>
    /// Creates the one account chosen in the constructor. The switch binds delegates to the
    /// matching page properties and SQL template, so one state machine serves all three accounts.
    /// </summary>
    public class CreateUserWorker : BaseWorker
    {
      public enum UserEnum { Reader, ReaderExtra, Writer }

      private UserEnum user;
      public CreateUserWorker(UserEnum user) { this.user = user; }

      /// <summary>
      /// Start checks for a password and the server account. UserFnd asks what to do with an
      /// account that exists but failed the login test. EnterPwd asks for a password, and Create
      /// runs the SQL.
      /// </summary>
      enum StateEnum { Start, UserFnd, EnterPwd, Create, End };

      public override void DoWorker(object sender, DoWorkEventArgs e)
      {
        CreateUpgradeDbPageVM vm = (CreateUpgradeDbPageVM)e.Argument;

        string userStr = null;
        Func<bool> funcWasSetUserPwd = null;
        Action<bool> actionSetUserPwdWasSet = null;
        Action actionRequestUserSetPwd = null;
        Func<bool> funcIsUserCreated = null;   // pointer to property in vm
        string sqlCreateUserCmdFormat = null;
        Func<string> funcGetUserPwd = null;    // pointer to property in vm

        switch (user)
        {
          case UserEnum.Reader:
            userStr = "reader";
            funcWasSetUserPwd = new Func<bool>(() => { return vm.ReaderPwdWasSet; });
            actionSetUserPwdWasSet = new Action<bool>((x) => { vm.ReaderPwdWasSet = x; });
            actionRequestUserSetPwd = new Action(vm.SetReaderPwd);
            funcIsUserCreated = new Func<bool>(() => { return vm.IsReaderCreated; });
            sqlCreateUserCmdFormat = Properties.Resources.SQL_CREATE_READER;
            funcGetUserPwd = new Func<string>(() => { return vm.ReaderPwd; });
            break;
          case UserEnum.ReaderExtra:
            userStr = "reader_extra";
            funcWasSetUserPwd = new Func<bool>(() => { return vm.ReaderExtraPwdWasSet; });
            actionSetUserPwdWasSet = new Action<bool>((x) => { vm.ReaderExtraPwdWasSet = x; });
            actionRequestUserSetPwd = new Action(vm.SetReaderExtraPwd);
            funcIsUserCreated = new Func<bool>(() => { return vm.IsReaderExtraCreated; });
            sqlCreateUserCmdFormat = Properties.Resources.SQL_CREATE_RESTRICTED_WRITER;
            funcGetUserPwd = new Func<string>(() => { return vm.ReaderExtraPwd; });
            break;
          case UserEnum.Writer:
            userStr = "writer";
            funcWasSetUserPwd = new Func<bool>(() => { return vm.WriterPwdWasSet; });
            actionSetUserPwdWasSet = new Action<bool>((x) => { vm.WriterPwdWasSet = x; });
            actionRequestUserSetPwd = new Action(vm.SetWriterPwd);
            funcIsUserCreated = new Func<bool>(() => { return vm.IsWriterCreated; });
            sqlCreateUserCmdFormat = Properties.Resources.SQL_CREATE_WRITER;
            funcGetUserPwd = new Func<string>(() => { return vm.WriterPwd; });
            break;

          default:
            throw new InvalidOperationException("CreateUserWorker.DoWorker(): Unknown UserEnum");
        }

        StateEnum state = StateEnum.Start;
        while (state != StateEnum.End)
        {
          switch (state)
          {
            case StateEnum.Start:
              // Without a password nothing can be tested or created, so the dialog comes first.
              if (!funcWasSetUserPwd())
              {
                state = StateEnum.EnterPwd;
                break;
              }

              Cdb cdb = new Cdb(vm.mainWindowVM.Parameters.ConnParsSa);
              // reader and reader_extra are looked up as reader accounts, and writer as a writer
              // account.
              Func<string, bool> funcExist = cdb.ExistsUserAsReader;
              if (user == UserEnum.Writer)
              {
                funcExist = cdb.ExistsUserAsWriter;
              }

              if (funcExist(userStr))
              {
                // The created flag is true only if the last recheck logged in with the stored
                // password. An existing account with a wrong password therefore goes to UserFnd.
                if (funcIsUserCreated())
                {
                  state = StateEnum.End;
                  break;
                }
                else
                {
                  state = StateEnum.UserFnd;
                  break;
                }
              }

              // The account is not on the server, so it is created with the stored password.
              state = StateEnum.Create;
              break;

            case StateEnum.UserFnd:
              if (vm.mainWindowVM.ShowDialog(DlgTypeEnum.Question,
                                             string.Format(LocalStr.FMT_AccountX1AlreadyExistsInTheDatabaseButEntered, userStr),
                                             LocalStr.DoYouWantToTryToEnterItsPwdAgain,
                                             LocalStr.IfYouChooseNoNewPwdWillBeGenerated) == DlgReturnEnum.Yes)
              {
                // The flag is cleared so that cancelling the next dialog is seen as no password
                // and raises an error.
                actionSetUserPwdWasSet(false);
                state = StateEnum.EnterPwd;
              }
              else
              {
                // No keeps the current stored password and runs the create command for the
                // existing account.
                state = StateEnum.Create;
              }
              break;

            case StateEnum.EnterPwd:
              // The password dialog is shown on the UI thread, and this worker waits until it
              // closes.
              Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { actionRequestUserSetPwd(); }));
              if (!funcWasSetUserPwd())
              {
                // Cancelling aborts the worker with an error that names the account.
                throw new Exception(string.Format(LocalStr.FMT_PasswordforaccountX1wasnotentered, userStr));
              }

              // A recheck tests the new password before Start decides again. A correct password
              // for an existing account ends the loop, and a wrong one leads back to UserFnd.
              new RecheckWorker().DoWorker(null, new DoWorkEventArgs(vm));
              state = StateEnum.Start;
              break;

            case StateEnum.Create:
              Cdb cdb2 = new Cdb(vm.mainWindowVM.Parameters.ConnParsSaNoDb);
              string userPwd = funcGetUserPwd();
              // Template placeholders: {0} is the account name, {1} the password with each single
              // quote doubled and {2} the database name. Example: it's becomes it''s and stays one
              // SQL string literal; a null password is passed on as null.
              string createUserCmd = string.Format(sqlCreateUserCmdFormat, userStr, userPwd == null ? null : userPwd.Replace("'", "''"), Rebranding.Rebranding.Instance.Source.DatabaseName);
              // Runs through ConnParsSaNoDb, which has no database selected.
              cdb2.ExecuteStoreCommand(createUserCmd, true);

              // The recheck updates the created flag. The worker ends either way, so a creation
              // that did not take shows only as a not-created row.
              new RecheckWorker().DoWorker(null, new DoWorkEventArgs(vm));
              state = StateEnum.End;
              break;

            default: throw new InvalidOperationException("CreateUserWorker.DoWorker: unknown StateEnum");
          }
        }
      }
    }
  }
}
