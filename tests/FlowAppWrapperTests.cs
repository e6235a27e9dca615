using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Clifton.Core.Pipes;
using FlowAppWrapper;
using FlowAppWrapper.Tracker;
using Shared;
using Shared.Data;
using Xunit;

namespace Tests
{
    public class FlowAppWrapperTests
    {
        const string Pipe = "LorrenexConnectPipe";
        static readonly string SavePath = Database.GetLocalDatabaseSavePath();
        /// <summary>
        /// The first status the program sends once started: Available, from the FlowLight handler's
        /// source.
        /// </summary>
        static readonly string Started = ClientPipe.CreateStatusMessageString("Available", FlowLight.Handler.Source);

        /// <summary>
        /// GetField returns null for an unknown name, so a wrong field name fails here with
        /// NullReferenceException.
        /// </summary>
        static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        static string DatabaseLog() => File.ReadAllText(Path.Combine(SavePath, Database.LogFileName));

        // The trackers start last in StartFlowApp: wait until the process logged their start.
        static void WaitForTheStart()
        {
            // Waits up to 100 × 100 ms = 10 s. The file may not exist yet, so existence is checked
            // before it is read.
            for (int i = 0; i < 100 && !(File.Exists(Path.Combine(SavePath, Database.LogFileName)) && DatabaseLog().Contains("Trackers started")); i++)
                System.Threading.Thread.Sleep(100);
        }

        // FlowAppWrapper started as Program.Main starts it, with the companion; each run begins as a
        // fresh process would, with no singletons and no data.
        sealed class Run : IDisposable
        {
            public readonly BlockingCollection<string> Messages;
            public readonly FormRun<FlowAppWrapperForm> App;
            readonly Action stopListening;

            public Run(int? storedDbVersion = null)
            {
                // The singletons are cleared before the folder is deleted and before anything
                // calls GetInstance, so each run builds new ones as a fresh process would.
                typeof(TrackerManager).GetField("gTrackerManager", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                typeof(FlowLight.Handler).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                typeof(Database).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                if (Directory.Exists(SavePath)) Directory.Delete(SavePath, true);
                // The version is written into the new database before the form starts, so startup
                // finds an older version to upgrade from.
                if (storedDbVersion != null) Database.GetInstance().UpdateDbPragmaVersion(storedDbVersion.Value);

                // Listening starts before the form does, because texts arriving before the handler
                // is added are not queued.
                Messages = CompanionHost.Listen(Pipe, out stopListening);
                App = new FormRun<FlowAppWrapperForm>(() => new FlowAppWrapperForm());
                CompanionHost.WaitFor("[" + Pipe + "] connected");
                // The program's first two messages, in this order.
                Assert.Equal(ClientPipe.SkypeWindowFound, Messages.Next());
                Assert.Equal(Started, Messages.Next());
            }

            public T Get<T>(string name) => Field<T>(App.Form, name);

            public void Send(string text) => CompanionHost.Instance.Send(Pipe, text);

            /// <summary>
            /// Form methods touch controls, so they run on the form's own thread.
            /// </summary>
            public void OnUiThread(Action action) => App.Form.Invoke(action);

            public void Dispose()
            {
                App.Dispose();
                stopListening();
            }
        }

        [Fact]
        public void StartsOnceHiddenAndStartsTheFlowApp()
        {
            ProgramMethods.SecondCheckFindsTheFirst(typeof(FlowAppWrapperForm), "FlowAppWrapper.Program", "IsAlreadyRunning");

            using (var run = new Run())
            {
                var trackers = TrackerManager.GetInstance().GetTrackers();
                // The order is the same as the enabled list in the log line below.
                Assert.Equal(new[] { "Windows Activity Tracker", "User Input Tracker", "Flow Tracker" }, trackers.Select(t => t.Name));
                Assert.All(trackers, t => Assert.True(t.IsRunning));
                Assert.True(Database.GetInstance().IsConnected);
                Assert.Contains("Trackers started: No application version data available, loaded: 3, enabled: Windows Activity Tracker, User Input Tracker, Flow Tracker", DatabaseLog());
                Assert.True(run.App.Hidden());
            }
        }

        [Fact]
        public void FlowLightPresenceChangeIsSent()
        {
            using (var run = new Run())
            {
                // Pausing FlowLight alone sends Away from its source.
                run.Get<FlowLight.Handler>("gFlowHandler").Pause();
                Assert.Equal(ClientPipe.CreateStatusMessageString("Away", FlowLight.Handler.Source), run.Messages.Next());
            }
        }

        [Fact]
        public void StatusRequestAnswersTheCurrentStatus()
        {
            using (var run = new Run())
            {
                run.Send(ClientPipe.StatusRequest);
                // Both kinds of request are answered with the current status, which is still the
                // started one.
                Assert.Equal(Started, run.Messages.Next());
                run.Send(ClientPipe.CurrentPresenceStatusRequest);
                Assert.Equal(Started, run.Messages.Next());
            }
        }

