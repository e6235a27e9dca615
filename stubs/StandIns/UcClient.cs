// Stand-in for the local UC communicator client (a host program, not rebuilt here): HTTPS and a
// secure websocket on 127.0.0.1:5506, the port that CommunicatorLib names, with the certificate that
// .ci/setup makes for the host name it names. Started as "ucclient [PFX]":
//   POST /connect   answers a session id; a registration whose uuid already holds an open channel
//                   answers an error described "already connected"
//   GET  /api       answers every command at once, or, after "silent" is typed, never, as the
//                   real client does
//   /channel?session_id=…   the notification channel
// Typed on its console, pushed into the open channels:
//   presence ID STATUS  |  newcall DIRECTION  |  callstate DIRECTION STATE  |  signedout  |  raw TEXT
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp.Server;

namespace StandIns
{
    public class UcClient : IStandIn
    {
        public const int Port = 5506;
        public const string DefaultCertificate = "/var/lib/lorrenex-standins/ucclient.pfx";

        private class Channel : WebSocketBehavior
        {
            public UcClient Client;
            public string SessionId;

            protected override void OnOpen()
            {
                SessionId = Context.QueryString["session_id"];
                lock (Client.channels) Client.channels.Add(this);
                Client.output("ucclient: channel open for session " + SessionId);
            }

            protected override void OnClose(WebSocketSharp.CloseEventArgs e)
            {
                lock (Client.channels)
                {
                    Client.channels.Remove(this);
                    foreach (var session in Client.sessions.Where(s => s.Value == SessionId).ToList())
                        Client.sessions.Remove(session.Key);
                }
                Client.output("ucclient: channel closed for session " + SessionId);
            }

            public void Push(string data)
            {
                Send(data);
            }
        }

        private readonly Action<string> output;
        private readonly HttpServer server;
        private readonly List<Channel> channels = new List<Channel>();
        // Registration uuid -> session id, while the session's channel is open.
        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();

        // The commands that reached /api, in order, each as "SESSION_ID COMMAND".
        public readonly List<string> Commands = new List<string>();
        private bool silent;
        private readonly System.Threading.ManualResetEvent stopped = new System.Threading.ManualResetEvent(false);

        public UcClient(string[] args, Action<string> output)
        {
            this.output = output;
            server = new HttpServer(IPAddress.Loopback, Port, true);
            server.SslConfiguration.ServerCertificate = new X509Certificate2(args.Length > 0 ? args[0] : DefaultCertificate, "");
            server.AddWebSocketService("/channel", () => new Channel { Client = this });
            server.OnPost += (sender, e) => Serve(e);
            server.OnGet += (sender, e) => Serve(e);
            server.Start();
            output("ucclient listening on https://localhost.ucclient.net:" + Port + "/");
        }

        private void Serve(HttpRequestEventArgs e)
        {
            string path = e.Request.Url.AbsolutePath;
            output("ucclient < " + e.Request.HttpMethod + " " + e.Request.Url.PathAndQuery);
            if (e.Request.HttpMethod == "POST" && path == "/connect")
            {
                string uuid = (string)JObject.Parse(Http.Body(e.Request))["uuid"] ?? "";
                lock (channels)
                {
                    if (sessions.ContainsKey(uuid) && channels.Any(c => c.SessionId == sessions[uuid]))
                    {
                        Http.Answer(e.Response, 409, "{}", "already connected");
                        return;
                    }
                    sessions[uuid] = Guid.NewGuid().ToString("N");
                    Http.Answer(e.Response, 200, JsonConvert.SerializeObject(new { session_id = sessions[uuid] }));
                }
            }
            else if (e.Request.HttpMethod == "GET" && path == "/api")
            {
                lock (Commands) Commands.Add(e.Request.QueryString["session_id"] + " " + e.Request.QueryString["cmd"]);
                if (silent)
                    stopped.WaitOne();
                else
                    Http.Answer(e.Response, 200, "{}");
            }
            else
            {
                Http.Answer(e.Response, 404, "{}");
            }
        }

        private static string Notification(string name, object parameters)
        {
            return JsonConvert.SerializeObject(new { notification = new { @event = name, parameters = parameters ?? new { } } });
        }

        public void Handle(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string data;
            if (line == "silent")
            {
                silent = true;
                output("ucclient: /api commands go unanswered");
                return;
            }
            if (words.Length == 3 && words[0] == "presence")
                data = Notification("presence", new { id = words[1], PresenceStatus = words[2] });
            else if (words.Length == 2 && words[0] == "newcall")
                data = Notification("newcall", new { direction = words[1] });
            else if (words.Length == 3 && words[0] == "callstate")
                data = Notification("callstate", new { direction = words[1], state = words[2] });
            else if (words.Length == 1 && words[0] == "signedout")
                data = Notification("signedout", null);
            else if (words.Length > 1 && words[0] == "raw")
                data = line.Substring(4);
            else
            {
                output("ucclient: unknown command: " + line);
                return;
            }
            List<Channel> open;
            lock (channels) open = channels.ToList();
            foreach (Channel channel in open)
                channel.Push(data);
        }

        public void Dispose()
        {
            stopped.Set();
            server.Stop();
        }
    }
}
