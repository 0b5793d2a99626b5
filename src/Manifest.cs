using System;

namespace VBrowserLauncher
{
    /// <summary>O que o servidor de updates publica (caminho/launcher.json).</summary>
    internal sealed class Manifest
    {
        /// <summary>
        /// Kept as text; IsNewer parses it after stripping suffixes.
        /// </summary>
        public string Version;
        public string Url;
        public string Sha256;
        /// <summary>
        /// 0 means unknown.
        /// </summary>
        public long Size;
    }

    // ================= erros comunicáveis (chave da mensagem) =================
    internal sealed class LauncherException : Exception
    {
        /// <summary>
        /// Localization key of the message to show.
        /// </summary>
        public readonly string Key;
        public LauncherException(string key) : base(key) { Key = key; }
    }
}
