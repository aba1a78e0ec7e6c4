using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using RenbeMex.Core;

namespace RenbeMex;

/// <summary>
/// Moteur WebView2 téléchargé (runtime fixe, un dossier par version sous AppPaths.EngineDir) :
/// choix du dossier, nettoyage des anciennes versions et vérification en arrière-plan sur le flux
/// de mise à jour (<c>&lt;flux&gt;/engine/manifest.json</c>).
/// </summary>
internal static class EngineManager
{
    /// <summary>
    /// Gate keeps _phase, _percent and _message consistent with each other, so a reader never sees
    /// one step's phase with another step's message.
    /// </summary>
    private static readonly object Gate = new();
    private static EnginePhase _phase = EnginePhase.Idle;
    private static int _percent;
    private static string _message = "";
    /// <summary>
    /// _running is 1 while a check is running. It is only changed through Interlocked, so a second
    /// CheckAsync returns at once instead of sharing the "download" folder.
    /// </summary>
    private static int _running;

    /// <summary>Levé à chaque changement d'étape ou de progression, depuis n'importe quel fil.</summary>
    public static event Action? Changed;

    /// <summary>Dossiers de versions installées encore utilisés au moment de l'installation : supprimés au démarrage suivant.</summary>
    private static string PendingFile => Path.Combine(AppPaths.EngineDir, "pending-removal.txt");

    /// <summary>
    /// Returns bare folder names, not full paths, and an empty list when EngineDir does not exist
    /// yet.
    /// </summary>
    private static List<string> VersionFolders() => Directory.Exists(AppPaths.EngineDir)
        ? Directory.EnumerateDirectories(AppPaths.EngineDir).Select(d => Path.GetFileName(d)).ToList()
        : new List<string>();

    /// <summary>La plus haute version installée (null s'il n'y en a pas).</summary>
    public static string? InstalledVersion => EngineLayout.Best(VersionFolders());

    /// <summary>Dossier du moteur téléchargé à utiliser ; null = runtime du système.</summary>
    public static string? FolderToUse(AppSettings s)
    {
        // "system" always selects the system runtime, even when a downloaded version is installed.
        // Any other mode falls back to the system runtime when no folder is installed.
        if (s.EngineMode == "system") return null;
        var best = InstalledVersion;
        return best is null ? null : Path.Combine(AppPaths.EngineDir, best);
    }

    /// <summary>
    /// Folders that still cannot be deleted are written back, so the next call retries them. The
    /// file itself is deleted only once every listed folder is gone.
    /// </summary>
    public static void ApplyPendingRemoval()
    {
        try
        {
            if (!File.Exists(PendingFile)) return;
            var left = new List<string>();
            foreach (var name in File.ReadAllLines(PendingFile).Select(l => l.Trim()).Where(l => l.Length > 0).Distinct())
            {
                try
                {
                    // Only the last path segment of each line is combined with EngineDir.
                    var dir = Path.Combine(AppPaths.EngineDir, Path.GetFileName(name));
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                }
                catch (Exception) { left.Add(name); } // toujours utilisé : on réessaiera
            }
            if (left.Count == 0) File.Delete(PendingFile);
            else File.WriteAllLines(PendingFile, left);
        }
        catch (Exception ex) { Log.Error("engine-cleanup", ex); }
    }

    public static Task BackgroundCheckAsync()
    {
        var feed = Updater.FeedUrl;
        // Only "auto" mode checks in the background, and only when a feed is configured. Otherwise
        // the returned task is already complete.
        if (Svc.Settings.Current.EngineMode != "auto" || feed is null) return Task.CompletedTask;
        // A feed ending in "/" or not gives the same "<feed>/engine/" base.
        return Task.Run(() => CheckAsync(feed.TrimEnd('/') + "/engine/"));
    }

