using SQLite;
using System;
using System.IO;

namespace SmartChargePlus.NetworkAnalyze
{
    /// <summary>
    /// The half-hour network records, in an SQLite file under ProgramData.
    /// </summary>
    public class NetWorkSqlLite
    {
        /// <summary>
        /// The week the analysis works on, for the log.
        /// </summary>
        public static string currentWeek = string.Empty;

        private static SQLiteConnection db;

        public static SQLiteConnection Db
        {
            get
            {
                if (db == null)
                {
                    var folder = Path.Combine(Environment.GetEnvironmentVariable("PROGRAMDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CALTETIX", "SmartCharge");
                    Directory.CreateDirectory(folder);
                    db = new SQLiteConnection(Path.Combine(folder, "NetworkData.db"));
                    db.CreateTable<NetworkData>();
                }
                return db;
            }
        }
    }
}
