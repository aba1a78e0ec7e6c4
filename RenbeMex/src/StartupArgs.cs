using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using RenbeMex.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Velopack;

namespace RenbeMex;

/// <summary>
/// Demande de démarrage : navigation privée, fenêtre neuve, URL à ouvrir.
/// </summary>
public sealed class StartupRequest
{
    /// <summary>Navigation privée, demandée par le raccourci ou la ligne de commande.</summary>
    public bool Private { get; set; }

    /// <summary>Force une fenêtre neuve.</summary>
    public bool NewWindow { get; set; }

    /// <summary>Le lancement suit une instance qui s'éteint : on attend sa sortie.</summary>
    public bool WaitForPrevious { get; set; }

    /// <summary>
    /// URLs are already normalized and kept in command-line order.
    /// </summary>
    public List<string> Urls { get; } = new();

    /// <summary>
    /// Tri de la ligne de commande : les options connues sont lues, les URL
    /// retenues, tout le reste est ignoré.
    /// </summary>
    public static StartupRequest Parse(string[] args)
    {
        var req = new StartupRequest();
        // Options match without regard to case, and unknown "--" options are dropped. A leading
        // "/" counts as a Windows switch unless a file by that name exists.
        foreach (string a in args)
        {
            if (a.Equals("--private", StringComparison.OrdinalIgnoreCase)
                || a.Equals("--incognito", StringComparison.OrdinalIgnoreCase))
                req.Private = true;
            else if (a.Equals("--new-window", StringComparison.OrdinalIgnoreCase))
                req.NewWindow = true;
            else if (a.Equals("--restarted", StringComparison.OrdinalIgnoreCase))
                req.WaitForPrevious = true;
            else if (a.StartsWith("--", StringComparison.Ordinal))
                continue;
            else if (a.StartsWith("/", StringComparison.Ordinal) && !File.Exists(a))
                continue;                            // option Windows inconnue, pas une URL
            else if (Normalize(a) is { } url)
                req.Urls.Add(url);
        }
        return req;
    }

    /// <summary>
    /// argv brut (un lien, un fichier) → URL navigable ;
    /// null s'il n'y a rien d'ouvrable.
    /// </summary>
    public static string? Normalize(string raw)
    {
        // Quotes are trimmed after the spaces: `  "x"  ` → x.
        raw = raw.Trim().Trim('"');
        if (raw.Length == 0) return null;
        // http(s), internal and file: addresses are passed through unchanged.
        if (UrlUtil.IsHttp(raw) || InternalUrls.IsInternalScheme(raw)) return raw;
        if (raw.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return raw;

        // Chemin d'image/document local. Seuls les suffixes navigables en sont
        // (texte.txt y compris) : tout chemin existant mais non ouvrable se
        // ferme ici.
        try
        {
            if (File.Exists(raw) && Path.GetExtension(raw).ToLowerInvariant() is
                ".html" or ".htm" or ".xhtml" or ".shtml" or ".txt" or ".pdf"
                or ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp" or ".svg")
                return new Uri(Path.GetFullPath(raw)).AbsoluteUri;
        }
        catch { }
        return null;
    }
}

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack gère l'installation, la désinstallation et la mise à jour : il doit voir les
        // arguments de lancement AVANT tout le reste. Les crochets posent (et retirent) le
        // navigateur par défaut au fil des installations.
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => { try { DefaultBrowser.Register(); } catch { } })
            .OnBeforeUninstallFastCallback(_ => { try { DefaultBrowser.Unregister(); } catch { } })
            .Run();

        // Posé avant tout : la portée du nom du mutex ci-dessous en dépend.
        AppPaths.DetectPortable(AppContext.BaseDirectory);

        // Parsed before the mutex check, so a second instance has something to forward.
        StartupRequest request = StartupRequest.Parse(args);

