using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using PureCloudPlatform.Client.V2.Client;
using Resources;
using selrebexlib;
using StandIns;
using Xunit;

namespace Tests
{
    public class SelrebexTests
    {
        // A proxy on a port where nothing listens, for every address.
        sealed class DeadProxy : IWebProxy
        {
            readonly Uri address;
            /// <summary>
            /// Calls through this proxy go to a loopback port where nothing listens, so every
            /// connect is refused.
            /// </summary>
            public DeadProxy(int port) { address = new Uri("http://127.0.0.1:" + port + "/"); }
            public ICredentials Credentials { get; set; }
            public Uri GetProxy(Uri destination) => address;
            public bool IsBypassed(Uri host) => false;
        }

        const string Code = "the-code";

        // The cloud stand-in and a client pointed at it; the SDK's default configuration is reset.
        sealed class Run : IDisposable
        {
            /// <summary>
            /// The arguments include the code the cloud accepts. Tokens for any other code are
            /// refused.
            /// </summary>
            public readonly Cloud Cloud = new Cloud(new[] { "0", Code, "agent", "Agent Smith" }, line => { });
            public readonly SelrebexClient Client = new SelrebexClient();
            public readonly BlockingCollection<string> Presences = new BlockingCollection<string>();
            public readonly BlockingCollection<object> Closed = new BlockingCollection<object>();

            public Run(bool signIn = true)
            {
                // Configuration.Default is static SDK state. It is reset here and on Dispose so
                // one test's token or base URL does not carry into the next.
                Configuration.Default = new Configuration();
                Client.AssignApiBaseUrl(Cloud.BaseUrl);
                Client.OnPresenceChange += (sender, e) => Presences.Add(e.presenceStatus.currentPresence);
                Client.OnConnectionClosed += sender => Closed.Add(sender);
                if (signIn)
                    Client.AssignAccessToken(Client.GetAccessToken(Code));
            }

            public void Subscribe()
            {
                Assert.True(Client.InitializeNotificationHandler());
                Cloud.Handle("presence Available");
            }

            /// <summary>
            /// Pushes a conversation with one participant, by default the signed-in user. Another
            /// user's call must be ignored.
            /// </summary>
            public void Call(string direction, string state, string userId = null) =>
                Cloud.Push(2, "{\"participants\":[{\"user\":{\"id\":\"" + (userId ?? Cloud.UserId) + "\"},\"direction\":\"" + direction + "\",\"state\":\"" + state + "\"}]}");

            public void Dispose()
            {
                Cloud.Dispose();
                Configuration.Default = new Configuration();
            }
        }

        [Fact]
        public void TokenAndSettingsTakeEffectOnLaterCalls()
        {
            using (var run = new Run(signIn: false))
            {
                // A refused code gives an empty token instead of an exception.
                Assert.Equal("", run.Client.GetAccessToken("another code"));
                string token = run.Client.GetAccessToken(Code);
                Assert.NotEqual("", token);
                // Without an assigned token the presence call fails and returns empty.
                Assert.Equal("", run.Client.GetCurrentUserPresence());
                run.Client.AssignAccessToken(token);
                Assert.Equal("Available", run.Client.GetCurrentUserPresence());

                Assert.Throws<UriFormatException>(() => run.Client.AssignApiBaseUrl("not/absolute"));

                // Takes a free port and releases it, so nothing listens there while the proxy is
                // in use.
                var closedPort = new TcpListener(IPAddress.Loopback, 0);
                closedPort.Start();
                int port = ((IPEndPoint)closedPort.LocalEndpoint).Port;
                closedPort.Stop();
                run.Client.AssignProxy(new DeadProxy(port));
                Assert.Equal("", run.Client.GetCurrentUserPresence());
                // A null proxy still fails, and only a WebProxy with no address reaches the cloud
                // again.
                run.Client.AssignProxy(null);
                Assert.Equal("", run.Client.GetCurrentUserPresence());
                run.Client.AssignProxy(new WebProxy());
                Assert.Equal("Available", run.Client.GetCurrentUserPresence());

                // This listener accepts connections but never answers, so only the timeout can end
                // the call.
                var silent = new TcpListener(IPAddress.Loopback, 0);
                silent.Start();
                try
                {
                    run.Client.AssignApiBaseUrl("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/");
                    // With the timeout lowered, the token call against the silent listener must
                    // give up within 5 s.
                    run.Client.SetConnectionTimeOut(300);
                    var clock = Stopwatch.StartNew();
                    Assert.Equal("", run.Client.GetAccessToken(Code));
                    Assert.True(clock.ElapsedMilliseconds < 5000);
                }
                finally { silent.Stop(); }
            }
        }

