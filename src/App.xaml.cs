using System.Windows;

namespace VBrowserLauncher
{
    /// <summary>Entrada do launcher: lê os argumentos e abre a janela principal.</summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // TLS must be enabled here, before MainWindow creates any HTTP client.
            Core.PrepareNetwork();

            string manifest = Core.DefaultManifestUrl;
            string dir = null;                   // null = padrão do instalador NSIS (por usuário)
            string forceLang = null;
            bool noLaunch = false;               // para testes: não abre o navegador no fim
            // A flag that needs a value is honored only if one follows; unknown arguments are
            // ignored.
            for (int i = 0; i < e.Args.Length; i++)
            {
                string a = e.Args[i];
                if (a == "--manifest" && i + 1 < e.Args.Length) manifest = e.Args[++i];
                else if (a == "--dir" && i + 1 < e.Args.Length) dir = e.Args[++i];
                else if (a == "--lang" && i + 1 < e.Args.Length) forceLang = e.Args[++i];
                else if (a == "--no-launch") noLaunch = true;
            }

            // Runs before the window is built, so its first texts already use the chosen language.
            Localization.Init(forceLang);
            new MainWindow(manifest, dir, noLaunch).Show();
        }
    }
}
