using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace VBrowserLauncher.Tests
{
    /// <summary>Servidor HTTP mínimo em 127.0.0.1: caminho -> corpo (200); o resto é 404.</summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, byte[]> routes = new Dictionary<string, byte[]>();
        public readonly string BaseUrl;

        public LoopbackServer()
        {
            // The port comes from FreePort, so each server gets its own address.
            BaseUrl = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            Task.Run(Serve);
        }

        public void Add(string path, string body) { Add(path, Encoding.UTF8.GetBytes(body)); }
        /// <summary>
        /// The key gets a leading slash so it matches Request.Url.AbsolutePath.
        /// </summary>
        public void Add(string path, byte[] body) { routes["/" + path] = body; }

        /// <summary>Porta livre agora (nada escuta nela até alguém abrir).</summary>
        public static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read and released at once.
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
                // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
                try { ctx = await listener.GetContextAsync(); }
                catch { return; }
                if (!routes.TryGetValue(ctx.Request.Url.AbsolutePath, out byte[] body))
                {
                    ctx.Response.StatusCode = 404;
                    body = new byte[0];
                }
                ctx.Response.ContentLength64 = body.Length;
                // Write errors are ignored, so a client that stops reading early does not stop the
                // loop.
                try { await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length); }
                catch { }
                ctx.Response.Close();
            }
        }

        public void Dispose() { listener.Close(); }
    }
}