    private static async Task CheckAsync(string baseUrl)
    {
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        var work = Path.Combine(AppPaths.EngineDir, "download");
        try
        {
            SetState(EnginePhase.Checking, 0, "Recherche d'une nouvelle version du moteur…");
            var manifest = EngineManifest.Parse(await Svc.Http.GetStringAsync(baseUrl + "manifest.json"))
                           ?? throw new InvalidDataException("le manifeste du moteur est invalide");
            if (!manifest.IsNewerThan(InstalledVersion ?? ""))
            {
                SetState(EnginePhase.Idle, 0, "");
                return;
            }

            SetState(EnginePhase.Downloading, 0, $"Téléchargement du moteur {manifest.Version}…");
            // Leftovers from an interrupted run are cleared first, so the archive and "contenu"
            // start empty.
            if (Directory.Exists(work)) Directory.Delete(work, true);
            Directory.CreateDirectory(work);
            var cab = Path.Combine(work, manifest.FileName);
            using (var resp = await Svc.Http.GetAsync(baseUrl + manifest.FileName, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                await using var src = await resp.Content.ReadAsStreamAsync();
                await using var dst = File.Create(cab);
                var buffer = new byte[1 << 16];
                long received = 0;
                int n;
                while ((n = await src.ReadAsync(buffer)) > 0)
                {
                    // Pas un octet de plus que la taille annoncée.
                    received += n;
                    // This is checked before the write, so the file on disk never grows past
                    // manifest.Size. A Size of 0 throws on the first non-empty read, before the
                    // division below.
                    if (received > manifest.Size) throw new InvalidDataException("le fichier dépasse la taille annoncée");
                    await dst.WriteAsync(buffer.AsMemory(0, n));
                    // For example, 50,000,000 bytes received out of a Size of 200,000,000 gives
                    // 25. The product is computed in long.
                    SetState(EnginePhase.Downloading, (int)(received * 100 / manifest.Size), _message);
                }
            }

            SetState(EnginePhase.Verifying, 100, "Vérification du moteur téléchargé…");
            // A body that ends early passes the loop, so the length is compared again here.
            if (new FileInfo(cab).Length != manifest.Size) throw new InvalidDataException("la taille ne correspond pas");
            string hash;
            // ToHexString yields uppercase hex, and the comparison ignores case, so the manifest
            // may use either case.
            await using (var fs = File.OpenRead(cab)) hash = Convert.ToHexString(await SHA256.HashDataAsync(fs));
            if (!hash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("l'empreinte SHA-256 ne correspond pas");

            SetState(EnginePhase.Extracting, 100, "Installation du moteur…");
            var unpacked = Path.Combine(work, "contenu");
            Directory.CreateDirectory(unpacked);
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "expand.exe")) { UseShellExecute = false, CreateNoWindow = true };
            psi.ArgumentList.Add(cab);
            psi.ArgumentList.Add("-F:*");
            psi.ArgumentList.Add(unpacked);
            using (var p = Process.Start(psi) ?? throw new IOException("expand.exe n'a pas démarré"))
            {
                await p.WaitForExitAsync();
                if (p.ExitCode != 0) throw new IOException($"expand.exe s'est arrêté avec le code {p.ExitCode}");
            }
            // Whatever folder holds msedgewebview2.exe becomes the version folder, however deep
            // the archive nests it.
            var exe = Directory.EnumerateFiles(unpacked, "msedgewebview2.exe", SearchOption.AllDirectories).FirstOrDefault()
                      ?? throw new InvalidDataException("l'archive ne contient pas de moteur");
            var newVersion = Version.Parse(manifest.Version);
            // This is listed before the move, so the new folder is never queued. Names that do not
            // parse as a version, such as "download", are never queued either.
            var older = VersionFolders().Where(f => Version.TryParse(f, out var v) && v < newVersion).ToList();
            // Directory.Move throws if a folder for this version already exists, which makes the
            // run fail.
            Directory.Move(Path.GetDirectoryName(exe)!, Path.Combine(AppPaths.EngineDir, manifest.Version));
            // Older folders may be in use, so they are queued for ApplyPendingRemoval rather than
            // deleted now. Duplicates appended over several runs are removed by Distinct there.
            if (older.Count > 0) File.AppendAllLines(PendingFile, older);

            SetState(EnginePhase.Done, 100, $"Le moteur {manifest.Version} est installé : il sera utilisé au prochain redémarrage de RenbeMex.");
        }
        catch (Exception ex)
        {
            Log.Error("engine-check", ex);
            // Only rejected content (InvalidDataException) shows its own message. Every other
            // error gets the generic network message.
            SetState(EnginePhase.Failed, 0, ex is InvalidDataException
                ? $"Le moteur téléchargé a été refusé : {ex.Message}."
                : "Impossible de mettre à jour le moteur (serveur injoignable ?).");
        }
        finally
        {
            // Le téléchargement (bon ou mauvais) ne sert plus : le moteur installé a été déplacé.
            try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
            // This is reset in finally, so a failed run never blocks later checks.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    private static void SetState(EnginePhase phase, int percent, string message)
    {
        lock (Gate)
        {
            // Repeated identical states, such as several reads that leave the percent unchanged,
            // are dropped, so Changed fires only on a real change.
            if (_phase == phase && _percent == percent && _message == message) return;
            (_phase, _percent, _message) = (phase, percent, message);
        }
        // Changed is raised after leaving the lock, on the thread that called SetState.
        Changed?.Invoke();
    }

    /// <summary>État diffusé aux pages internes sous le type « engine ».</summary>
    public static object StatePayload()
    {
        lock (Gate)
        {
            // The snapshot is taken under the lock, so phase, progress and message come from the
            // same SetState call.
            return new
            {
                phase = _phase.ToString().ToLowerInvariant(),
                progress = _percent,
                message = _message,
                installed = InstalledVersion,
                inUse = BrowserEnvironment.EngineFolderInUse is { } folder ? Path.GetFileName(folder) : null,
                runtime = BrowserEnvironment.RuntimeVersion,
                outdated = BrowserEnvironment.IsRuntimeOutdated,
                mode = Svc.Settings.Current.EngineMode,
            };
        }
    }
}
