// Plain stand-in for the activity-tracker libraries' shared part (outside code, not served): the
// tracker interface and a database that keeps its log lines and its version in plain files under
// the save path, written from FlowAppWrapper's calls.
using System;
using System.Globalization;
using System.IO;

namespace Shared
{
    public interface ITracker
    {
        string Name { get; }
        bool IsRunning { get; }
        bool IsEnabled();
        void CreateDatabaseTablesIfNotExist();
        void Start();
        void Stop();
        void UpdateDatabaseTables(int version);
    }
}

namespace Shared.Data
{
    public class Database
    {
        private static Database instance;
        private readonly object fileLock = new object();

        public const string LogFileName = "database.log";
        public const string VersionFileName = "database.version";

        public bool IsConnected { get; private set; }

        public static string GetLocalDatabaseSavePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Clifton Labs");
        }

        public static Database GetInstance()
        {
            return instance ?? (instance = new Database());
        }

        public void Connect()
        {
            Directory.CreateDirectory(GetLocalDatabaseSavePath());
            IsConnected = true;
        }

        public void Disconnect()
        {
            IsConnected = false;
        }

        public void LogInfo(string message)
        {
            lock (fileLock)
            {
                Directory.CreateDirectory(GetLocalDatabaseSavePath());
                File.AppendAllText(Path.Combine(GetLocalDatabaseSavePath(), LogFileName),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
            }
        }

        // 0 when no version was stored yet.
        public int GetDbPragmaVersion()
        {
            string file = Path.Combine(GetLocalDatabaseSavePath(), VersionFileName);
            int version;
            return File.Exists(file) && int.TryParse(File.ReadAllText(file).Trim(), out version) ? version : 0;
        }

        public void UpdateDbPragmaVersion(int version)
        {
            Directory.CreateDirectory(GetLocalDatabaseSavePath());
            File.WriteAllText(Path.Combine(GetLocalDatabaseSavePath(), VersionFileName), version.ToString(CultureInfo.InvariantCulture));
        }
    }
}
