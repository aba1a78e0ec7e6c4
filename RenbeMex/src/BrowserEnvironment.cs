using System.Windows;
using RenbeMex.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace RenbeMex;

/// <summary>
/// Environnement partagé : un seul dossier de profil pour tous les onglets,
/// sinon chaque onglet allume son propre processus navigateur.
/// </summary>
internal sealed partial class BrowserEnvironment
{
    /// <summary>
    /// Created on the first GetAsync call. Every later call gets this same task, whether it
    /// succeeded or failed.
    /// </summary>
    Task<CoreWebView2Environment>? _task;
    public BrowserEnvironment(string userDataDir, bool isPrivate)
    { UserDataDir = userDataDir; IsPrivate = isPrivate; }

    public string UserDataDir { get; }
    public bool IsPrivate { get; }

    public static string? RuntimeVersion { get; private set; }

    // Les options de démarrage du moteur se fixent à l'INSTANCIATION de
    // l'environnement, une seule fois : elles sont donc décidées ici, dans le
    // même verrou que la promotion du moteur téléchargé. Un changement de
    // réglage prend effet au redémarrage.
    static readonly object EngineGate = new();

    public static string? EngineFolderInUse
    {
        get
        {
            lock (EngineGate)
            {
                // The first read fixes the engine folder for the rest of the process.
                // ApplyPendingRemoval runs inside the lock, before the choice, and at most once.
                if (_engineChosen) return _engineFolder;
                _engineChosen = true;
                EngineManager.ApplyPendingRemoval();
                _engineFolder = EngineManager.FolderToUse(Svc.Settings.Current);
                return _engineFolder;
            }
        }
    }

    static bool _engineChosen;
    static string? _engineFolder;

    /// <summary>
    /// Renonce au moteur téléchargé : le choix reste figé sur le moteur
    /// fourni jusqu'au prochain démarrage.
    /// </summary>
    static void AbandonEngineFolder()
    {
        // Marks the choice as made, so a later EngineFolderInUse read returns null rather than
        // choosing again.
        lock (EngineGate) { _engineChosen = true; _engineFolder = null; }
    }

    /// <summary>
    /// WebView2 refuse d'ouvrir un dossier dont il sait qu'un navigateur tient.
    /// On le regarde avant, et on attend que le lockfile se libère plutôt que
    /// d'attendre le refus : l'attente est sans alerte.
    /// </summary>
    async Task WaitForProfileFreeAsync()
    {
        // 80 tries × 250 ms = 20 s, which matches the log message. An exclusive open only works
        // once no process holds the file. IOException means it is still held; any other error
        // stops the wait.
        string lockFile = Path.Combine(AppPaths.ProfileDir, "EBWebView", "lockfile");
        for (int i = 0; i < 80; i++)
        {
            try
            {
                if (!File.Exists(lockFile))
                    return;
                using var fs = new FileStream(lockFile, FileMode.Open,
                                              FileAccess.Read, FileShare.None);
                return;                                    // libre : le verrou est tombé
            }
            catch (IOException) { await Task.Delay(250); } // le navigateur s’éteint
            catch { return; }
        }
        Log.Write("[profile] profil toujours verrouillé après 20 s : on continue quand même");
    }

    /// <summary>
    /// WebView2 ne sait pas revenir en arrière sur un profil ouvert par un
    /// moteur plus récent. Un moteur téléchargé peut faire émigrer le profil ;
    /// le ramener à un moteur plus vieux ne se fait jamais sans le mettre de côté.
    /// </summary>
    void GuardProfileAgainstDowngrade(string? engineFolder)
    {
        if (IsPrivate) return;
        try
        {
            string marker = Path.Combine(UserDataDir, "eldevo-engine.txt");
            if (!File.Exists(marker)) return;
            // The marker holds the version of the last engine that opened this profile.
            int profileMajor = EngineLayout.Major(File.ReadAllText(marker).Trim());
            int engineMajor = EngineLayout.Major(engineFolder != null
                ? Path.GetFileName(engineFolder) : EngineUpdater.InstalledVersion());
            // A major of 0 means the version could not be read, so nothing is moved. Only a
            // strictly older engine moves the profile: profile 125 with engine 120 renames the
            // folder to "<dir>.v125-yyyyMMdd-HHmmss".
            if (profileMajor == 0 || engineMajor == 0 || engineMajor >= profileMajor)
                return;
            string aside = UserDataDir.TrimEnd('\\', '/') + ".v" + profileMajor
                         + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // If the move fails, the error is logged and the profile stays where it was.
            Directory.Move(UserDataDir, aside);
            Log.Write($"[profile] moteur {engineMajor} < {profileMajor} : ancien profil mis de côté ({aside})");
        }
        catch (Exception ex)
        {
            Log.Error("profile-guard", ex);
        }
    }

