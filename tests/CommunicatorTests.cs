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
        /// <summary>
        /// The logging test deletes this file before it starts, so its header check counts only
        /// lines written by that test.
        /// </summary>
        static readonly string LogFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\LorrenexConnect\dbglog_communicatorlib.txt";

        /// <summary>
        /// Subscribes before any Connect so no change raised while connecting is missed. Each
        /// change is queued as "presence/call" in lower case, e.g. "busy/idle" after a Busy
        /// presence.
        /// </summary>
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
            var changes = Changes(client);
            // With no client to talk to, Connect fails but leaves the status at OK and the
            // description empty. The failure shows only in the return value and bConnectionActive.
            Assert.False(client.Connect());
            Assert.False(client.bConnectionActive);
            Assert.Equal(HttpStatusCode.OK, client.responseStatusCode);
            Assert.Equal("", client.responseDescription);

            using (var ucClient = new UcClient(new string[0], line => { }))
            {
                Assert.True(client.Connect());
                Assert.True(client.bConnectionActive);
                // Every command is sent as "<session> <name>", so the session is the first word of
                // the first command.
                string session = ucClient.Commands[0].Split(' ')[0];
                Assert.NotEqual("", session);
                Assert.Equal(new[] { session + " SubscribeEvents", session + " RequestContactPresence" }, ucClient.Commands);

                // A repeated Connect reports "already connected" yet still sends two more
                // commands, all on the same session, for four in total.
                Assert.True(client.Connect());
                Assert.Equal("already connected", client.responseDescription);
                Assert.All(ucClient.Commands, command => Assert.StartsWith(session + " ", command));
                Assert.Equal(4, ucClient.Commands.Count);
                ucClient.Handle("presence 0 Busy");
                Assert.Equal("busy/idle", changes.Next());
                // Only the one change arrived, so the repeated Connect raised none of its own.
                changes.NothingMore();
            }

            // The client restarted: the next Connect gets a new session and opens its channel.
            var log = new BlockingCollection<string>();
            using (var restarted = new UcClient(new string[0], log.Add))
            {
                Assert.True(client.Connect());
                string session = restarted.Commands[0].Split(' ')[0];
                // Lines for earlier sessions may come first, so lines are skipped until this
                // session's channel is open.
                while (log.Next() != "ucclient: channel open for session " + session) { }

                // As the real client, it answers no command: each request times out (30 s).
                restarted.Handle("silent");
                // Connect after Disconnect succeeds again on the same client. Four commands in all
                // means two per Connect.
                client.Disconnect();
                Assert.True(client.Connect());
                Assert.True(client.bConnectionActive);
                Assert.Equal(4, restarted.Commands.Count);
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
                // Disconnect may end the connection later than it returns, so this polls up to 50
                // × 100 ms = 5 s before asserting.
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
            // The second call must not write the header again.
            client.InitLogging();
            client.Connect();
            string[] lines = File.ReadAllLines(LogFile);
            Assert.Single(lines, line => line.StartsWith("Debug Log written by"));
            // Connect Entry comes right after the header, so InitLogging writes nothing but the
            // header.
            Assert.EndsWith("    Connect Entry", lines[1]);
            // No client is listening, so Connect fails and the log ends with its exit line.
            Assert.EndsWith("    Connect Exit: False", lines.Last());
        }
    }
}
