// Replacement for the PureConnect client SDK's interaction alerting (outside code, not served),
// written from BelmeRa's calls: the Ringing and AlertRemoved alerts the server sends.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using PELMEDEX.IceLib.Connection;

namespace PELMEDEX.IceLib.Interactions
{
    public class InteractionsManager
    {
        private static readonly ConditionalWeakTable<Session, InteractionsManager> instances = new ConditionalWeakTable<Session, InteractionsManager>();

        private InteractionsManager(Session session)
        {
            Session = session;
        }

        internal Session Session { get; private set; }

        public static InteractionsManager GetInstance(Session session)
        {
            return instances.GetValue(session, s => new InteractionsManager(s));
        }
    }

    public enum InteractionAlertAction
    {
        Ringing,
        AlertRemoved
    }

    public class InteractionAlertingDetails
    {
        public InteractionAlertAction AlertAction { get; internal set; }
        public string InteractionId { get; internal set; }

        public override string ToString()
        {
            return AlertAction + " " + InteractionId;
        }
    }

    public class InteractionAlertingEventArgs : EventArgs
    {
        internal InteractionAlertingEventArgs(IList<InteractionAlertingDetails> details)
        {
            AlertingDetails = new ReadOnlyCollection<InteractionAlertingDetails>(details);
        }

        public ReadOnlyCollection<InteractionAlertingDetails> AlertingDetails { get; private set; }
    }

    public class InteractionAlertingStartWatchingCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal InteractionAlertingStartWatchingCompletedEventArgs(IList<InteractionAlertingDetails> details, object userState)
            : base(null, false, userState)
        {
            AlertingDetails = new ReadOnlyCollection<InteractionAlertingDetails>(details);
        }

        public ReadOnlyCollection<InteractionAlertingDetails> AlertingDetails { get; private set; }
    }

    public class InteractionAlerting
    {
        // Alerts still ringing, handed to the next StartWatchingAsync.
        private readonly List<InteractionAlertingDetails> ringing = new List<InteractionAlertingDetails>();
        private bool watching;

        public event EventHandler<InteractionAlertingEventArgs> AlertReceived;

        public InteractionAlerting(InteractionsManager manager)
        {
            manager.Session.MessageReceived += OnMessage;
        }

        private void OnMessage(string[] fields)
        {
            InteractionAlertAction action;
            if (fields[0] != "ALERT" || fields.Length < 3 || !Enum.TryParse(fields[1], out action))
            {
                return;
            }
            var details = new InteractionAlertingDetails { AlertAction = action, InteractionId = fields[2] };
            lock (ringing)
            {
                ringing.RemoveAll(d => d.InteractionId == details.InteractionId);
                if (action == InteractionAlertAction.Ringing)
                {
                    ringing.Add(details);
                }
                if (!watching)
                {
                    return;
                }
            }
            AlertReceived?.Invoke(this, new InteractionAlertingEventArgs(new[] { details }));
        }

        public void StartWatchingAsync(EventHandler<InteractionAlertingStartWatchingCompletedEventArgs> completedCallback, object userState)
        {
            List<InteractionAlertingDetails> current;
            lock (ringing)
            {
                watching = true;
                current = new List<InteractionAlertingDetails>(ringing);
            }
            completedCallback?.Invoke(this, new InteractionAlertingStartWatchingCompletedEventArgs(current, userState));
        }

        public void StopWatching()
        {
            lock (ringing)
            {
                watching = false;
            }
        }
    }
}
