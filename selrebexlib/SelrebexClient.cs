/*
 * Wraps the PureCloudPlatform client library to follow one user's presence. It first writes the
 * timeout, base URL, proxy and access token into the process-wide Configuration.Default, so every
 * instance shares these settings. A token can come from exchanging an authorization code.
 * InitializeNotificationHandler must run after a token is in place, because it looks up the
 * current user and subscribes to four topics for that user over a websocket. Incoming
 * notifications are mapped to presence strings and raised through OnPresenceChange. A websocket
 * close raises OnConnectionClosed only until RemoveSubscriptionNotification clears the subscribed
 * flag.
 */
using PureCloudPlatform.Client.V2.Api;
using PureCloudPlatform.Client.V2.Client;
using PureCloudPlatform.Client.V2.Extensions;
using PureCloudPlatform.Client.V2.Extensions.Notifications;
using PureCloudPlatform.Client.V2.Model;
using Resources;
using System;
using System.Net;
using WebSocketSharp;

namespace selrebexlib
{

    /// <summary>
    /// Is a mutable holder for one presence string. The client reuses a single instance for every
    /// event it raises.
    /// </summary>
    public class PresenceStatus
    {
        /// <summary>
        /// Holds a server system presence, one of the fixed presence strings from StringResources,
        /// or an empty string when GetCurrentUserPresence fails.
        /// </summary>
        public string currentPresence;

        public PresenceStatus()
        {

        }
    }

    public class PresenceChangeEventArgs : EventArgs
    {


        private PresenceStatus presence = new PresenceStatus();

        /// <summary>
        /// Copies the string into a separate PresenceStatus object. A later event that overwrites
        /// the client's shared instance therefore does not change arguments already passed to
        /// handlers.
        /// </summary>
        public PresenceChangeEventArgs(PresenceStatus presenceStatus)
        {
            this.presence.currentPresence = presenceStatus.currentPresence;
        }

        public PresenceStatus presenceStatus { get { return presence; } }

    }

    public class SelrebexClient
    {
        public string userDisplayName = "";
        public string accessToken = "";
        /// <summary>
        /// Together with clientSecret, must be set before GetAccessToken, which sends both in the
        /// token request.
        /// </summary>
        public string clientId = "";
        public string clientSecret = "";
        public string host = "";

        #region Events

        public delegate void PresenceChangeEventHandler(object sender, PresenceChangeEventArgs e);

        public event PresenceChangeEventHandler OnPresenceChange;

        public delegate void ConnectionClosedEventHandler(object sender);

        public event ConnectionClosedEventHandler OnConnectionClosed;

        #endregion

        /// <summary>
        /// Is overwritten on every presence event that has a subscriber.
        /// </summary>
        private PresenceStatus presence = new PresenceStatus();

        /// <summary>
        /// Stays null until InitializeNotificationHandler gets past the user lookup.
        /// IsConnectionAlive and RemoveSubscriptionNotification check for null before using it.
        /// </summary>
        private NotificationHandler notificationHandler;

        /// <summary>
        /// Is set when subscriptions are added and cleared by RemoveSubscriptionNotification.
        /// HandleClosedEvent checks it, so a close after unsubscribing raises nothing.
        /// </summary>
        private bool isSubscribed;


        public SelrebexClient()
        {
        }
        public void SetConnectionTimeOut(int milliseconds)
        {
            // Changes the shared default REST client, so the timeout applies to every later API
            // call in the process, not only this instance's calls.
            Configuration.Default.ApiClient.RestClient.Timeout = milliseconds;
        }
        #region Auth
        /// <summary>
        /// The function allows client to pass authorization code from authorization process to 
        /// receive the access token. The token is to be used in succeeding REST API calls.
        /// </summary>
        /// <param name="authcode">Authorization code returned from client/authorization process</param>
        /// <returns>Access token</returns>
        public string GetAccessToken(string authcode)
        {
            // Stays empty when the request throws or returns no token, so callers detect every
            // failure by an empty result rather than an exception.
            string access_token = "";
            try
            {
                // Exchanges the authorization code using this instance's client id and secret and
                // the fixed redirect URI from StringResources.
                AuthTokenInfo authToken = AuthExtensions.PostToken(Configuration.Default.ApiClient, clientId, clientSecret, StringResources.RedirectUri(), authcode, false);

                // Writes the label followed by a placeholder when a token arrived, or the label
                // alone when it did not. The token itself never goes to the console.
                Console.WriteLine(StringResources.TokenResponseLabel() + (string.IsNullOrEmpty(authToken.AccessToken) ? "" : "[hidden]"));

                if (!string.IsNullOrEmpty(authToken.AccessToken))
                {
                    access_token = authToken.AccessToken;
                }
            }
            catch (Exception)
            {
                access_token = "";
            }

            return access_token;
        }
        /// <summary>
        /// If explicitly an access token received, use it to set configuration so that succeeding calls
        /// can use it.
        /// </summary>
        /// <param name="accessTokenIn">Access Token assigned</param>
        public void AssignAccessToken(string accessTokenIn)
        {
            try
            {
                this.accessToken = accessTokenIn;
                // Stores the token in the process-wide default configuration, which the default
                // configuration's API clients in this class use for their later REST calls.
                Configuration.Default.AccessToken = this.accessToken;
            }
            catch
            {
            }
        }

