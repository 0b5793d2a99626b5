using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace VBrowserLauncher.Tests
{
    /// <summary>Servidor HTTP mínimo em 127.0.0.1: caminho -> (status, corpo); o resto é 404.</summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, (int Status, byte[] Body)> routes = new Dictionary<string, (int, byte[])>();
        public readonly string BaseUrl;

        public LoopbackServer()
        {
            BaseUrl = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            Task.Run(Serve);
        }

        public void Add(string path, string body, int status = 200) { Add(path, Encoding.UTF8.GetBytes(body), status); }
        public void Add(string path, byte[] body, int status = 200) { routes["/" + path] = (status, body); }

        /// <summary>Porta livre agora (nada escuta nela até alguém abrir).</summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch { return; }
                var (status, body) = routes.TryGetValue(ctx.Request.Url.AbsolutePath, out var r) ? r : (404, new byte[0]);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentLength64 = body.Length;
                try { await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length); }
                catch { }
                ctx.Response.Close();
            }
        }

        public void Dispose() { listener.Close(); }
    }
}
