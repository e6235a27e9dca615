// Replacement for the PureConnect client SDK's connection types (outside code, not served), written
// from BelmeRa's calls. A Session talks to the server over TCP in tab-separated lines:
//   client: LOGIN ic <user> <password> | LOGIN windows <account> | WATCH <user> | LOGOUT
//   server: OK <user id> | ERROR <message> | STATUS <user> <logged in> <on phone> <flags> <text>
//           | ALERT <Ringing|AlertRemoved> <interaction id>
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PELMEDEX.IceLib.Connection
{
    public enum ConnectionState
    {
        None,
        Attempting,
        Up,
        Down
    }

    public class SessionSettings
    {
    }

    public class HostEndpoint
    {
        public HostEndpoint(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public string Host { get; private set; }
        public int Port { get; private set; }
    }

    public class HostSettings
    {
        public HostEndpoint HostEndpoint { get; set; }
    }

    public abstract class AuthSettings
    {
        internal abstract string LoginLine();
    }

    public class ICAuthSettings : AuthSettings
    {
        private readonly string userId;
        private readonly string password;

        public ICAuthSettings(string userId, string password)
        {
            this.userId = userId;
            this.password = password;
        }

        internal override string LoginLine()
        {
            return "LOGIN\tic\t" + userId + "\t" + password;
        }
    }

    // Signs in as the account this process runs under.
    public class WindowsAuthSettings : AuthSettings
    {
        internal override string LoginLine()
        {
            return "LOGIN\twindows\t" + Environment.UserName;
        }
    }

    public abstract class StationSettings
    {
    }

    public class StationlessSettings : StationSettings
    {
    }

    public class Session
    {
        private TcpClient client;
        private StreamWriter writer;
        private readonly object writeLock = new object();

        public ConnectionState ConnectionState { get; private set; }
        public string UserId { get; private set; }

        // Lines the server pushes, split into their fields, for the managers bound to this session.
        internal event Action<string[]> MessageReceived;

        public Session()
        {
            ConnectionState = ConnectionState.None;
            UserId = "";
        }

        public void ConnectAsync(SessionSettings sessionSettings, HostSettings hostSettings, AuthSettings authSettings, StationSettings stationSettings, AsyncCompletedEventHandler completedCallback, object userState)
        {
            ConnectionState = ConnectionState.Attempting;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Exception error = null;
                try
                {
                    Connect(hostSettings.HostEndpoint, authSettings);
                }
                catch (Exception e)
                {
                    error = e;
                    ConnectionState = ConnectionState.Down;
                }
                completedCallback?.Invoke(this, new AsyncCompletedEventArgs(error, false, userState));
            });
        }

        private void Connect(HostEndpoint endpoint, AuthSettings authSettings)
        {
            var tcp = new TcpClient();
            try
            {
                tcp.Connect(endpoint.Host, endpoint.Port);
                var reader = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
                var tcpWriter = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
                tcpWriter.WriteLine(authSettings.LoginLine());
                string[] answer = (reader.ReadLine() ?? "ERROR\tThe server closed the connection").Split('\t');
                if (answer[0] != "OK")
                {
                    throw new IOException(answer.Length > 1 ? answer[1] : "Login refused");
                }
                client = tcp;
                writer = tcpWriter;
                UserId = answer[1];
                ConnectionState = ConnectionState.Up;
                new Thread(() => ReadMessages(tcp, reader)) { IsBackground = true, Name = "IceLib session" }.Start();
            }
            catch
            {
                tcp.Close();
                throw;
            }
        }

        private void ReadMessages(TcpClient tcp, StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    MessageReceived?.Invoke(line.Split('\t'));
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            if (client == tcp)
            {
                ConnectionState = ConnectionState.Down;
            }
        }

        internal void Send(string line)
        {
            lock (writeLock)
            {
                writer?.WriteLine(line);
            }
        }

        public void Disconnect()
        {
            TcpClient tcp = client;
            client = null;
            if (tcp != null)
            {
                try
                {
                    Send("LOGOUT");
                }
                catch (IOException) { }
                tcp.Close();
            }
            writer = null;
            UserId = "";
            ConnectionState = ConnectionState.Down;
        }
    }
}
