// Substituto do instalador silencioso (NSIS) do navegador (stand-in): com /S copia este exe
// como Core.ExeName para a pasta de /D= (ou Core.DefaultInstallDir); sem /S, é o programa instalado e não faz nada.
using System;
using System.IO;

namespace VBrowserLauncher.Stubs
{
    internal static class Setup
    {
        private static int Main(string[] args)
        {
            if (Array.IndexOf(args, "/S") < 0) return 0;
            string dir = Core.DefaultInstallDir;
            int d = Array.FindIndex(args, a => a.StartsWith("/D="));
            // como no NSIS: /D= é o último parâmetro e vai até o fim da linha, espaços inclusive
            if (d >= 0) dir = string.Join(" ", args, d, args.Length - d).Substring(3);
            Directory.CreateDirectory(dir);
            File.Copy(typeof(Setup).Assembly.Location, Path.Combine(dir, Core.ExeName), true);
            return 0;
        }
    }
}
