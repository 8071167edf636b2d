// Stand-in for the maker's update server: serves the firmware version document (a JSON object keyed
// by device name, each entry with version and release_date) over HTTP on 127.0.0.1. Started by hand
// it serves versions.json beside the program on the port given (default 8089) until stopped.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DRADARIO.Stubs
{
    public sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly byte[] _document;

        public string Url { get; }

        public UpdateServer(int port, string document)
        {
            _document = Encoding.UTF8.GetBytes(document);
            Url = $"http://127.0.0.1:{port}/app-version";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        // Every path gets the document.
        private void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext context;
            try { context = _listener.EndGetContext(ar); }
            catch (Exception) { return; } // stopped
            _listener.BeginGetContext(OnRequest, null);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(_document, 0, _document.Length);
            context.Response.Close();
        }

        public void Dispose() => _listener.Close();

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8089;
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "versions.json");
            using (var server = new UpdateServer(port, File.ReadAllText(data)))
            {
                Console.WriteLine($"Serving {data} at {server.Url}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
