using System;
using System.IO;

namespace Melvitia.Setup.Common
{
    public static class SetupRoot
    {
        /// <summary>The folder of Setup.exe.</summary>
        public static string HomeDir
        {
            get { return Path.GetDirectoryName(typeof(SetupRoot).Assembly.Location); }
        }
    }

    public static class AppSettings
    {
        /// <summary>The folder that holds SYSTEM\dldb_mssql_script.sql: the setup's own folder on the installation media.</summary>
        public static string WeldetixPath
        {
            get { return SetupRoot.HomeDir; }
        }
    }
}
