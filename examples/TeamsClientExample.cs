using System;
using TeamsClientLib;

namespace Examples
{
    // Checks for a running Lync / Teams client, tries to connect, and prints the user's presence.
    static class TeamsClientExample
    {
        public static void Run(string[] args)
        {
            var client = new TeamsClient();
            client.OnPresenceChange += (sender, e) =>
                Console.WriteLine("presence changed: {0} / {1}", e.presenceStatus.presenceAvailability, e.presenceStatus.presenceActivity);
            Console.WriteLine("client running: " + client.IsRunning());
            // Connecting may throw. The failure is printed and the example goes on to read
            // presence anyway.
            try
            {
                Console.WriteLine("connected: " + client.ConnectToTeamsClient());
            }
            catch (Exception ex)
            {
                Console.WriteLine("connect failed: " + ex.Message);
            }
            // This runs whether or not the connect attempt succeeded or threw.
            var status = client.GetCurrentPresenceStatus();
            Console.WriteLine("presence: {0} / {1}", status.presenceAvailability, status.presenceActivity);
            client.DoTriggerPresenceChange();
        }
    }
}
