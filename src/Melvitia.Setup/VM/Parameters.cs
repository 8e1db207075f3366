/*
 * Holds the state the setup pages share through MainWindowVM. InitialParameters carries the
 * passwords chosen at the start with an IsSet flag; Parameters groups discovered SQL Server and
 * connection data, created database accounts and their passwords, service ports, and report data,
 * each group with its own reset method so one stage can be redone without losing the others.
 */
using Melvitia.MelvitiaDatabase;
using Melvitia.Setup.Common;
using System.Collections.Generic;

namespace Melvitia.Setup.VM
{
    public class InitialParameters
    {
        public InitialParameters()
        {
            Clear();
        }

        /// <summary>
        /// Only IsSet is reset; the stored passwords keep their values, so readers must check IsSet
        /// before using them.
        /// </summary>
        public void Clear()
        {
            IsSet = false;
        }

        public bool IsSet { get; set; }
        public string SaPwd { get; set; }
        public string WriterPwd { get; set; }
        public string ReaderPwd { get; set; }
        public string ReaderExtraPwd { get; set; }
    }

    public class Parameters
    {
        public Parameters()
        {
            Clear();
        }

        /// <summary>
        /// Resets the database and account groups and starts a fresh empty result list; service
        /// settings, report file fields, ExcMsg and SuccCompleted keep their values.
        /// </summary>
        public void Clear()
        {
            ClearParsAboutDb();
            ClearParsAboutReaderWriter();
            PageResults = new List<PageResult>();
        }

        public bool CorrectCdbSqlServerInstanceFound { get; set; }
        public MssqlInstanceInfo InstanceInfo { get; set; }
        public bool SaPwdSetNotVerified { get; set; }
        public bool SaPwdSetAndVerified { get; set; }
        public string SaPwd { get; set; }
        public ConnPars ConnParsSaNoDb { get; set; }
        public ConnPars ConnParsSa { get; set; }

        public void ClearParsAboutDb()
        {
            CorrectCdbSqlServerInstanceFound = false;
            InstanceInfo = null;
            SaPwdSetNotVerified = false;
            SaPwdSetAndVerified = false;
            SaPwd = null;
            ConnParsSaNoDb = null;
            ConnParsSa = null;
        }

        public bool MelvitiaDatabaseFound { get; set; }
        public bool ReaderCreated { get; set; }
        public string ReaderPwd { get; set; }
        public bool ReaderExtraCreated { get; set; }
        public string ReaderExtraPwd { get; set; }
        public bool WriterCreated { get; set; }
        public string WriterPwd { get; set; }

        public void ClearParsAboutReaderWriter()
        {
            MelvitiaDatabaseFound = false;
            ReaderCreated = false;
            ReaderPwd = null;
            ReaderExtraCreated = false;
            ReaderExtraPwd = null;
            WriterCreated = false;
            WriterPwd = null;
        }

        public bool IsSoapSvcPrepared { get; set; }
        public int SoapSvcPort { get; set; }
        public int SoapSvcSslPort { get; set; }
        public bool IsDatalinkSvcPrepared { get; set; }
        public int DatalinkSvcDevSrvPort { get; set; }
        public int DatalinkSvcDiagPort { get; set; }
        public bool IsAlrmNtfrSvcPrepared { get; set; }
        public int AlarmNtfrSvcPort { get; set; }

        /// <summary>
        /// Only the prepared flags are reset; the port numbers keep their last values.
        /// </summary>
        public void ClearParsAboutServices()
        {
            IsSoapSvcPrepared = false;
            IsDatalinkSvcPrepared = false;
            IsAlrmNtfrSvcPrepared = false;
        }

        // Do not reset! It's about report data
        public bool SuccCompleted { get; set; }
        public string ExcMsg { get; set; }
        /// <summary>
        /// Page results collected during a run; Clear replaces the list rather than emptying it, so
        /// a reference taken earlier keeps the old entries.
        /// </summary>
        public List<PageResult> PageResults { get; set; }
        public string ReportFileOnly { get; set; }
        public string ReportFile { get; set; }
        public string ReportGeneratedAt { get; set; }
    }

    /// <summary>
    /// One task of a page with its result text and success flag, listed under a PageResult.
    /// </summary>
    public class StepInfo
    {
        public string Task { get; set; }
        public string Result { get; set; }
        public bool SuccDone { get; set; }
    }

    public class PageResult
    {
        public string PageTitle { get; set; }
        public bool SuccDone { get; set; }
        public List<StepInfo> Steps { get; set; }
    }

}