        [Fact]
        public void NotificationHandlerSubscribesTheUsersFourTopics()
        {
            using (var run = new Run())
            {
                run.Subscribe();
                // Subscribing also loads the user's display name.
                Assert.Equal("Agent Smith", run.Client.userDisplayName);
                string prefix = StringResources.TopicPrefix() + run.Cloud.UserId;
                // Four topics under the user's prefix, in this order.
                Assert.Equal(new[]
                {
                    prefix + StringResources.PresenceTopicSuffix(), prefix + StringResources.ConversationTopicSuffix(),
                    prefix + StringResources.RoutingStatusTopicSuffix(), prefix + StringResources.OutOfOfficeTopicSuffix(),
                }, run.Cloud.Subscriptions);
            }
            // Without a token, initializing throws instead of returning false.
            using (var refused = new Run(signIn: false))
                Assert.ThrowsAny<Exception>(() => refused.Client.InitializeNotificationHandler());
        }

        [Fact]
        public void NotificationsRaisePresenceChanges()
        {
            using (var run = new Run())
            {
                run.Subscribe();
                run.Cloud.Push(1, "{\"presenceDefinition\":{\"systemPresence\":\"Meal\"}}");
                Assert.Equal("Meal", run.Presences.Next());

                // Inbound alerting reads as busy and connected as on call. Disconnected and
                // terminated both fall back to the cloud's presence, Available.
                run.Call("inbound", "alerting");
                Assert.Equal(StringResources.BusyPresence(), run.Presences.Next());
                run.Call("inbound", "connected");
                Assert.Equal(StringResources.OnCallPresence(), run.Presences.Next());
                run.Call("inbound", "disconnected");
                Assert.Equal("Available", run.Presences.Next());
                run.Call("inbound", "terminated");
                Assert.Equal("Available", run.Presences.Next());

                // Outbound alerting raises nothing, and only connected does.
                run.Call("outbound", "alerting");
                run.Call("outbound", "connected");
                Assert.Equal(StringResources.OnCallPresence(), run.Presences.Next());
                run.Call("outbound", "terminated");
                Assert.Equal("Available", run.Presences.Next());
                run.Call("inbound", "alerting", userId: "someone else");
                run.Presences.NothingMore();

                // Active out-of-office reads as offline. When it ends, the presence is read again
                // from the cloud, which is now Busy.
                run.Cloud.Push(4, "{\"active\":true}");
                Assert.Equal(StringResources.OfflinePresence(), run.Presences.Next());
                run.Cloud.Handle("presence Busy");
                run.Cloud.Push(4, "{\"active\":false}");
                Assert.Equal("Busy", run.Presences.Next());
                // A routing status change raises no presence.
                run.Cloud.Push(3, "{\"status\":\"IDLE\"}");
                run.Presences.NothingMore();
            }
        }

        [Fact]
        public void ConnectionClosedIsRaisedOnlyWhileSubscribed()
        {
            using (var run = new Run())
            {
                // The connection counts as alive only while subscribed.
                Assert.False(run.Client.IsConnectionAlive());
                run.Subscribe();
                Assert.True(run.Client.IsConnectionAlive());
                run.Cloud.Handle("close");
                // The client itself is the sender of the closed event.
                Assert.Same(run.Client, run.Closed.Next());
                Assert.False(run.Client.IsConnectionAlive());

                run.Subscribe();
                // Removing clears the subscriptions at the cloud, and a later close raises
                // nothing.
                run.Client.RemoveSubscriptionNotification();
                Assert.Empty(run.Cloud.Subscriptions);
                run.Cloud.Handle("close");
                run.Closed.NothingMore(1000);
            }
        }

        [Fact]
        public void CurrentPresenceIsReadForTheCodesSource()
        {
            using (var run = new Run())
            {
                run.Cloud.Handle("presence Away");
                Assert.Equal("Away", run.Client.GetCurrentUserPresence());
                // Presence is requested for the source id given in the resources.
                Assert.Equal(StringResources.PresenceSourceId(), run.Cloud.LastPresenceSource);
                // A token the cloud does not know gives an empty presence.
                run.Client.AssignAccessToken("stale token");
                Assert.Equal("", run.Client.GetCurrentUserPresence());
            }
        }
    }
}
