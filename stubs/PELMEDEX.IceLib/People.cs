// Replacement for the PureConnect client SDK's people types (outside code, not served), written
// from BelmeRa's calls: the statuses the server sends for users, and watching them for changes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using PELMEDEX.IceLib.Connection;

namespace PELMEDEX.IceLib.People
{
    public class PeopleManager
    {
        private static readonly ConditionalWeakTable<Session, PeopleManager> instances = new ConditionalWeakTable<Session, PeopleManager>();

        private PeopleManager(Session session)
        {
            Session = session;
        }

        internal Session Session { get; private set; }

        public static PeopleManager GetInstance(Session session)
        {
            return instances.GetValue(session, s => new PeopleManager(s));
        }
    }

    public enum UserStatusProperty
    {
        LoggedIn,
        OnPhone,
        StatusMessageDetails
    }

    /// <summary>
    /// Carries nothing in this stub, unlike IceLib, whose event arguments list the added, changed
    /// and removed objects.
    /// </summary>
    public class WatchedObjectsEventArgs<T> : EventArgs
    {
    }

    public class StatusMessageDetails
    {
        public string MessageText { get; internal set; }
        public string SystemId { get; internal set; }
        public bool IsAcdStatus { get; internal set; }
        public bool IsAfterCallWorkStatus { get; internal set; }
        public bool IsAllowFollowUpStatus { get; internal set; }
        public bool IsDoNotDisturbStatus { get; internal set; }
        public bool IsFollowMeStatus { get; internal set; }
        public bool IsForwardStatus { get; internal set; }
        public bool IsPersistentStatus { get; internal set; }
        public bool IsSelectableStatus { get; internal set; }
        public bool IsValid { get; internal set; }
    }

    public class UserStatus
    {
        public string UserId { get; internal set; }
        public bool LoggedIn { get; internal set; }
        public bool OnPhone { get; internal set; }
        public StatusMessageDetails StatusMessageDetails { get; internal set; }

        // STATUS <user> <logged in> <on phone> <flags> <text>; flags are a comma list of
        // acd, acw, followup, dnd, followme, forward, persistent, selectable, or "-".
        internal static UserStatus Parse(string[] fields)
        {
            var flags = fields[4].Split(',');
            return new UserStatus
            {
                UserId = fields[1],
                LoggedIn = bool.Parse(fields[2]),
                OnPhone = bool.Parse(fields[3]),
                StatusMessageDetails = new StatusMessageDetails
                {
                    MessageText = fields.Length > 5 ? fields[5] : "",
                    SystemId = fields.Length > 5 ? fields[5] : "",
                    IsAcdStatus = flags.Contains("acd"),
                    IsAfterCallWorkStatus = flags.Contains("acw"),
                    IsAllowFollowUpStatus = flags.Contains("followup"),
                    IsDoNotDisturbStatus = flags.Contains("dnd"),
                    IsFollowMeStatus = flags.Contains("followme"),
                    IsForwardStatus = flags.Contains("forward"),
                    IsPersistentStatus = flags.Contains("persistent"),
                    IsSelectableStatus = flags.Contains("selectable"),
                    IsValid = true
                }
            };
        }
    }

    public class UserStatusList
    {
        private readonly PeopleManager peopleManager;
        private readonly Dictionary<string, UserStatus> statuses = new Dictionary<string, UserStatus>();
        private readonly HashSet<string> watched = new HashSet<string>();

        public event EventHandler<WatchedObjectsEventArgs<UserStatusProperty>> WatchedObjectsChanged;

        public UserStatusList(PeopleManager peopleManager)
        {
            this.peopleManager = peopleManager;
            peopleManager.Session.MessageReceived += OnMessage;
        }

        private void OnMessage(string[] fields)
        {
            if (fields[0] != "STATUS" || fields.Length < 5)
            {
                return;
            }
            UserStatus status = UserStatus.Parse(fields);
            bool isWatched;
            lock (statuses)
            {
                statuses[status.UserId] = status;
                isWatched = watched.Contains(status.UserId);
            }
            if (isWatched)
            {
                WatchedObjectsChanged?.Invoke(this, new WatchedObjectsEventArgs<UserStatusProperty>());
            }
        }

        // The last status the server sent for the user, or null when none came yet.
        public UserStatus GetUserStatus(string userId)
        {
            lock (statuses)
            {
                UserStatus status;
                return statuses.TryGetValue(userId, out status) ? status : null;
            }
        }

        public void StartWatchingAsync(string[] userIds, AsyncCompletedEventHandler completedCallback, object userState)
        {
            lock (statuses)
            {
                watched.UnionWith(userIds);
            }
            foreach (string userId in userIds)
            {
                peopleManager.Session.Send("WATCH\t" + userId);
            }
            completedCallback?.Invoke(this, new AsyncCompletedEventArgs(null, false, userState));
        }

        public void StopWatching()
        {
            lock (statuses)
            {
                watched.Clear();
            }
        }
    }
}
