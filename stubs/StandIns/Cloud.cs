// Stand-in for the cloud service (not rebuilt here), on 127.0.0.1 over HTTP and a websocket, in
// the shape of the client SDK replacement in stubs/PureCloudPlatform.Client.V2. Started as
// "cloud PORT CODE [USERNAME] [NAME]": gives a token for CODE and refuses other codes, answers the
// user and the user's presence, opens notification channels and records their subscriptions.
// Topics are opaque strings to it. Typed on its console:
//   presence VALUE      the presence that the presence call answers from now on
//   push N JSON         pushes JSON as the event body into the Nth subscribed topic (from 1)
//   close               closes the notification channels
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp.Server;

namespace StandIns
{
    public class Cloud : IStandIn
    {
        private class Channel : WebSocketBehavior
        {
            public Cloud Cloud;

            protected override void OnOpen()
            {
                lock (Cloud.channels) Cloud.channels.Add(this);
                Cloud.output("cloud: channel open");
            }

            protected override void OnClose(WebSocketSharp.CloseEventArgs e)
            {
                lock (Cloud.channels) Cloud.channels.Remove(this);
                Cloud.output("cloud: channel closed");
            }

            public void Push(string data)
            {
                Send(data);
            }

            public void CloseChannel()
            {
                Sessions.CloseSession(ID);
            }
        }

        private readonly Action<string> output;
        private readonly HttpServer server;
        private readonly string code;
        private readonly string token = Guid.NewGuid().ToString("N");
        private readonly List<Channel> channels = new List<Channel>();
        private string presence = "Available";

        public readonly string UserId = Guid.NewGuid().ToString();
        public readonly string UserName;
        public readonly string Name;
        public int Port { get; private set; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port + "/"; } }
        // Topics in the order they were subscribed, and the source id of the last presence call.
        public readonly List<string> Subscriptions = new List<string>();
        public string LastPresenceSource { get; private set; }

        public Cloud(string[] args, Action<string> output)
        {
            this.output = output;
            Port = args.Length > 0 && args[0] != "0" ? int.Parse(args[0]) : Http.FreePort();
            code = args.Length > 1 ? args[1] : "code";
            UserName = args.Length > 2 ? args[2] : "agent";
            Name = args.Length > 3 ? string.Join(" ", args.Skip(3)) : "Agent";
            server = new HttpServer(IPAddress.Loopback, Port);
            server.AddWebSocketService("/channel", () => new Channel { Cloud = this });
            server.OnPost += (sender, e) => Serve("POST", e);
            server.OnGet += (sender, e) => Serve("GET", e);
            server.OnDelete += (sender, e) => Serve("DELETE", e);
            server.Start();
            output("cloud listening on " + BaseUrl);
        }

        private void Serve(string method, HttpRequestEventArgs e)
        {
            string path = e.Request.Url.AbsolutePath;
            string body = Http.Body(e.Request);
            output("cloud < " + method + " " + path);
            if (method == "POST" && path == "/oauth/token")
            {
                var form = body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "");
                string given;
                if (form.TryGetValue("code", out given) && given == code)
                    Http.Answer(e.Response, 200, JsonConvert.SerializeObject(new { access_token = token }));
                else
                    Http.Answer(e.Response, 400, "{\"error\":\"invalid_grant\"}");
                return;
            }
            if (e.Request.Headers["Authorization"] != "Bearer " + token)
            {
                Http.Answer(e.Response, 401, "{\"message\":\"authentication required\"}");
                return;
            }
            Match match;
            if (method == "GET" && path == "/api/v2/users/me")
            {
                Http.Answer(e.Response, 200, JsonConvert.SerializeObject(new { id = UserId, username = UserName, name = Name }));
            }
            else if (method == "GET" && (match = Regex.Match(path, "^/api/v2/users/([^/]+)/presences/([^/]+)$")).Success && Uri.UnescapeDataString(match.Groups[1].Value) == UserId)
            {
                LastPresenceSource = Uri.UnescapeDataString(match.Groups[2].Value);
                Http.Answer(e.Response, 200, JsonConvert.SerializeObject(new { presenceDefinition = new { systemPresence = presence } }));
            }
            else if (method == "POST" && path == "/api/v2/notifications/channels")
            {
                // Every channel gets the id "channel", so all channels share one subscription
                // list, unlike the platform, which gives each channel its own id.
                Http.Answer(e.Response, 200, JsonConvert.SerializeObject(new { id = "channel", connectUri = "ws://127.0.0.1:" + Port + "/channel" }));
            }
            else if (path == "/api/v2/notifications/channels/channel/subscriptions" && method != "GET")
            {
                lock (Subscriptions)
                {
                    if (method == "DELETE")
                        Subscriptions.Clear();
                    else
                        Subscriptions.AddRange(JArray.Parse(body).Select(t => (string)t["id"]));
                }
                Http.Answer(e.Response, 200, "{}");
            }
            else
            {
                Http.Answer(e.Response, 404, "{\"message\":\"not found\"}");
            }
        }

        // Pushes an event body into the nth subscribed topic (from 1).
        public void Push(int n, string eventBodyJson)
        {
            string topic;
            lock (Subscriptions) topic = Subscriptions[n - 1];
            string message = JsonConvert.SerializeObject(new { topicName = topic, eventBody = JToken.Parse(eventBodyJson) });
            List<Channel> open;
            lock (channels) open = channels.ToList();
            foreach (Channel channel in open)
            {
                channel.Push(message);
            }
        }

        public void Handle(string line)
        {
            string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 2 && words[0] == "presence")
            {
                presence = words[1];
            }
            else if (words.Length == 3 && words[0] == "push")
            {
                Push(int.Parse(words[1]), words[2]);
            }
            else if (words.Length == 1 && words[0] == "close")
            {
                List<Channel> open;
                lock (channels) open = channels.ToList();
                foreach (Channel channel in open)
                {
                    channel.CloseChannel();
                }
            }
            else
            {
                output("cloud: unknown command: " + line);
            }
        }

        public void Dispose()
        {
            server.Stop();
        }
    }
}
