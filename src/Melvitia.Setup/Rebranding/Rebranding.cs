/*
 * Picks the company whose names the setup shows and derives those names from it; Instance builds
 * one shared Rebranding from App.config on first use.
 */
using System;
using System.Configuration;
using Melvitia.Setup.Common;

namespace Melvitia.Setup.Rebranding
{
    public enum Company
    {
        Melvitia,
        Dalrozo
    }

    public class RebrandingSource
    {
        public Company Company { get; set; }
        public string CdbName { get; set; }
        public string DatabaseName { get { return Consts.DATABASE; } }
        public string ReportFileNamePrefix { get; set; }
    }

    /// <summary>
    /// Names shown by the setup for the company that ships it (appSettings key "Company" in App.config).
    /// </summary>
    public class Rebranding
    {
        private static Rebranding instance;

        public static Rebranding Instance
        {
            get
            {
                // Created on first access and reused afterwards.
                if (instance == null)
                {
                    instance = new Rebranding(ConfigurationManager.AppSettings["Company"]);
                }
                return instance;
            }
        }

        public Rebranding(string company)
        {
            // An empty or missing value means Melvitia, and parsing ignores case: "dalrozo" gives
            // Dalrozo, CdbName "DalrozoDatabase" and prefix "DalrozoSetupReport". An unknown name
            // makes Enum.Parse throw.
            Company c = string.IsNullOrEmpty(company) ? Company.Melvitia : (Company)Enum.Parse(typeof(Company), company, true);
            Source = new RebrandingSource()
            {
                Company = c,
                CdbName = c + "Database",
                ReportFileNamePrefix = c + "SetupReport"
            };
        }

        public RebrandingSource Source { get; private set; }
    }
}
