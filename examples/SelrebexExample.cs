using System;
using selrebexlib;

namespace Examples
{
    // Signs in to the cloud service with an authorization code, subscribes to the user's
    // notifications and prints presence changes until Enter is pressed.
    static class SelrebexExample
    {
        public static void Run(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Examples.exe selrebex BASE_URL AUTHORIZATION_CODE");
                return;
            }
            var client = new SelrebexClient();
            client.AssignApiBaseUrl(args[0]);
            client.SetConnectionTimeOut(10000);
            string token = client.GetAccessToken(args[1]);
            // An empty token is the only refusal signal checked here. Nothing after this point
            // runs without a token.
            if (token == "")
            {
                Console.WriteLine("the code was refused");
                return;
            }
            // The token is assigned before the handlers and the subscription, because those calls
            // go to the service as this user.
            client.AssignAccessToken(token);
            client.OnPresenceChange += (sender, e) => Console.WriteLine("presence changed: " + e.presenceStatus.currentPresence);
            client.OnConnectionClosed += sender => Console.WriteLine("connection closed");
            // Handlers are attached before the subscription starts, so the first notifications
            // already reach them.
            client.InitializeNotificationHandler();
            Console.WriteLine("signed in as {0}; presence {1}; channel alive: {2}", client.userDisplayName, client.GetCurrentUserPresence(), client.IsConnectionAlive());
            Console.WriteLine("press Enter to unsubscribe");
            Console.ReadLine();
            // Removing the subscription is the only cleanup done on exit.
            client.RemoveSubscriptionNotification();
        }
    }
}
