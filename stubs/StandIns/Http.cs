// Helpers of the HTTP stand-ins: a free loopback port, and reading and answering requests.
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StandIns
{
    static class Http
    {
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static string Body(WebSocketSharp.Net.HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        public static void Answer(WebSocketSharp.Net.HttpListenerResponse response, int status, string json, string description = null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            response.StatusCode = status;
            if (description != null)
                response.StatusDescription = description;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
