namespace Melvitia.Setup.Common
{
    public static class Consts
    {
        /// <summary>Name of the database the wizard creates.</summary>
        public const string DATABASE = "Dldb";

        /// <summary>
        /// Each array lists candidate ports for one service, in order of preference.
        /// </summary>
        public static readonly int[] SQLSERVER_POSSIBLE_PORTS = { 1433, 1533, 1633, 1733 };
        public static readonly int[] SOAPSVC_POSSIBLE_PORTS = { 8086, 8087, 8088, 8089 };
        public static readonly int[] SOAPSVC_POSSIBLE_SSL_PORTS = { 8443, 8444, 8445, 8446 };
        public static readonly int[] DATALINKSVC_DEVSRV_POSSIBLE_PORTS = { 50100, 50101, 50102, 50103 };
        public static readonly int[] DATALINKSVC_DIAG_POSSIBLE_PORTS = { 47001, 47002, 47003, 47004 };
        public static readonly int[] ALARMNTFRSVC_POSSIBLE_PORTS = { 50010, 50011, 50012, 50013 };

        /// <summary>DES key of the SOAP service's trial expiry date. A placeholder: the real key is not part of this repository.</summary>
        public static readonly byte[] SOAP_SVC_TRIAL_CRYPT_KEY = { 0x7A, 0x6F, 0x5A, 0x74, 0x60, 0x65, 0x60, 0x53 };
    }
}
