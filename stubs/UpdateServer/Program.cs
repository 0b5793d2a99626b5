// Substituto do servidor de updates (stand-in): publica launcher.json e o instalador em http://localhost:<porta>/.
// Uso: dotnet run --project stubs/UpdateServer -- <instalador> <versão> [porta]
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace VBrowserLauncher.Stubs
{
    internal static class UpdateServer
    {
        private static void Main(string[] args)
        {
            string setupFile = args[0], version = args[1];
            int port = args.Length > 2 ? int.Parse(args[2]) : 8000;
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("http://localhost:" + port + "/launcher.json");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                byte[] setup = File.ReadAllBytes(setupFile); // lido a cada pedido: hash e tamanho do arquivo de agora
                byte[] body = new byte[0];
                if (ctx.Request.Url.AbsolutePath == "/launcher.json")
                {
                    string sha = Convert.ToHexString(SHA256.HashData(setup)).ToLowerInvariant();
                    body = Encoding.UTF8.GetBytes("{\"version\": \"" + version + "\", \"url\": \"setup.exe\", \"sha256\": \""
                                                  + sha + "\", \"size\": " + setup.Length + "}");
                    ctx.Response.ContentType = "application/json";
                }
                else if (ctx.Request.Url.AbsolutePath == "/setup.exe") body = setup;
                else ctx.Response.StatusCode = 404;
                try
                {
                    ctx.Response.ContentLength64 = body.Length;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
                catch (HttpListenerException) { } // o launcher cancelou no meio do download
            }
        }
    }
}