        public void AssignApiBaseUrl(string url)
        {
            // Is not wrapped in try/catch, so a malformed or null URL reaches the caller as an
            // exception.
            Configuration.Default.ApiClient.RestClient.BaseUrl = new Uri(url);
        }

        public void AssignProxy(IWebProxy proxy)
        {
            try
            {
                // A null proxy leaves the current proxy setting unchanged rather than clearing it.
                if (proxy != null)
                {
                    Configuration.Default.ApiClient.RestClient.Proxy = proxy;
                }
            }
            catch (Exception)
            {

            }
        }
        #endregion


        /// <summary>
        /// This function initialises the websocket connection subscribing to the presence, conversation,
        /// routing status and out of office notifications of the current user.
        /// </summary>
        public bool InitializeNotificationHandler()
        {

            // Becomes false only inside the catch, which then rethrows. As a result, the method
            // returns true whenever it returns at all.
            bool isConnected = true;
            try
            {
                var userApi = new UsersApi();

                // Needs a valid access token. It supplies both the display name and the user id
                // that goes into every topic name below.
                var result = userApi.GetUsersMe(null, null);

                userDisplayName = result.Name;

                notificationHandler = new NotificationHandler();
                // Builds each topic as prefix, user id and suffix. The model type registered with
                // each topic decides which NotificationData type, and so which branch of
                // NotificationReceived, a message reaches.
                notificationHandler.AddSubscription(StringResources.TopicPrefix() + result.Id + StringResources.PresenceTopicSuffix(), typeof(PresenceEventUserPresence));
                notificationHandler.AddSubscription(StringResources.TopicPrefix() + result.Id + StringResources.ConversationTopicSuffix(), typeof(CallConversation));
                notificationHandler.AddSubscription(StringResources.TopicPrefix() + result.Id + StringResources.RoutingStatusTopicSuffix(), typeof(UserRoutingStatusRoutingStatus));
                notificationHandler.AddSubscription(StringResources.TopicPrefix() + result.Id + StringResources.OutOfOfficeTopicSuffix(), typeof(OutOfOffice));

                // Is set before the close handler is attached, so a close reported right after
                // attachment is already forwarded.
                isSubscribed = true;
                notificationHandler.NotificationReceived += NotificationReceived;
                notificationHandler.WebSocket.OnError += HandleErrorEvent;
                notificationHandler.WebSocket.OnClose += HandleClosedEvent;
            }
            catch (Exception e)
            {
                isConnected = false;
                throw e;
            }
            return isConnected;
        }
        /// <summary>
        /// Is a field, but each call to IsConnectionAlive resets it and recomputes it.
        /// </summary>
        bool isAlive = false;
        public bool IsConnectionAlive()
        {
            isAlive = false;
            try
            {
                if (notificationHandler != null && notificationHandler.WebSocket != null)
                {
                    // Reports false when there is no handler or socket, and also when reading the
                    // socket's state throws.
                    isAlive = notificationHandler.WebSocket.IsAlive;
                }
            }
            catch (Exception)
            {
                isAlive = false;
            }
            return isAlive;
        }
        /// <summary>
        /// This routine gets called when the websocket raises close event
        /// and raises the connection closed event while subscribed
        /// </summary>
        private void HandleClosedEvent(object sender, CloseEventArgs e)
        {
            if (isSubscribed)
            {
                RaiseConnectionClosedEvent();
            }
        }
        /// <summary>
        /// Error event handler
        /// </summary>
        private void HandleErrorEvent(object sender, ErrorEventArgs e)
        {
        }


