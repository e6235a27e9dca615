// Plain stand-ins for the activity trackers (outside code, not served; the operating system's
// activity hooks are not rebuilt): each keeps its running state and settings, and notes its
// database steps in the database log.
using System;
using Shared;
using Shared.Data;

namespace Shared
{
    public abstract class TrackerDaemon : ITracker
    {
        protected TrackerDaemon(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public bool IsRunning { get; private set; }

        public virtual bool IsEnabled()
        {
            return true;
        }

        public void CreateDatabaseTablesIfNotExist()
        {
            Database.GetInstance().LogInfo(Name + ": database tables ready");
        }

        public void Start()
        {
            IsRunning = true;
        }

        public void Stop()
        {
            IsRunning = false;
        }

        public void UpdateDatabaseTables(int version)
        {
            Database.GetInstance().LogInfo(Name + ": database tables updated to version " + version);
        }
    }
}

namespace WindowsActivityTracker
{
    public class Daemon : TrackerDaemon
    {
        public Daemon() : base("Windows Activity Tracker") { }
    }
}

namespace UserInputTracker
{
    public class Daemon : TrackerDaemon
    {
        public Daemon() : base("User Input Tracker") { }
    }
}

namespace FlowTracker
{
    public class Daemon : TrackerDaemon
    {
        private string[] applicationBlacklist = new string[0];

        public Daemon() : base("Flow Tracker") { }

        // Applications whose use does not count towards the user's flow.
        public void SetSetting_Application_Blacklist(string[] applications)
        {
            applicationBlacklist = applications ?? new string[0];
        }
    }
}
