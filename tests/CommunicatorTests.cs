using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using CommunicatorLib;
using StandIns;
using Xunit;

namespace Tests
{
    public class CommunicatorTests
    {
        // Connect never closes its two /api answers; the real client sends none, the stand-in does,
        // so each Connect here keeps two connections: more than the default two are needed.
        static CommunicatorTests() => ServicePointManager.DefaultConnectionLimit = 100;

        static readonly string LogFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\LorrenexConnect\dbglog_communicatorlib.txt";

        static BlockingCollection<string> Changes(CommunicatorClient client)
        {
            var changes = new BlockingCollection<string>();
            client.OnPresenceCallStatusChange += (sender, e) => changes.Add(e.presenceCallStatus.presenceStatus + "/" + e.presenceCallStatus.callStatus);
            return changes;
        }

        [Fact]
        public void ConnectRegistersOpensTheChannelAndSubscribes()
        {
            var client = new CommunicatorClient();
            Assert.False(client.Connect());
            Assert.False(client.bConnectionActive);
            Assert.Equal(HttpStatusCode.OK, client.responseStatusCode);
            Assert.Equal("", client.responseDescription);

            using (var ucClient = new UcClient(new string[0], line => { }))
            {
                Assert.True(client.Connect());
                Assert.True(client.bConnectionActive);
                string session = ucClient.Commands[0].Split(' ')[0];
                Assert.NotEqual("", session);
                Assert.Equal(new[] { session + " SubscribeEvents", session + " RequestContactPresence" }, ucClient.Commands);

                Assert.True(client.Connect());
                Assert.Equal("already connected", client.responseDescription);
                Assert.All(ucClient.Commands, command => Assert.StartsWith(session + " ", command));
                Assert.Equal(4, ucClient.Commands.Count);
                client.Disconnect();
            }
        }

        [Fact]
        public void NotificationsRaisePresenceAndCallChanges()
        {
            using (var ucClient = new UcClient(new string[0], line => { }))
            {
                var client = new CommunicatorClient();
                var changes = Changes(client);
                Assert.True(client.Connect());
                ucClient.Handle("presence 0 Busy");
                Assert.Equal("busy/idle", changes.Next());
                ucClient.Handle("presence 7 Away");
                ucClient.Handle("newcall incoming");
                ucClient.Handle("raw not json");
                ucClient.Handle("raw {\"notification\":{}}");
                changes.NothingMore();
                ucClient.Handle("callstate incoming ringing");
                Assert.Equal("busy/incomingcall", changes.Next());
                ucClient.Handle("callstate incoming open");
                Assert.Equal("busy/oncall", changes.Next());
                ucClient.Handle("callstate outgoing dialing");
                Assert.Equal("busy/oncall", changes.Next());
                ucClient.Handle("callstate outgoing closed");
                Assert.Equal("busy/idle", changes.Next());
                ucClient.Handle("signedout");
                Assert.Equal("offline/idle", changes.Next());
                client.Disconnect();
            }
        }

        [Fact]
        public void DisconnectClosesTheChannel()
        {
            using (var ucClient = new UcClient(new string[0], line => { }))
            {
                var client = new CommunicatorClient();
                Assert.True(client.Connect());
                client.Disconnect();
                for (int i = 0; i < 50 && client.bConnectionActive; i++) System.Threading.Thread.Sleep(100);
                Assert.False(client.bConnectionActive);
            }
        }

        [Fact]
        public void InitLoggingWritesTheHeaderOnceAndEachStep()
        {
            if (File.Exists(LogFile)) File.Delete(LogFile);
            var client = new CommunicatorClient();
            client.InitLogging();
            client.InitLogging();
            client.Connect();
            string[] lines = File.ReadAllLines(LogFile);
            Assert.Single(lines, line => line.StartsWith("Debug Log written by"));
            Assert.EndsWith("    Connect Entry", lines[1]);
            Assert.EndsWith("    Connect Exit: False", lines.Last());
        }
    }
}
