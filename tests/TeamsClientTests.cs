using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Office.Uc;
using Microsoft.Win32;
using TeamsClientLib;
using Xunit;

namespace Tests
{
    public class TeamsClientTests
    {
        /// <summary>
        /// The tests set the AutoLaunch value under this key, and the client checks it along with
        /// whether a process named Teams exists.
        /// </summary>
        const string TeamsCache = @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Office\16.0\UcCache\pim_fat_ExIM_UCCapable";

        // A process named Teams: a copy of sleep under that name.
        static Process StartTeamsProcess()
        {
            // A random folder per call, so parallel runs never copy onto the same file.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // sleep is copied under the name Teams so a lookup by process name finds it.
            File.Copy("/bin/sleep", Path.Combine(dir, "Teams"));
            // It outlives any single test; each test kills it in finally.
            return Process.Start(Path.Combine(dir, "Teams"), "60");
        }

        [Fact]
        public void IsRunningNeedsTheCacheValueAndTheProcess()
        {
            var client = new TeamsClient();
            Registry.SetValue(TeamsCache, "AutoLaunch", 1);
            using (var teams = StartTeamsProcess())
            {
                try
                {
                    // A running process with AutoLaunch at 1 still reports false, and 2 is what
                    // counts as running.
                    Assert.False(client.IsRunning());
                    Registry.SetValue(TeamsCache, "AutoLaunch", 2);
                    Assert.True(client.IsRunning());
                }
                finally { teams.Kill(); teams.WaitForExit(); }
            }
            // Once the process has exited, a value of 2 on its own reports not running.
            Assert.False(client.IsRunning());
            // Reset to 0 so later tests start from not running.
            Registry.SetValue(TeamsCache, "AutoLaunch", 0);
        }

        [Fact]
        public void ConnectFailsWithoutAClientAndWithoutCom()
        {
            Registry.SetValue(TeamsCache, "AutoLaunch", 0);
            var error = Assert.Throws<Exception>(() => new TeamsClient().ConnectToTeamsClient());
            Assert.EndsWith("Teams is not running", error.Message);

            Registry.SetValue(TeamsCache, "AutoLaunch", 2);
            using (var teams = StartTeamsProcess())
            {
                try
                {
                    // With both the value and the process present, the failure comes from
                    // connecting and not from the running check, and it has no inner exception.
                    error = Assert.Throws<Exception>(() => new TeamsClient().ConnectToTeamsClient());
                    Assert.DoesNotContain("not running", error.Message);
                    Assert.Null(error.InnerException);
                }
                finally { teams.Kill(); teams.WaitForExit(); Registry.SetValue(TeamsCache, "AutoLaunch", 0); }
            }
        }

        [Fact]
        public void PresenceWithoutConnectionIsOfflineUnknown()
        {
            // No connection was made, so these are the defaults.
            var status = new TeamsClient().GetCurrentPresenceStatus();
            Assert.Equal("Offline", status.presenceAvailability);
            Assert.Equal("Unknown", status.presenceActivity);
        }

        [Fact]
        public void TriggerRaisesAwayUnknown()
        {
            var client = new TeamsClient();
            PresenceStatus raised = null;
            client.OnPresenceChange += (sender, e) => raised = e.presenceStatus;
            // The trigger puts Away in the activity and Unknown in the availability.
            client.DoTriggerPresenceChange();
            Assert.Equal("Away", raised.presenceActivity);
            Assert.Equal("Unknown", raised.presenceAvailability);
        }

        // The signed-in user's contact as the client hands it over, with the types its events list.
        sealed class Me : Contact, ContactInformationChangedEventData
        {
            public object Availability, Activity;
            public ContactInformationType[] ChangedContactInformation { get; set; }
            public object GetContactInformation(ContactInformationType type) =>
                type == ContactInformationType.ucPresenceAvailability ? Availability : type == ContactInformationType.ucPresenceActivity ? Activity : "";
            public event ContactInformationChangedEventHandler OnContactInformationChanged { add { } remove { } }
        }

        [Fact]
        public void ContactChangesUpdateWhatChangedAndKeepTheRest()
        {
            var client = new TeamsClient();
            var me = new Me { Availability = ContactAvailability.Busy, Activity = "In a call" };
            // The private field and handler are reached by name, so renaming either breaks this
            // test.
            typeof(TeamsClient).GetField("contactMe", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(client, me);
            MethodInfo changed = typeof(TeamsClient).GetMethod("contactMe_ContactInformationChanged", BindingFlags.NonPublic | BindingFlags.Instance);
            PresenceStatus raised = null;
            client.OnPresenceChange += (sender, e) => raised = e.presenceStatus;
            // The same object is passed as both the sender and the event data.
            Action<ContactInformationType[]> change = types => { me.ChangedContactInformation = types; changed.Invoke(client, new object[] { me, me }); };

            change(new[] { ContactInformationType.ucPresenceAvailability, ContactInformationType.ucPresenceActivity });
            // The numeric field holds the enum's integer, and the text field holds its name.
            Assert.Equal((int)ContactAvailability.Busy, raised.nPresenceAvailability);
            Assert.Equal("Busy", raised.presenceAvailability);
            Assert.Equal("In a call", raised.presenceActivity);

            me.Activity = "Lunch";
            // Only activity is listed as changed, so availability keeps the earlier Busy.
            change(new[] { ContactInformationType.ucPresenceActivity });
            Assert.Equal("Busy", raised.presenceAvailability);
            Assert.Equal("Lunch", raised.presenceActivity);

            me.Availability = ContactAvailability.Away;
            change(new[] { ContactInformationType.ucPresenceAvailability });
            Assert.Equal("Away", raised.presenceAvailability);
            Assert.Equal("Lunch", raised.presenceActivity);
        }

        [Fact]
        public void InitLoggingMakesTheLogFile()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\TeamsPresence\\Logs";
            // The folder is deleted first so the test shows that InitLogging creates it, not just
            // the file.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            new TeamsClient().InitLogging();
            Assert.True(File.Exists(folder + "\\TeamsPresenceMonitor.log"));
        }
    }
}