    void RememberEngineMajor(string version)
    {
        if (IsPrivate) return;
        // Write failures are ignored. The guard then sees no marker, or the previous one.
        try { File.WriteAllText(Path.Combine(UserDataDir, "eldevo-engine.txt"), version); }
        catch { }
    }

    public static bool IsRuntimeOutdated
    {
        get
        {
            if (int.TryParse(RuntimeVersion?.Split('.')[0], out int major)) return major < 120;
            return false;
        }
    }

    public Task<CoreWebView2Environment> GetAsync() => _task ??= CreateAsync();

    /// <summary>
    /// Démarre le moteur WebView2 (et son processus GPU) tout de suite,
    /// pour que l'élément de l'interface soit prêt quand il appelle.
    /// </summary>
    public void Prewarm() => GetAsync().ContinueWith(t =>
    {
        // Fire and forget: a fault is only logged here, and GetAsync keeps returning the same
        // faulted task.
        if (t.IsFaulted)
            Log.Error("prewarm", t.Exception!.GetBaseException());
    });

    /// <summary>
    /// The disable list is never empty, so --disable-features is always present. Example: no
    /// hardware acceleration and forced dark mode give "--disable-gpu
    /// --enable-features=WebContentsForceDark
    /// --disable-features=MediaRouter,DialMediaRouteProvider".
    /// </summary>
    public static string BuildArguments(AppSettings s)
    {
        var args = new List<string>();
        var enable = new List<string>();
        var disable = new List<string>();

        if (!s.HardwareAcceleration)
            args.Add("--disable-gpu");
        if (!s.SmoothScrolling)
            args.Add("--disable-smooth-scrolling");
        if (s.ForceDarkWeb)
            enable.Add("WebContentsForceDark");

        // Réseau local : toujours coupé, chez les privés comme ailleurs.
        // Le routage de médias (MediaRouter → DIAL) ne sert qu'à caster, ce
        // qu'un navigateur ne fait pas ici.
        disable.Add("MediaRouter");
        disable.Add("DialMediaRouteProvider");

        if (enable.Count > 0) args.Add("--enable-features=" + string.Join(',', enable));
        if (disable.Count > 0) args.Add("--disable-features=" + string.Join(',', disable));

        return string.Join(' ', args);
    }

    public void DeleteIfPrivate()
    {
        if (!IsPrivate) return;
        // L'arrêt n'attend pas la destruction : tout ce qui se met derrière
        // l'application la ralentit. Les fichiers encore verrouillés sont
        // repris par le nettoyage au prochain démarrage.
        Task.Run(async () =>
        {
            // Up to 8 tries, one second apart, stopping at the first success.
            for (int i = 0; i < 8; i++)
            {
                try { if (Directory.Exists(UserDataDir)) Directory.Delete(UserDataDir, true); break; }
                catch { await Task.Delay(1000); }
            }
        });
    }

    /// <summary>
    /// Deletes every folder under PrivateRoot. A folder that cannot be deleted is skipped without
    /// stopping the others, and a missing root is ignored.
    /// </summary>
    public static void SweepPrivateProfiles()
    {
        try
        {
            foreach (string d in Directory.EnumerateDirectories(AppPaths.PrivateRoot))
            {
                try { Directory.Delete(d, true); }
                catch { }
            }
        }
        catch { }
    }
}
