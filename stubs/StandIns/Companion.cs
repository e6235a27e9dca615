// Stand-in for the Lorrenex Connect companion app (a host program): serves the pipes that BelmeRa
// and FlowAppWrapper connect to, prints each string that arrives, and sends each typed line to the
// helpers connected at that time.
using System;
using System.Collections.Generic;
using Clifton.Core.Pipes;

namespace StandIns
{
    public class Companion : IStandIn
    {
        public static readonly string[] PipeNames = { "LorrenexPureConnectPipe", "LorrenexConnectPipe" };

        private readonly Action<string> output;
        private readonly Dictionary<string, ServerPipe> pipes = new Dictionary<string, ServerPipe>();
        private readonly HashSet<ServerPipe> connected = new HashSet<ServerPipe>();
        private bool disposed;

        // Each string that arrives, with the name of its pipe.
        public event Action<string, string> Received;

        public Companion(Action<string> output)
        {
            this.output = output;
            foreach (string name in PipeNames)
            {
                Serve(name);
            }
        }

        // One helper a pipe at a time; when it goes away the pipe waits for the next.
        private void Serve(string name)
        {
            lock (pipes)
            {
                if (disposed)
                {
                    return;
                }
                ServerPipe pipe;
                try
                {
                    pipe = new ServerPipe(name, Connected);
                }
                catch (System.IO.IOException e)
                {
                    // The pipe that just closed may still hold the name for a moment.
                    output("[" + name + "] cannot serve yet: " + e.Message);
                    new System.Threading.Thread(() => { System.Threading.Thread.Sleep(200); Serve(name); }) { IsBackground = true }.Start();
                    return;
                }
                void Connected(ServerPipe p)
                {
                    lock (pipes) connected.Add(p);
                    output("[" + name + "] connected");
                    p.StartStringReaderAsync();
                }
                pipe.DataReceived += (sender, e) =>
                {
                    output("[" + name + "] " + e.String);
                    Received?.Invoke(name, e.String);
                };
                pipe.PipeClosed += (sender, e) =>
                {
                    output("[" + name + "] closed");
                    lock (pipes) connected.Remove(pipe);
                    pipe.Close();
                    Serve(name);
                };
                pipes[name] = pipe;
            }
        }

        public void Handle(string line)
        {
            List<ServerPipe> targets;
            lock (pipes) targets = new List<ServerPipe>(connected);
            foreach (ServerPipe pipe in targets)
            {
                pipe.WriteString(line);
            }
        }

        // Sends to the helper on one pipe only.
        public void Send(string pipeName, string text)
        {
            lock (pipes) pipes[pipeName].WriteString(text);
        }

        public void Dispose()
        {
            lock (pipes)
            {
                disposed = true;
                foreach (ServerPipe pipe in pipes.Values)
                {
                    pipe.Close();
                }
            }
        }
    }
}
