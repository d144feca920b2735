// Stand-in for the restaurant panel's web API, which SyncService reads and which can't be had here.
// HttpListener on 127.0.0.1 at a free port; only what SyncService calls: HEAD / and the three lists,
// each served from <last path segment>.json in the folder the caller hands in, 401 without a Cookie.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ZenleVo.Stubs
{
    public sealed class PanelApiStub : IDisposable
    {
        private static readonly string[] Lists = { "/api/orders", "/api/menu/products", "/api/customers" };
        private readonly string _dataFolder;
        private readonly int _port;
        private HttpListener? _listener;

        public PanelApiStub(string dataFolder)
        {
            _dataFolder = dataFolder;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Start();
        }

        public string Address => $"http://127.0.0.1:{_port}/";

        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(Address);
            _listener.Start();
            _ = ServeAsync(_listener);
        }

        public void Stop()
        {
            _listener?.Close();
            _listener = null;
        }

        public void Dispose() => Stop();

        private async Task ServeAsync(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                Answer(context.Request, context.Response);
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = request.Url!.AbsolutePath;
            var file = Path.Combine(_dataFolder, path.Substring(path.LastIndexOf('/') + 1) + ".json");
            if (request.HttpMethod == "HEAD" && path == "/")
                response.StatusCode = 200;
            else if (request.HttpMethod != "GET" || Array.IndexOf(Lists, path) < 0 || !File.Exists(file))
                response.StatusCode = 404;
            else if (string.IsNullOrEmpty(request.Headers["Cookie"]))
                response.StatusCode = 401;
            else
            {
                var body = File.ReadAllBytes(file);
                response.ContentType = "application/json";
                response.OutputStream.Write(body, 0, body.Length);
            }
            response.Close();
        }
    }
}
