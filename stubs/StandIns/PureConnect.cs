// Stand-in for the PureConnect server (not rebuilt here): listens on loopback and speaks the line
// protocol of the IceLib replacement. Started as "pureconnect PORT USER=PASSWORD…": logs in the
// users it was started with (Windows sign-in by account name), refuses others, and pushes what is
// typed on its console:
//   status USER LOGGEDIN ONPHONE FLAGS TEXT…   (FLAGS: "-" or a comma list such as dnd,acd)
//   ring USER ID  |  removed USER ID
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIns
{
    public class PureConnect : IStandIn
    {
        private readonly Action<string> output;
        private readonly TcpListener listener;
        private readonly Dictionary<string, string> passwords = new Dictionary<string, string>();
        private readonly Dictionary<string, string> statuses = new Dictionary<string, string>();
        private readonly List<KeyValuePair<string, StreamWriter>> sessions = new List<KeyValuePair<string, StreamWriter>>();

        public int Port { get; private set; }

        public PureConnect(string[] args, Action<string> output)
        {
            this.output = output;
            foreach (string user in args.Skip(1))
            {
                string[] parts = user.Split(new[] { '=' }, 2);
                passwords[parts[0]] = parts.Length > 1 ? parts[1] : "";
                statuses[parts[0]] = string.Join("\t", "STATUS", parts[0], "True", "False", "-", "Available");
            }
            listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            output("pureconnect listening on 127.0.0.1:" + Port);
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient client)
        {
            var reader = new StreamReader(client.GetStream(), new UTF8Encoding(false));
            var writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
            string user = null;
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    output("pureconnect < " + (line.StartsWith("LOGIN\tic") ? string.Join("\t", line.Split('\t').Take(3)) : line));
                    string[] fields = line.Split('\t');
                    if (fields[0] == "LOGIN" && user == null)
                    {
                        string password;
                        bool known = fields.Length > 2 && passwords.TryGetValue(fields[2], out password)
                            && (fields[1] == "windows" || (fields.Length > 3 && fields[3] == password));
                        if (!known)
                        {
                            Write(writer, "ERROR\tThe user name or password is incorrect.");
                            break;
                        }
                        user = fields[2];
                        Write(writer, "OK\t" + user);
                        lock (sessions) sessions.Add(new KeyValuePair<string, StreamWriter>(user, writer));
                    }
                    else if (fields[0] == "WATCH" && fields.Length > 1 && statuses.ContainsKey(fields[1]))
                    {
                        Write(writer, statuses[fields[1]]);
                    }
                    else if (fields[0] == "LOGOUT")
                    {
                        break;
                    }
                }
            }
            catch (IOException) { }
            lock (sessions) sessions.RemoveAll(s => s.Value == writer);
            client.Close();
        }

        private void Write(StreamWriter writer, string line)
        {
            lock (writer) writer.WriteLine(line);
            output("pureconnect > " + line);
        }

        // Sends a line to every session of the user.
        private void Push(string user, string line)
        {
            List<StreamWriter> targets;
            lock (sessions) targets = sessions.Where(s => s.Key == user).Select(s => s.Value).ToList();
            foreach (StreamWriter writer in targets)
            {
                try { Write(writer, line); } catch (IOException) { } catch (ObjectDisposedException) { }
            }
        }

        public void Handle(string line)
        {
            string[] words = line.Split(new[] { ' ' }, 6, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length >= 5 && words[0] == "status" && statuses.ContainsKey(words[1]))
            {
                statuses[words[1]] = string.Join("\t", "STATUS", words[1], bool.Parse(words[2]), bool.Parse(words[3]), words[4], words.Length > 5 ? words[5] : "");
                Push(words[1], statuses[words[1]]);
            }
            else if (words.Length == 3 && (words[0] == "ring" || words[0] == "removed"))
            {
                Push(words[1], string.Join("\t", "ALERT", words[0] == "ring" ? "Ringing" : "AlertRemoved", words[2]));
            }
            else
            {
                output("pureconnect: unknown command: " + line);
            }
        }

        public void Dispose()
        {
            listener.Stop();
            lock (sessions)
            {
                foreach (var session in sessions)
                {
                    try { session.Value.BaseStream.Close(); } catch (IOException) { }
                }
            }
        }
    }
}
