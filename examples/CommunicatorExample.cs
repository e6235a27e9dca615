using System;
using CommunicatorLib;

namespace Examples
{
    // Connects to the local UC client, prints presence and call changes until Enter, disconnects.
    static class CommunicatorExample
    {
        public static void Run(string[] args)
        {
            var client = new CommunicatorClient();
            // The handler is attached before Connect, so it is already in place for any change
            // raised while connecting.
            client.OnPresenceCallStatusChange += (sender, e) =>
                Console.WriteLine("presence {0}, call {1}", e.presenceCallStatus.presenceStatus, e.presenceCallStatus.callStatus);
            bool connected = client.Connect();
            Console.WriteLine("connected: {0} ({1} {2})", connected, (int)client.responseStatusCode, client.responseDescription);
            // On failure the status code and description printed above are the only output, and
            // Disconnect is never called.
            if (!connected)
            {
                return;
            }
            Console.WriteLine("press Enter to disconnect");
            Console.ReadLine();
            client.Disconnect();
            Console.WriteLine("connection active: " + client.bConnectionActive);
        }
    }
}
