// Plain stand-in for FlowLight (outside code, not served; a FlowLight that watches the user's
// devices is not rebuilt): keeps a presence status and its source, which Start, Pause, Continue
// and Stop change, and raises OnPresenceChange on each change.
using System;
using System.Collections.Generic;
using Shared;

namespace FlowLight
{
    public class Handler
    {
        public const string Source = "FlowLight";

        public class PresenceStatus
        {
            public string presenceActivity;
            public string source;
        }

        public class PresenceChangeEventArgs : EventArgs
        {
            public PresenceStatus presenceStatus;
        }

        public delegate void PresenceChangeEventHandler(PresenceChangeEventArgs e);

        private static Handler instance;
        private List<ITracker> trackers = new List<ITracker>();
        private string status = "Offline";
        private string source = Source;

        public bool FlowLightEnabled { get; set; }
        public bool SkypeForBusinessEnabled { get; set; }

        public event PresenceChangeEventHandler OnPresenceChange;
        public event EventHandler FlowLightStarted;

        private Handler()
        {
            FlowLightEnabled = true;
        }

        public static Handler GetInstance()
        {
            return instance ?? (instance = new Handler());
        }

        public void SetTrackers(List<ITracker> trackers)
        {
            this.trackers = trackers;
        }

        public void Start()
        {
            FlowLightStarted?.Invoke(this, EventArgs.Empty);
            SetStatus("Available");
        }

        public void Stop()
        {
            SetStatus("Offline");
        }

        public void Pause()
        {
            SetStatus("Away");
        }

        public void Continue()
        {
            SetStatus("Available");
        }

        public string CurrentFlowlightStatus()
        {
            return status;
        }

        public string CurrentPresenceSource()
        {
            return source;
        }

        private void SetStatus(string newStatus)
        {
            if (newStatus == status)
            {
                return;
            }
            status = newStatus;
            OnPresenceChange?.Invoke(new PresenceChangeEventArgs { presenceStatus = new PresenceStatus { presenceActivity = status, source = source } });
        }
    }
}