        [Fact]
        public void SettingsMessageSetsSkypeAndTheBlacklist()
        {
            using (var run = new Run())
            {
                var flowLight = run.Get<FlowLight.Handler>("gFlowHandler");
                var flowTracker = run.Get<FlowTracker.Daemon>("gFlowTracker");
                // Empty entries are dropped: "a.exe,,b.exe," gives two names.
                run.Send(ClientPipe.SettingData + ";SkypeForBusinessEnabled=True;ApplicationBlacklist=a.exe,,b.exe,");
                // Its answer is awaited so that the settings message sent before it has been
                // handled.
                run.Send(ClientPipe.StatusRequest);
                run.Messages.Next();
                Assert.True(flowLight.SkypeForBusinessEnabled);
                Assert.Equal(new[] { "a.exe", "b.exe" }, Field<string[]>(flowTracker, "applicationBlacklist"));

                // False leaves the flag set, and a message without ApplicationBlacklist keeps the
                // old list.
                run.Send(ClientPipe.SettingData + ";SkypeForBusinessEnabled=False");
                run.Send(ClientPipe.StatusRequest);
                run.Messages.Next();
                Assert.True(flowLight.SkypeForBusinessEnabled);
                Assert.Equal(new[] { "a.exe", "b.exe" }, Field<string[]>(flowTracker, "applicationBlacklist"));
            }
        }

        [Fact]
        public void StopMessageEndsTheProcess()
        {
            if (Directory.Exists(SavePath)) Directory.Delete(SavePath, true);
            var messages = CompanionHost.Listen(Pipe, out Action stopListening);
            // Runs the built program as a process of its own under mono, so the stop message can
            // end a real process.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FlowAppWrapper.exe") + "\"") { UseShellExecute = false };
            using (var process = Process.Start(start))
            {
                try
                {
                    CompanionHost.WaitFor("[" + Pipe + "] connected");
                    // The first message gets 20 s, because the new process has to start up first.
                    Assert.Equal(ClientPipe.SkypeWindowFound, messages.Next(20000));
                    Assert.Equal(Started, messages.Next());
                    // The stop is sent only after the trackers have started, so shutdown follows a
                    // complete start.
                    WaitForTheStart();
                    CompanionHost.Instance.Send(Pipe, ClientPipe.StopRequest);
                    Assert.True(process.WaitForExit(20000));
                    // The stop request ends the process with exit code 1.
                    Assert.Equal(1, process.ExitCode);
                    Assert.EndsWith("Application shutdown" + Environment.NewLine, DatabaseLog());
                }
                finally
                {
                    // A process still running after a failed assertion is killed so it does not
                    // outlive the test.
                    if (!process.HasExited) process.Kill();
                    stopListening();
                }
            }
        }

        [Fact]
        public void PauseAndContinueStopAndRestartTheTrackersAndFlowLight()
        {
            using (var run = new Run())
            {
                var trackers = TrackerManager.GetInstance().GetTrackers();
                run.OnUiThread(run.App.Form.PauseFlowApp);
                Assert.All(trackers, t => Assert.False(t.IsRunning));
                Assert.Equal(ClientPipe.CreateStatusMessageString("Away", FlowLight.Handler.Source), run.Messages.Next());
                run.OnUiThread(run.App.Form.ContinueFlowApp);
                Assert.All(trackers, t => Assert.True(t.IsRunning));
                Assert.Equal(Started, run.Messages.Next());

                // PauseContinueTracker toggles: the first call stops every tracker and the second
                // starts them again.
                TrackerManager.GetInstance().PauseContinueTracker();
                Assert.All(trackers, t => Assert.False(t.IsRunning));
                TrackerManager.GetInstance().PauseContinueTracker();
                Assert.All(trackers, t => Assert.True(t.IsRunning));
                string log = DatabaseLog();
                Assert.True(log.IndexOf("Application activities paused") < log.IndexOf("Application activities continued"));
            }
        }

        [Fact]
        public void ClosingStopsEverythingAndLogsTheShutdown()
        {
            using (var run = new Run())
            {
                var trackers = TrackerManager.GetInstance().GetTrackers();
                run.OnUiThread(run.App.Form.Close);
                // Closing ends the form's message-loop thread. By then the trackers are stopped,
                // Offline is sent, the database is closed and the shutdown is logged.
                Assert.True(run.App.Ended());
                Assert.All(trackers, t => Assert.False(t.IsRunning));
                Assert.Equal(ClientPipe.CreateStatusMessageString("Offline", FlowLight.Handler.Source), run.Messages.Next());
                Assert.False(Database.GetInstance().IsConnected);
                Assert.EndsWith("Application shutdown" + Environment.NewLine, DatabaseLog());
                CompanionHost.WaitFor("[" + Pipe + "] closed");
            }
        }

        [Fact]
        public void DatabaseTablesAreUpdatedFromTheStoredVersion()
        {
            // Stored version 2: the upgrade applies versions 3 and 4 only and ends at 4.
            using (var run = new Run(storedDbVersion: 2))
            {
                string log = DatabaseLog();
                Assert.DoesNotContain("updated to version 2", log);
                Assert.Contains("Flow Tracker: database tables updated to version 3", log);
                Assert.Contains("Flow Tracker: database tables updated to version 4", log);
                Assert.Equal(4, Database.GetInstance().GetDbPragmaVersion());
            }
        }
    }
}
