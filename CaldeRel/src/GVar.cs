/*
 * Holds process-wide state: three database connections, each with its own log file, plus version
 * and database-kind strings. AppVer is filled once from the product version before the class is
 * first used.
 */
using MjLib;
using MjLib.DB;

namespace CaldeRel
{
    internal static class GVar
    {
        public static readonly string CRYPT_KEY = "<CRYPT_KEY>";

        public static Database Db { get; set; }
        public static Database Db2 { get; set; }
        public static Database Db3 { get; set; }
        public static LogFile logGlobal;
        public static LogFile2 logGlobal2;
        public static LogFile3 logGlobal3;
        public static string AppVer { get; set; }
        public static string DbKind { get; set; }
        public static string DbVer { get; set; }

        static GVar()
        {
            AppVer = ApplicationDetails.ProductVersion;
        }


    }
}