        /// <summary>
        /// This routine is the event handler for notifications event received from websocket
        /// Based on notification type the method mdoifies the current status
        /// </summary>
        private void NotificationReceived(INotificationData data)
        {
            try
            {
                // Compares exact runtime types, so only the four NotificationData types registered
                // in InitializeNotificationHandler can match a branch.
                if (data.GetType() == typeof(NotificationData<PresenceEventUserPresence>))
                {
                    string presence = ((NotificationData<PresenceEventUserPresence>)data).EventBody.PresenceDefinition.SystemPresence;
                    RaisePresenceEvent(presence);
                }
                else if (data.GetType() == typeof(NotificationData<CallConversation>))
                {
                    NotificationData<CallConversation> callConversation = ((NotificationData<CallConversation>)data);
                    var usersApi = new UsersApi();
                    // Makes a REST call on every conversation notification to learn which
                    // participant is the current user.
                    var result = usersApi.GetUsersMe();
                    string userId = result.Id;
                    // Checks every participant, so one notification that lists the user more than
                    // once can raise several presence events.
                    for (int i = 0; i < callConversation.EventBody.Participants.Count; i++)
                    {

                        if (callConversation.EventBody.Participants[i].User != null)
                        {
                            if (userId.Equals(callConversation.EventBody.Participants[i].User.Id))
                            {

                                if (callConversation.EventBody.Participants[i].Direction == CallMediaParticipant.DirectionEnum.Inbound)
                                {

                                    // For inbound calls, Alerting maps to busy and Connected maps
                                    // to on call. Disconnected or Terminated instead re-reads the
                                    // server presence.
                                    if (callConversation.EventBody.Participants[i].State == CallMediaParticipant.StateEnum.Alerting)
                                    {
                                        RaisePresenceEvent(StringResources.BusyPresence());
                                    }
                                    else if (callConversation.EventBody.Participants[i].State == CallMediaParticipant.StateEnum.Connected)
                                    {
                                        RaisePresenceEvent(StringResources.OnCallPresence());
                                    }
                                    else if (callConversation.EventBody.Participants[i].State == CallMediaParticipant.StateEnum.Disconnected || callConversation.EventBody.Participants[i].State == CallMediaParticipant.StateEnum.Terminated)
                                    {
                                        // Raises an empty string when the presence lookup fails,
                                        // because GetCurrentUserPresence returns an empty string
                                        // on any error.
                                        RaisePresenceEvent(GetCurrentUserPresence());
                                    }
                                }
                                else if (callConversation.EventBody.Participants[i].Direction == CallMediaParticipant.DirectionEnum.Outbound)
                                {
                                    // Outbound calls have no alerting case. Only Connected,
                                    // Disconnected and Terminated change presence.
                                    if (callConversation.EventBody.Participants[i].State == CallMediaParticipant.StateEnum.Connected)
                                    {
                                        RaisePresenceEvent(StringResources.OnCallPresence());
                                    }
                                    else if (callConversation.EventBody.Participants[i].State == CallMediaParticipant.StateEnum.Disconnected || callConversation.EventBody.Participants[i].State == CallMediaParticipant.StateEnum.Terminated)
                                    {
                                        RaisePresenceEvent(GetCurrentUserPresence());
                                    }
                                }
                            }
                        }
                    }
                }
                else if (data.GetType() == typeof(NotificationData<OutOfOffice>))
                {
                    // A notification without an active value counts as out of office being off.
                    if (((NotificationData<OutOfOffice>)data).EventBody.Active == true)
                    {
                        // Reports an active out-of-office notice as the fixed offline presence.
                        // Any other notification falls back to the presence read from the server.
                        RaisePresenceEvent(StringResources.OfflinePresence());
                    }
                    else
                    {
                        RaisePresenceEvent(GetCurrentUserPresence());
                    }
                }
                else if (data.GetType() == typeof(NotificationData<UserRoutingStatusRoutingStatus>))
                {
                }
            }
            catch (Exception)
            {

            }
        }

        public void RemoveSubscriptionNotification()
        {
            try
            {
                if (notificationHandler != null)
                {
                    notificationHandler.RemoveAllSubscriptions();
                }
                // Is cleared even when no handler exists, so later websocket closes no longer
                // raise OnConnectionClosed.
                isSubscribed = false;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// This routine raises presence change event.
        /// </summary>
        private void RaisePresenceEvent(string presence)
        {
            try
            {
                if (OnPresenceChange != null)
                {
                    // The shared presence object is updated only when someone is subscribed.
                    // Without subscribers, the event is dropped and no state changes.
                    this.presence.currentPresence = presence;
                    OnPresenceChange(this, new PresenceChangeEventArgs(this.presence));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public string GetCurrentUserPresence()
        {
            try
            {
                var usersApi = new UsersApi();
                var result = usersApi.GetUsersMe();

                string userId = result.Id;

                var presenceApi = new PresenceApi();
                // Asks for the user's presence from the fixed source id in StringResources and
                // returns only its system presence value.
                var userPresence = presenceApi.GetUserPresence(userId, StringResources.PresenceSourceId());

                return userPresence.PresenceDefinition.SystemPresence;
            }
            catch (Exception)
            {
                // Any failure, whether in the user lookup, the presence call or a missing presence
                // definition, yields an empty string instead of an exception.
                return "";
            }

        }

        /// <summary>
        /// This routine raises the connection closed event, this event is raised when the websocket connection gets lost
        /// </summary>
        private void RaiseConnectionClosedEvent()
        {
            try
            {
                // Raising with no subscribers does nothing. Exceptions from a subscriber pass back
                // to HandleClosedEvent, which comes from the websocket's close event.
                if (OnConnectionClosed != null)
                {
                    OnConnectionClosed(this);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
