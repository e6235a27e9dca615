using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Windows.Forms;
using BelmeRa;
using Newtonsoft.Json;
using StandIns;
using Xunit;

namespace Tests
{
    public class BelmeRaTests
    {
        /// <summary>
        /// The constructor waits for this pipe's "connected" line, so the name must be the one the
        /// app opens.
        /// </summary>
        const string Pipe = "LorrenexPureConnectPipe";

        // BelmeRa started as Program.Main starts it, with the companion and a PureConnect server.
        sealed class Run : IDisposable
        {
            public readonly BlockingCollection<string> ServerLog = new BlockingCollection<string>();
            public readonly PureConnect Server;
            public readonly BlockingCollection<string> Replies;
            public readonly FormRun<BelmeRaForm> App;
            readonly Action stopListening;

            public Run()
            {
                Server = new PureConnect(new[] { "0", "alice=secret", Environment.UserName }, ServerLog.Add);
                Replies = CompanionHost.Listen(Pipe, out stopListening);
                App = new FormRun<BelmeRaForm>(() => new BelmeRaForm());
                // Commands are sent only after this line is seen, so none go out before the pipe
                // exists.
                CompanionHost.WaitFor("[" + Pipe + "] connected");
            }

            /// <summary>
            /// A string is sent as it stands so malformed JSON can be tested. Any other object is
            /// serialized first.
            /// </summary>
            public void Send(object command) =>
                CompanionHost.Instance.Send(Pipe, command as string ?? JsonConvert.SerializeObject(command));

            public LorrenexPureConnectResponse Reply() => JsonConvert.DeserializeObject<LorrenexPureConnectResponse>(Replies.Next());

            public string Presence()
            {
                var reply = Reply();
                // Every presence reply carries this flag, which separates it from connect replies.
                Assert.True(reply.bCmdCurrentPresence);
                return reply.szPresenceStatus;
            }

            public void Connect(string password = "secret", string port = null) =>
                Send(new { bCmdConnect = true, szServerName = "127.0.0.1", szPort = port ?? Server.Port.ToString(), szUsername = "alice", szPassword = password });

            // Connects and takes the first presence, sent once the user is watched.
            public void ConnectAndWatch(string firstPresence = "")
            {
                Connect();
                var reply = Reply();
                Assert.True(reply.bCmdConnect && reply.bStatusSuccess);
                Assert.Equal(firstPresence, Presence());
            }

            /// <summary>
            /// The app is disposed first, then the pipe listener, then the server.
            /// </summary>
            public void Dispose()
            {
                App.Dispose();
                stopListening();
                Server.Dispose();
            }
        }

        [Fact]
        public void StartsOnceHiddenWithThePipeConnected()
        {
            ProgramMethods.SecondCheckFindsTheFirst(typeof(BelmeRaForm), "BelmeRa.Program", "IsAnotherInstanceRunning");

            using (var run = new Run())
                Assert.True(run.App.Hidden());
        }

        [Fact]
        public void ConnectAnswersSuccessOrTheError()
        {
            using (var run = new Run())
            {
                run.Connect(password: "wrong");
                var refused = run.Reply();
                Assert.True(refused.bCmdConnect);
                Assert.False(refused.bStatusSuccess);
                Assert.Contains("incorrect", refused.szErrorMessage);

                // A port that is not a number still gets a reply, with a non-empty error.
                run.Connect(port: "not a port");
                var unreachable = run.Reply();
                Assert.False(unreachable.bStatusSuccess);
                Assert.NotEqual("", unreachable.szErrorMessage);

                // No username or password is sent. Windows authentication alone must succeed.
                run.Send(new { bCmdConnect = true, szServerName = "127.0.0.1", szPort = run.Server.Port.ToString(), bUseWindowsAuthentication = true });
                var windows = run.Reply();
                Assert.True(windows.bCmdConnect && windows.bStatusSuccess);
            }
        }

        [Fact]
        public void StatusChangesAreSentMapped()
        {
            using (var run = new Run())
            {
                run.ConnectAndWatch();
                // The expected texts are mapped presences, not raw status text. The same text maps
                // differently with the other fields, as the first two lines show.
                run.Server.Handle("status alice True False - Meeting");
                Assert.Equal("back in 30", run.Presence());
                run.Server.Handle("status alice True True dnd Meeting");
                Assert.Equal("do not disturb", run.Presence());
                run.Server.Handle("status alice True True - Gone Home");
                // "Gone Home" gives capitalised "Offline", which differs from the lowercase
                // "offline" below.
                Assert.Equal("Offline", run.Presence());
                run.Server.Handle("status alice False False - Meeting");
                Assert.Equal("offline", run.Presence());
            }
        }

