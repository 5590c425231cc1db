/*
 * Removes the read-only attribute from an SQLite database file and from its journal, WAL and
 * shared-memory side files.
 */
using System.IO;

namespace Elvavio.Engine.Persistence
{
    internal static class SqliteFileHelper
    {
        public static void TryClearReadOnly(string dbPath)
        {
            ClearOne(dbPath);
            ClearOne(dbPath + "-journal");
            ClearOne(dbPath + "-wal");
            ClearOne(dbPath + "-shm");
        }

        /// <summary>
        /// A missing file is skipped and any IO or permission error is swallowed, so one failure
        /// does not stop the other files.
        /// </summary>
        private static void ClearOne(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                var attr = File.GetAttributes(path);
                if ((attr & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
            }
            catch
            {
            }
        }
    }
}
