using System;
using System.Collections.Generic;
using System.Deployment.Application;
using System.Linq;

using FlowAppWrapper.Properties;

using Shared;
using Shared.Data;

namespace FlowAppWrapper.Tracker
{
    /// <summary>
    /// Manages the load and execution of all activity trackers.
    /// </summary>
    public class TrackerManager
    {
        private readonly List<ITracker> _trackers = new List<ITracker>();

        static private TrackerManager gTrackerManager = null;
        private string _appLastVersion;
        private bool _isPaused = false;

        /// <summary>
        /// Gets the singleton instance
        /// </summary>
        /// <returns></returns>
        public static TrackerManager GetInstance()
        {
            // No lock is taken, so the first call must not race with another thread.
            if (gTrackerManager == null)
            {
                gTrackerManager = new TrackerManager();
            }
            return gTrackerManager;
        }

        /// <summary>
        /// Start all the Trackers
        /// </summary>
        public void Start()
        {

            _appLastVersion = GetCurrentVersion();
            foreach (ITracker tracker in _trackers)
            {
                // Disabled trackers get no tables and are not started.
                if (tracker.IsEnabled())
                {
                    tracker.CreateDatabaseTablesIfNotExist();
                    tracker.Start();
                }
            }

            // Runs after the enabled trackers have created their tables. Every step is applied to
            // all registered trackers, including disabled ones.
            UpdateDatabaseTables();

            {
                // Only trackers that report IsRunning are named and counted, so one that failed to
                // start is left out.
                var trackersEnabledNames = string.Join(", ",
                    _trackers.Where(t => t.IsRunning == true).ToList().ConvertAll(x => x.Name).ToArray());
                /* Now we can log the fact that we've started. */
                Database.GetInstance().LogInfo(string.Format(Resources.ResourceManager.GetString("TrackerManager_Start_Trackers_started__0__loaded__1__enabled__2_", Resources.Culture),
                    _appLastVersion,
                    _trackers.Where(t => t.IsRunning == true).ToList().Count,
                    trackersEnabledNames));
            }
        }

        private static string GetCurrentVersion()
        {
            // A version number exists only for ClickOnce network deployments. Otherwise a resource
            // string is logged.
            if (!(ApplicationDeployment.IsNetworkDeployed)) 
            {
                return Resources.ResourceManager.GetString("TrackerManager_Start_No_Application_Version_Data_Available", Resources.Culture);
            }

            ApplicationDeployment ad = ApplicationDeployment.CurrentDeployment;
            return string.Format(Resources.ResourceManager.GetString("TrackerManager_Start_Application_version__0_._1_._2_._3", Resources.Culture), 
                ad.CurrentVersion.Major,
                ad.CurrentVersion.Minor,
                ad.CurrentVersion.Build,
                ad.CurrentVersion.Revision);
        }

        public List<ITracker> GetTrackers()
        {
            // Returns the live list, not a copy.
            return this._trackers;
        }

        /// <summary>
        /// Stop all trackers
        /// </summary>
        public void Stop()
        {
            Database.GetInstance().Disconnect();
            
            foreach (ITracker tracker in _trackers)
            {
                tracker.Stop();
            }

            FlowLight.Handler.GetInstance().Stop();

            Database.GetInstance().LogInfo(Resources.ResourceManager.GetString("TrackerManager_Stop_Application_Shutdown", Resources.Culture));
        }

        public void Pause()
        {
            
            // Every tracker is stopped, but Continue restarts only the enabled ones.
            foreach (ITracker tracker in _trackers)
            {
                tracker.Stop();
            }
            FlowLight.Handler.GetInstance().Pause();

            _isPaused = true;
        }


        public void Continue()
        {
            foreach (ITracker tracker in _trackers)
            {
                if (tracker.IsEnabled())
                {
                    tracker.Start();
                }
            }
            FlowLight.Handler.GetInstance().Continue();

            _isPaused = false;
        }

        private void UpdateDatabaseTables()
        {
            var version = Database.GetInstance().GetDbPragmaVersion();
            // Each version after the stored one, up to 4, is applied to every tracker in turn. A
            // stored 2 runs steps 3 and 4, and the stored version then becomes 4. A value above 4
            // runs no steps but is still reset to 4.
            var latestDbVersion = 4;
            if (version != latestDbVersion)
            {
                while (version < latestDbVersion)
                {
                    version++;
                    foreach (ITracker tracker in _trackers)
                    {
                        tracker.UpdateDatabaseTables(version);
                    }
                }

                Database.GetInstance().UpdateDbPragmaVersion(latestDbVersion);
            }
        }

        public void Register(ITracker t)
        {
            _trackers.Add(t);
        }

        /// <summary>
        /// Toggles between paused and running, using the flag set by Pause and Continue.
        /// </summary>
        public void PauseContinueTracker()
        {
            if (_isPaused)
            {
                Continue();

                Database.GetInstance().LogInfo(Resources.ResourceManager.GetString("TrackerManager_PauseContinueTracker_Application_activities_continued", Resources.Culture));

            }
            else
            {
                Pause();
                Database.GetInstance().LogInfo(Resources.ResourceManager.GetString("TrackerManager_PauseContinueTracker_Application_activities_paused", Resources.Culture));
            }

        }
    }
}