        // Version PORTABLE : l'exécutable vit dans son propre dossier, et il y en
        // a autant qu'on veut (clé USB, plusieurs comptes) : l'instance unique
        // est celle de ce dossier. Installée, on garde l'instance unique.
        var mutex = new Mutex(true, MutexName(), out bool first);
        // A --restarted launch waits up to 12 s for the previous instance to let go.
        // AbandonedMutexException means that holder exited without releasing, and the mutex now
        // belongs to this process.
        try
        {
            if (!first)
            {
                if (request.WaitForPrevious)
                {
                    try { first = mutex.WaitOne(TimeSpan.FromSeconds(12)); }
                    catch (AbandonedMutexException) { first = true; }
                }
                if (!first)
                {
                    // Hands the request to the running instance and exits with 0 without opening a
                    // window.
                    SingleInstance.Forward(request);
                    return 0;
                }
            }
            var app = new App(request);
            app.InitializeComponent();
            int code = app.Run();
            // Released only after Run returns. A release failure is ignored.
            try { mutex.ReleaseMutex(); } catch { }
            return code;
        }
        finally { mutex.Dispose(); }
    }

    /// <summary>
    /// Portable copies use the first 12 hex characters of the SHA-1 of their folder, so each folder
    /// gets its own mutex; installed copies use "std". Local\ limits the name to the current
    /// session.
    /// </summary>
    static string MutexName()
    {
        string tag = AppPaths.IsPortable
            ? Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
                  System.Text.Encoding.UTF8.GetBytes(AppContext.BaseDirectory)))[..12]
            : "std";
        // Par utilisateur Windows : deux comptes = deux bureaux.
        return @"Local\RenbeMex.Single." + tag;
    }
}

/// <summary>
/// Transmet une requête à l'instance déjà ouverte sur CET espace, puis se
/// tait. Tube nommé avec ACL (CurrentUserOnly) : un autre utilisateur Windows
/// ne peut ni l'ouvrir ni falsifier son contenu.
/// </summary>
static class SingleInstance
{
    /// <summary>
    /// Must use the same tag as MutexName, or a forwarded request would not reach the instance that
    /// owns the mutex. The user name separates accounts.
    /// </summary>
    static string PipeName
    {
        get
        {
            string tag = AppPaths.IsPortable
                ? Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
                      Encoding.UTF8.GetBytes(AppContext.BaseDirectory)))[..12]
                : "std";
            return "RenbeMex.Ipc." + Environment.UserName + "." + tag;
        }
    }

    public static void Forward(StartupRequest r)
    {
        string payload = string.Join('\n',
            (r.Private ? new[] { "@private" } : Array.Empty<string>())
            .Concat(r.NewWindow ? new[] { "@window" } : Array.Empty<string>())
            .Concat(r.Urls));
        if (payload.Length == 0) payload = "@activate";

        // Retries for 8 s: up to 1 s per connect attempt plus a 200 ms pause. If it never
        // connects, it returns silently and the request is lost.
        var end = DateTime.UtcNow.AddSeconds(8);
        while (DateTime.UtcNow < end)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", PipeName,
                    PipeDirection.Out, PipeOptions.CurrentUserOnly);
                client.Connect(1000);
                using var writer = new StreamWriter(client,
                    new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                writer.Write(payload);
                writer.Flush();
                return;
            }
            catch (Exception) { Thread.Sleep(200); }
        }
    }

    public static void StartServer(Action<StartupRequest> onRequest, CancellationToken ct)
    {
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Only one pipe instance exists at a time, created anew for each connection.
                    // Clients that arrive in between fail to connect, which is why Forward
                    // retries.
                    NamedPipeServerStream server = new(PipeName,
                        PipeDirection.In, 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    try
                    {
                        await server.WaitForConnectionAsync(ct);
                        using var reader = new StreamReader(server, Encoding.UTF8);
                        // The message ends when the client closes its end.
                        string text = await reader.ReadToEndAsync(ct);

                        var req = new StartupRequest();
                        foreach (string line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (line == "@private") req.Private = true;
                            else if (line == "@window") req.NewWindow = true;
                            else if (line != "@activate")
                                if (StartupRequest.Normalize(line) is { } url) req.Urls.Add(url);
                        }
                        // Runs on a thread-pool thread, not the UI thread.
                        onRequest(req);
                    }
                    finally { await server.DisposeAsync(); }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    // Other errors are logged, and a fresh server starts after 500 ms.
                    Log.Error("ipc", ex);
                    await Task.Delay(500, CancellationToken.None);
                }
            }
        }, ct);
    }
}
