// Replacement for the outside pipe library Clifton.Core.Pipes (no registry serves it), written from
// its callers: a client and a server end of a local named pipe over System.IO.Pipes. Each string
// travels as one frame (a 4-byte length, then its UTF-8 bytes), so each WriteString arrives as one
// DataReceived. Also holds the message texts that FlowAppWrapper exchanges with the companion app.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace Clifton.Core.Pipes
{
    public class PipeEventArgs : EventArgs
    {
        public PipeEventArgs(string data)
        {
            String = data;
        }

        public string String { get; private set; }
    }

    public abstract class BasicPipe
    {
        protected PipeStream pipeStream;
        private readonly object writeLock = new object();

        public event EventHandler<PipeEventArgs> DataReceived;
        public event EventHandler<EventArgs> PipeClosed;

        // Reads frames on a thread of its own until the other end goes away.
        public void StartStringReaderAsync()
        {
            var reader = new Thread(ReadStrings) { IsBackground = true, Name = "pipe reader" };
            reader.Start();
        }

        private void ReadStrings()
        {
            try
            {
                byte[] length = new byte[4];
                while (ReadExactly(length))
                {
                    byte[] data = new byte[BitConverter.ToInt32(length, 0)];
                    if (!ReadExactly(data))
                    {
                        break;
                    }
                    DataReceived?.Invoke(this, new PipeEventArgs(Encoding.UTF8.GetString(data)));
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            PipeClosed?.Invoke(this, EventArgs.Empty);
        }

        private bool ReadExactly(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count = pipeStream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    return false;
                }
                read += count;
            }
            return true;
        }

        public void WriteString(string data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            lock (writeLock)
            {
                pipeStream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                pipeStream.Write(bytes, 0, bytes.Length);
                pipeStream.Flush();
            }
        }

        public void Close()
        {
            pipeStream.Dispose();
        }
    }

    public class ClientPipe : BasicPipe
    {
        // Messages exchanged with the companion app. FlowAppWrapper tells them apart with
        // Contains: CurrentPresenceStatusRequest holds StatusRequest and is answered alike, and no
        // other holds another.
        public const string StatusRequest = "StatusRequest";
        public const string SettingData = "SettingData";
        public const string CurrentPresenceStatusRequest = "CurrentPresenceStatusRequest";
        public const string StopRequest = "StopRequest";
        public const string SkypeWindowFound = "SkypeWindowFound";
        private const string PresenceStatus = "PresenceStatus";

        private readonly Action<ClientPipe> onConnected;
        private readonly NamedPipeClientStream clientStream;

        public ClientPipe(string pipeName, string serverName, Action<ClientPipe> onConnected)
        {
            this.onConnected = onConnected;
            clientStream = new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut);
            pipeStream = clientStream;
        }

        // Throws TimeoutException when no server answers within the time.
        public void Connect(int timeout)
        {
            clientStream.Connect(timeout);
            onConnected?.Invoke(this);
        }

        // In the shape of the settings message: "PresenceStatus;Status=Busy;Source=FlowLight".
        public static string CreateStatusMessageString(string status, string source)
        {
            return PresenceStatus + ";Status=" + status + ";Source=" + source;
        }
    }

    public class ServerPipe : BasicPipe
    {
        private readonly NamedPipeServerStream serverStream;

        // Waits for one client in the background; onConnected runs once it is there.
        public ServerPipe(string pipeName, Action<ServerPipe> onConnected)
        {
            serverStream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte);
            pipeStream = serverStream;
            var waiter = new Thread(() =>
            {
                try
                {
                    serverStream.WaitForConnection();
                }
                catch (Exception)
                {
                    return;
                }
                onConnected?.Invoke(this);
            }) { IsBackground = true, Name = "pipe server" };
            waiter.Start();
        }
    }
}