        [Fact]
        public void RingingHoldsPresenceUntilTheAlertIsRemoved()
        {
            using (var run = new Run())
            {
                run.ConnectAndWatch();
                run.Server.Handle("ring alice 1001");
                Assert.Equal("on call", run.Presence());
                run.Server.Handle("status alice True False - Eating");
                // While a call rings, status changes send no presence.
                run.Replies.NothingMore();
                run.Server.Handle("removed alice 1001");
                // Removing the alert sends the presence for the last status seen, here the Eating
                // status sent while ringing.
                Assert.Equal("away", run.Presence());
            }
        }

        [Fact]
        public void GetCurrentPresenceAnswersTheMappedStatus()
        {
            using (var run = new Run())
            {
                run.ConnectAndWatch();
                run.Server.Handle("status alice True False - At Lunch");
                Assert.Equal("at lunch", run.Presence());
                run.Send(new { bCmdGetCurrentPresence = true });
                Assert.Equal("at lunch", run.Presence());
            }
        }

        [Fact]
        public void DisconnectStopsWatchingAndAConnectAfterItWorksAgain()
        {
            using (var run = new Run())
            {
                run.ConnectAndWatch();
                run.Send(new { bCmdDisconnect = true });
                // The test waits for the logout in the server log, so the status after it cannot
                // arrive while still watched.
                while (run.ServerLog.Next() != "pureconnect < LOGOUT") { }
                run.Server.Handle("status alice True False - Meeting");
                run.Replies.NothingMore();

                // The first presence after reconnecting reflects the status sent while
                // disconnected.
                run.ConnectAndWatch("back in 30");
                run.Server.Handle("status alice True False - Coaching");
                Assert.Equal("back in 15", run.Presence());
            }
        }

        [Fact]
        public void ExitClosesTheWindowAndThePipe()
        {
            using (var run = new Run())
            {
                run.Send(new { bCmdExitApp = true });
                Assert.True(run.App.Ended());
                CompanionHost.WaitFor("[" + Pipe + "] closed");
            }
        }

        [Fact]
        public void EmptyOrMalformedCommandsAreIgnored()
        {
            using (var run = new Run())
            {
                run.Send("");
                run.Send("not json {");
                run.Send("{\"bCmdConnect\": tru");
                // Malformed input gets no reply, and a later connect still works on the same pipe.
                run.Replies.NothingMore();
                run.ConnectAndWatch();
            }
        }

        [Fact]
        public void SetOutlookStatusMapsTheStatusTexts()
        {
            using (var run = new Run())
            {
                // The private field and method are found by name, so renaming either breaks this
                // test.
                object pureConnect = typeof(BelmeRaForm).GetField("_theLorrenexPureConnectInterface", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(run.App.Form);
                MethodInfo setOutlookStatus = pureConnect.GetType().GetMethod("SetOutlookStatus", BindingFlags.NonPublic | BindingFlags.Instance);
                var cases = new[]
                {
                    Tuple.Create("On Call", false, "on call"), Tuple.Create("on camera", false, "do not disturb"),
                    Tuple.Create("Occupied", false, "occupied"), Tuple.Create("Restroom", false, "away"),
                    Tuple.Create("coaching", false, "back in 15"), Tuple.Create("Break", false, "back in 30"),
                    Tuple.Create("At Lunch", false, "at lunch"), Tuple.Create("In Office", false, "in office"),
                    Tuple.Create("Offline", false, "offline"), Tuple.Create("Out of the Office", false, "out of office"),
                    Tuple.Create("Gone Home", false, "Offline"), Tuple.Create("Available", false, ""),
                    Tuple.Create("Meeting", true, "do not disturb"), Tuple.Create("gone home", true, "Offline"),
                };
                foreach (var c in cases)
                {
                    setOutlookStatus.Invoke(pureConnect, new object[] { c.Item1, c.Item2 });
                    Assert.Equal(c.Item3, run.Presence());
                }
                // An empty status sends nothing, while "Available" sends an empty presence.
                setOutlookStatus.Invoke(pureConnect, new object[] { "", false });
                run.Replies.NothingMore();
            }
        }
    }
}
