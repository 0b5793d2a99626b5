/*
 * Keeps every interface text in a fixed table, keyed by name, with one column per supported
 * language. Init picks the active language once, from a forced code or from the current UI
 * culture, and falls back to English for anything unsupported. Get looks up a key and takes the
 * column whose position matches the active language's position in Order, formatting placeholders
 * when arguments are given. The table includes the err_net and err_manifest keys raised by Core's
 * LauncherException, so an exception's Key can be passed straight to Get.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VBrowserLauncher
{
    /// <summary>Textos da interface em 10 idiomas.</summary>
    internal static class Localization
    {
        /// <summary>
        /// Column order for every row of T. A language's index here is the index of its text in
        /// each row, so adding a language means appending its code here and a string at the same
        /// position in every row. Any row shorter than this array would fail in Get for the missing
        /// languages.
        /// </summary>
        private static readonly string[] Order = { "pt", "en", "es", "zh", "ru", "de", "ja", "ko", "fr", "it" };
        /// <summary>
        /// Starts as English, so Get already works if called before Init.
        /// </summary>
        private static string lang = "en";
        /// <summary>
        /// Read-only view of the chosen code, which is always one of the entries in Order.
        /// </summary>
        public static string Lang => lang;

        /// <summary>
        /// App passes the value of --lang here, or null when that argument is absent.
        /// </summary>
        public static void Init(string forced)
        {
            // The whole value is compared after lowercasing. "PT" becomes "pt" and is accepted,
            // but a forced "pt-BR" is not in Order and falls back to English. Without a forced
            // value, a culture such as Brazilian Portuguese yields its two-letter code "pt", while
            // the invariant culture yields a code that is not listed.
            string det = (forced ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName ?? "en")
                         .ToLowerInvariant();
            // Anything not listed in Order falls back to English, so lang never holds an
            // unsupported code.
            lang = Array.IndexOf(Order, det) >= 0 ? det : "en";
        }

        /// <summary>
        /// Arguments fill the {0}-style placeholders of the selected text, as in the version, eta
        /// and log_found rows.
        /// </summary>
        public static string Get(string key, params object[] args)
        {
            // An unknown key returns the key itself instead of throwing, so a missing translation
            // shows as raw text such as "err_new".
            if (!T.TryGetValue(key, out string[] row)) return key;
            // Init and the default keep lang inside Order, so the index is never -1.
            string s = row[Array.IndexOf(Order, lang)];
            // Without arguments the text is returned untouched, so braces in it need no escaping.
            // With arguments, formatting uses the system's current culture, not the chosen
            // interface language. For example, Get("version", "1.2") with lang "de" gives "Version
            // 1.2".
            return args.Length == 0 ? s : string.Format(CultureInfo.CurrentCulture, s, args);
        }

        //  chave                  pt  en  es  zh  ru  de  ja  ko  fr  it
        private static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]>
        {
            {"tagline", new[]{"Rápido. Privado. Organizado.","Fast. Private. Organized.","Rápido. Privado. Organizado.","快速。私密。井井有条。","Быстро. Приватно. Удобно.","Schnell. Privat. Organisiert.","高速。プライベート。整理整頓。","빠르고, 안전하고, 체계적으로.","Rapide. Privé. Organisé.","Veloce. Privato. Organizzato."}},
            {"checking", new[]{"Procurando a versão mais recente","Looking for the latest version","Buscando la versión más reciente","正在查找最新版本","Поиск последней версии","Suche nach der neuesten Version","最新バージョンを確認しています","최신 버전을 찾는 중","Recherche de la dernière version","Ricerca dell'ultima versione"}},
            {"downloading", new[]{"Baixando o V Browser","Downloading V Browser","Descargando V Browser","正在下载 V Browser","Загрузка V Browser","V Browser wird heruntergeladen","V Browser をダウンロード中","V Browser 다운로드 중","Téléchargement de V Browser","Download di V Browser"}},
            {"verifying", new[]{"Verificando a integridade do arquivo","Verifying file integrity","Verificando la integridad del archivo","正在校验文件完整性","Проверка целостности файла","Dateiintegrität wird geprüft","ファイルの整合性を確認中","파일 무결성 확인 중","Vérification de l'intégrité du fichier","Verifica dell'integrità del file"}},
            {"installing", new[]{"Instalando","Installing","Instalando","正在安装","Установка","Installation läuft","インストール中","설치 중","Installation en cours","Installazione in corso"}},
            {"done", new[]{"Tudo pronto!","All set!","¡Todo listo!","一切就绪!","Всё готово!","Alles bereit!","準備完了!","모든 준비가 끝났습니다!","Tout est prêt !","Tutto pronto!"}},
            {"uptodate", new[]{"Você já tem a versão mais recente","You already have the latest version","Ya tienes la versión más reciente","你已安装最新版本","У вас уже последняя версия","Du hast bereits die neueste Version","すでに最新バージョンです","이미 최신 버전입니다","Vous avez déjà la dernière version","Hai già l'ultima versione"}},
            {"open", new[]{"Abrir V Browser","Open V Browser","Abrir V Browser","打开 V Browser","Открыть V Browser","V Browser öffnen","V Browser を開く","V Browser 열기","Ouvrir V Browser","Apri V Browser"}},
            {"retry", new[]{"Tentar de novo","Try again","Reintentar","重试","Повторить","Erneut versuchen","もう一度試す","다시 시도","Réessayer","Riprova"}},
            {"cancel", new[]{"Cancelar","Cancel","Cancelar","取消","Отмена","Abbrechen","キャンセル","취소","Annuler","Annulla"}},
            {"close", new[]{"Fechar","Close","Cerrar","关闭","Закрыть","Schließen","閉じる","닫기","Fermer","Chiudi"}},
            {"error", new[]{"Não foi possível concluir","Could not finish","No se pudo completar","无法完成","Не удалось завершить","Vorgang fehlgeschlagen","完了できませんでした","완료할 수 없습니다","Impossible de terminer","Impossibile completare"}},
            {"err_net", new[]{"Sem conexão com o servidor de download. Verifique sua internet e tente de novo.","Could not reach the download server. Check your internet and try again.","Sin conexión con el servidor de descarga. Comprueba tu internet e inténtalo de nuevo.","无法连接到下载服务器。请检查网络后重试。","Нет связи с сервером загрузки. Проверьте интернет и повторите попытку.","Keine Verbindung zum Download-Server. Prüfe deine Internetverbindung und versuche es erneut.","ダウンロードサーバーに接続できません。インターネット接続を確認してもう一度お試しください。","다운로드 서버에 연결할 수 없습니다. 인터넷을 확인하고 다시 시도하세요.","Impossible de joindre le serveur de téléchargement. Vérifiez votre connexion et réessayez.","Impossibile raggiungere il server di download. Controlla Internet e riprova."}},
            {"err_hash", new[]{"O arquivo baixado não passou na verificação de segurança e foi descartado. Tente de novo.","The downloaded file failed the security check and was discarded. Try again.","El archivo descargado no superó la verificación de seguridad y se descartó. Inténtalo de nuevo.","下载的文件未通过安全校验,已被丢弃。请重试。","Загруженный файл не прошёл проверку безопасности и удалён. Повторите попытку.","Die heruntergeladene Datei hat die Sicherheitsprüfung nicht bestanden und wurde verworfen. Versuche es erneut.","ダウンロードしたファイルがセキュリティ検証に失敗したため破棄されました。もう一度お試しください。","다운로드한 파일이 보안 검사를 통과하지 못해 삭제되었습니다. 다시 시도하세요.","Le fichier téléchargé n'a pas passé la vérification de sécurité et a été supprimé. Réessayez.","Il file scaricato non ha superato il controllo di sicurezza ed è stato scartato. Riprova."}},
            {"err_install", new[]{"A instalação não terminou. Feche o V Browser, se estiver aberto, e tente de novo.","The installation did not finish. Close V Browser if it is open and try again.","La instalación no terminó. Cierra V Browser si está abierto e inténtalo de nuevo.","安装未完成。如果 V Browser 正在运行,请先关闭后重试。","Установка не завершена. Закройте V Browser, если он открыт, и повторите попытку.","Die Installation wurde nicht abgeschlossen. Schließe V Browser, falls geöffnet, und versuche es erneut.","インストールが完了しませんでした。V Browser が開いている場合は閉じてからもう一度お試しください。","설치가 끝나지 않았습니다. V Browser가 열려 있으면 닫고 다시 시도하세요.","L'installation n'a pas abouti. Fermez V Browser s'il est ouvert et réessayez.","L'installazione non è terminata. Chiudi V Browser se è aperto e riprova."}},
            {"err_manifest", new[]{"Não encontrei a versão para baixar. Tente novamente em alguns minutos.","I couldn't find a version to download. Try again in a few minutes.","No encontré ninguna versión para descargar. Inténtalo de nuevo en unos minutos.","没有找到可下载的版本。请几分钟后再试。","Не удалось найти версию для загрузки. Повторите попытку через несколько минут.","Es wurde keine Version zum Download gefunden. Versuche es in ein paar Minuten erneut.","ダウンロードできるバージョンが見つかりません。数分後にもう一度お試しください。","다운로드할 버전을 찾을 수 없습니다. 몇 분 후에 다시 시도하세요.","Aucune version à télécharger n'a été trouvée. Réessayez dans quelques minutes.","Non ho trovato nessuna versione da scaricare. Riprova tra qualche minuto."}},
            {"version", new[]{"Versão {0}","Version {0}","Versión {0}","版本 {0}","Версия {0}","Version {0}","バージョン {0}","버전 {0}","Version {0}","Versione {0}"}},
            {"eta", new[]{"{0} restantes","{0} left","quedan {0}","剩余 {0}","осталось {0}","noch {0}","残り {0}","{0} 남음","{0} restantes","{0} rimanenti"}},
            {"log_manifest", new[]{"consultando o servidor","contacting the server","consultando el servidor","正在连接服务器","связь с сервером","Server wird kontaktiert","サーバーに接続中","서버에 연결 중","connexion au serveur","contatto con il server"}},
            {"log_found", new[]{"versão {0} encontrada","version {0} found","versión {0} encontrada","找到版本 {0}","найдена версия {0}","Version {0} gefunden","バージョン {0} を検出","버전 {0} 발견","version {0} trouvée","versione {0} trovata"}},
            {"log_download", new[]{"baixando o instalador","downloading the installer","descargando el instalador","正在下载安装程序","загрузка установщика","Installer wird heruntergeladen","インストーラーをダウンロード中","설치 프로그램 다운로드 중","téléchargement de l'installateur","download del programma di installazione"}},
            {"log_verify_ok", new[]{"integridade confirmada (SHA-256)","integrity confirmed (SHA-256)","integridad confirmada (SHA-256)","完整性已确认 (SHA-256)","целостность подтверждена (SHA-256)","Integrität bestätigt (SHA-256)","整合性を確認 (SHA-256)","무결성 확인됨 (SHA-256)","intégrité confirmée (SHA-256)","integrità confermata (SHA-256)"}},
            {"log_install", new[]{"instalando para o seu usuário","installing for your user","instalando para tu usuario","正在为当前用户安装","установка для вашей учётной записи","Installation für deinen Benutzer","現在のユーザー用にインストール中","현재 사용자용으로 설치 중","installation pour votre utilisateur","installazione per il tuo utente"}},
            {"log_launch", new[]{"abrindo o V Browser","opening V Browser","abriendo V Browser","正在打开 V Browser","запуск V Browser","V Browser wird geöffnet","V Browser を起動中","V Browser 실행 중","ouverture de V Browser","apertura di V Browser"}},
            {"log_installed", new[]{"já instalado, versão {0}","already installed, version {0}","ya instalado, versión {0}","已安装,版本 {0}","уже установлен, версия {0}","bereits installiert, Version {0}","インストール済み、バージョン {0}","이미 설치됨, 버전 {0}","déjà installé, version {0}","già installato, versione {0}"}},
            {"secure", new[]{"Download seguro e verificado","Secure, verified download","Descarga segura y verificada","安全且经过验证的下载","Безопасная проверенная загрузка","Sicherer, geprüfter Download","安全で検証済みのダウンロード","안전하게 검증된 다운로드","Téléchargement sécurisé et vérifié","Download sicuro e verificato"}},
        };
    }
}
