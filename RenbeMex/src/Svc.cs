namespace RenbeMex;

using WpfCornerRadius = System.Windows.CornerRadius;
using System.Reflection;
using RenbeMex.Core;

/// <summary>
/// Service locator for the shell: the long-lived stores and services, initialized once at startup.
/// Components that outlive tabs resolve their dependencies from here instead of receiving them
/// through constructors.
/// </summary>
internal static class Svc
{
    /// <summary>Version of the running build, taken from the assembly informational version.</summary>
    public static string Version => Assembly.GetExecutingAssembly()
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0] ?? "0.0.0";

    public static string ExeDir => AppContext.BaseDirectory;
    public static string PagesDir => System.IO.Path.Combine(ExeDir, "Pages");

    /// <summary>
    /// These stay null until Init has run, so nothing may read them earlier.
    /// </summary>
    public static SettingsService Settings { get; private set; } = null!;
    public static BookmarkStore Bookmarks { get; private set; } = null!;
    public static HistoryStore History { get; private set; } = null!;
    public static DownloadStore Downloads { get; private set; } = null!;
    public static SessionStore Session { get; private set; } = null!;

    public static AdBlockEngine AdBlock { get; private set; } = null!;
    /// <summary>The persistent browsing profile.</summary>
    public static BrowserEnvironment Normal { get; private set; } = null!;
    public static System.Net.Http.HttpClient Http { get; private set; } = null!;
    /// <summary>
    /// The initializer gives a usable theme before Init runs; Init then replaces it with the one
    /// resolved from settings.
    /// </summary>
    public static ThemeColors Theme { get; private set; } = ThemeCatalog.BuiltIn[0];

    public static void Init()
    {
        // Runs before anything reads AppPaths, so the ProfileDir used for the browsing profile
        // below reflects the portable check.
        AppPaths.DetectPortable(ExeDir);

        Settings = new(); Settings.Load();
        Bookmarks = new(); Bookmarks.Load();
        History = new(); History.Load();
        Downloads = new(); Downloads.Load();
        Session = new();

        AdBlock = new();
        AdBlock.LoadBuiltIn();
        AdBlock.LoadDownloaded();
        // Configured after both rule sets are loaded; the Changed handler below configures it
        // again whenever settings change.
        AdBlock.Configure(Settings.Current);

        // Connections are recycled every five minutes so DNS changes are picked up, and each
        // request gives up after 30 seconds.
        Http = new(new System.Net.Http.SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AllowAutoRedirect = true
        })
        { Timeout = TimeSpan.FromSeconds(30) };
        // Build metadata after '+' is removed from Version, so "1.4.0+abc" sends "RenbeMex/1.4.0",
        // and "0.0.0" is sent when the attribute is absent.
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("RenbeMex/" + Version);

        Theme = ThemeCatalog.Resolve(Settings.Current);

        Normal = new(AppPaths.ProfileDir, isPrivate: false);

        // This only updates Theme and does not touch the window resources; ThemeService.Apply has
        // to be called for the chrome to change.
        Settings.Changed += (s, _) =>
        {
            AdBlock.Configure(s);
            Theme = ThemeCatalog.Resolve(s);
        };
    }

    /// <summary>Give stores a chance to write pending debounced data on shutdown.</summary>
    public static void Flush()
    {
        // One try covers all four stores, so a throwing store skips the ones after it; the error
        // is logged and not rethrown, so shutdown continues.
        try { Bookmarks.Flush(); History.Flush(); Downloads.Flush(); Session.Flush(); }
        catch (Exception ex) { Log.Error("flush", ex); }
    }
}

/// <summary>
/// Shell chrome theming — colors, logo, rounding and density — read from
/// <see cref="AppSettings"/> and applied as application resources.
/// </summary>
internal static class ThemeService
{
    public static void Apply(ThemeColors t, AppSettings s)
    {
        // Keys are replaced, not edited, so only DynamicResource references pick up the new
        // values.
        var r = System.Windows.Application.Current.Resources;

        // ---- Surfaces & text ------------------------------------------------
        void set(string key, string hex)
        {
            // An unparsable colour string throws here and leaves the resources half applied.
            var brush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            // Frozen brushes are immutable, cheaper to render and can be shared across threads.
            brush.Freeze();
            r[key] = brush;
        }
        set("ChromeBrush", t.Chrome);
        set("ChromeHoverBrush", t.ChromeHover);
        set("ToolbarBrush", t.Toolbar);
        set("SurfaceBrush", t.Surface);
        set("SurfaceHoverBrush", t.SurfaceHover);
        set("LineBrush", t.Border);
        set("TextBrush", t.Text);
        set("MutedBrush", t.Muted);
        set("AccentBrush", t.Accent);
        set("AccentTextBrush", t.AccentText);
        set("AccentSoftBrush", t.AccentSoft);
        set("DangerBrush", t.Danger);
        set("SuccessBrush", t.Success);
        set("PageBrush", t.Page);

        // ---- Accent-derived brushes -----------------------------------------
        var accent = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(t.Accent);
        r["AccentColor"] = accent;
        r["LogoImage"] = AppIcons.For(t.Id);
        // Alpha 0x96 (about 59%) on dark themes and 0x46 (about 27%) with a bluish tint on light
        // ones.
        r["ShadowColor"] = t.IsDark ? System.Windows.Media.Color.FromArgb(0x96, 0, 0, 0)
                                    : System.Windows.Media.Color.FromArgb(0x46, 0x14, 0x14, 0x28);
        // Keeps the accent's RGB and swaps only the alpha.
        System.Windows.Media.Color tint(byte alpha) => System.Windows.Media.Color.FromArgb(alpha, accent.R, accent.G, accent.B);
        void freeze(string key, System.Windows.Media.Brush b) { b.Freeze(); r[key] = b; }

        // Alpha 0x1E is about 12% and 0x1A about 10%, so the tint stays faint on both light and
        // dark pages.
        freeze("AccentTintBrush", new System.Windows.Media.SolidColorBrush(tint(t.IsDark ? (byte)0x1E : (byte)0x1A)));
        freeze("AccentTintStrongBrush", new System.Windows.Media.SolidColorBrush(tint(t.IsDark ? (byte)0x3A : (byte)0x2E)));
        freeze("AccentBorderBrush", new System.Windows.Media.SolidColorBrush(tint(0x6E)));
        // Lighter and darker accent variants.
        var light = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
            ColorUtil.Mix(t.Accent, "#FFFFFF", 0.35));
        var deep = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
            ColorUtil.Mix(t.Accent, "#000000", 0.42));
        freeze("AccentLightBrush", new System.Windows.Media.SolidColorBrush(light));
        freeze("AccentGradientBrush", new System.Windows.Media.LinearGradientBrush(accent, deep, 45));
        // Each channel is scaled separately; an accent of (200,100,50) gives (32,10,7) at alpha
        // 0x6E.
        freeze("LogoPlateBrush", new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(0x6E, (byte)(accent.R * 0.16), (byte)(accent.G * 0.10), (byte)(accent.B * 0.14))));

        // ---- Glow effects (pre-frozen) --------------------------------------
        static System.Windows.Media.Effects.DropShadowEffect glow(System.Windows.Media.Color c, double blur, double opacity)
        {
            // ShadowDepth 0 centres the shadow on the element, so it reads as a glow on every
            // side.
            var e = new System.Windows.Media.Effects.DropShadowEffect { Color = c, BlurRadius = blur, ShadowDepth = 0, Opacity = opacity };
            e.Freeze();
            return e;
        }
        r["GlowSoft"] = glow(accent, 26, t.IsDark ? 0.28 : 0.16);
        r["GlowStrong"] = glow(accent, 16, t.IsDark ? 0.55 : 0.30);
        r["LogoGlow"] = glow(accent, 14, t.IsDark ? 0.50 : 0.25);

        // ---- Shape & density ----------------------------------------------
        bool rounded = s.RoundedUi;
        r["RadiusS"] = new WpfCornerRadius(rounded ? 8 : 2);
        r["RadiusM"] = new WpfCornerRadius(rounded ? 11 : 2);
        r["RadiusL"] = new WpfCornerRadius(rounded ? 13 : 3);
        r["RadiusTab"] = new WpfCornerRadius(rounded ? 10 : 2);
        r["RadiusLogo"] = new WpfCornerRadius(rounded ? 10 : 3);

        // The comparison is exact and case-sensitive; any other value, including null, gets the
        // normal sizes.
        bool compact = s.Density == "compact";
        r["TabHeight"] = compact ? 28d : 33d;
        r["ToolbarHeight"] = compact ? 38d : 44d;
        r["OmniboxHeight"] = compact ? 28d : 33d;
        r["CaptionHeight"] = compact ? 36d : 42d;
    }
}

/// <summary>
/// In-app self-update via Velopack. The update feed URL is read from a sidecar <c>updateurl.txt</c>
/// next to the exe; absence of the file means updates are disabled.
/// </summary>
internal static class Updater
{
    private static Velopack.UpdateManager? _manager;
    private static Velopack.VelopackAsset? _ready;

    public static string? FeedUrl
    {
        get
        {
            try
            {
                var f = System.IO.Path.Combine(Svc.ExeDir, "updateurl.txt");
                // A missing file turns updates off. Any read error is also caught and treated as
                // no feed.
                if (!System.IO.File.Exists(f)) return null;
                var url = System.IO.File.ReadAllText(f).Trim();
                // Only accept https (or an explicit loopback dev feed) — the sidecar is writable by anyone
                // who can replace the app's files, so never let it point at an arbitrary/file URL scheme.
                return url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                    || url.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase) ? url : null;
            }
            catch { return null; }
        }
    }

    /// <summary>True when installed by the per-user installer AND an update feed is configured.</summary>
    public static bool IsAvailable => FeedUrl is not null && (Manager?.IsInstalled ?? false);

    public static bool IsReadyToRestart => _ready != null;
    public static string? ReadyVersion => _ready?.Version?.ToString();
    public static event Action? ReadyChanged;

    private static Velopack.UpdateManager? Manager
    {
        get
        {
            if (_manager != null) return _manager;
            var url = FeedUrl;
            if (url is null) return null;
            // If construction fails, _manager stays null and the next access tries again.
            try { _manager = new Velopack.UpdateManager(url); }
            catch (Exception ex) { Log.Error("updater-init", ex); }
            return _manager;
        }
    }

    /// <summary>Check for an update and download it in the background. Returns a French status line.</summary>
    public static async Task<string> CheckAndDownloadAsync()
    {
        // Checked in this order so the message names the first thing missing: feed, manager, then
        // installed build.
        if (FeedUrl is null) return "Les mises à jour automatiques ne sont pas configurées pour cette version.";
        var m = Manager;
        if (m is null) return "Le gestionnaire de mises à jour n'a pas pu démarrer.";
        if (!m.IsInstalled) return "Version portable ou de développement : mises à jour manuelles (téléchargez la dernière version sur le site).";
        try
        {
            // Once an update is downloaded, no further check is made until the app restarts.
            if (_ready != null) return $"La version {_ready.Version} est prête : redémarrez pour l'installer.";
            var info = await m.CheckForUpdatesAsync();
            if (info is null) return "Vous utilisez la dernière version (" + Svc.Version + ").";
            await m.DownloadUpdatesAsync(info);
            _ready = info.TargetFullRelease;
            ReadyChanged?.Invoke();
            return $"La version {info.TargetFullRelease.Version} est prête : redémarrez pour l'installer.";
        }
        catch (Exception ex) { Log.Error("updater-check", ex); return "Impossible de vérifier les mises à jour (serveur injoignable ?)."; }
    }

    /// <summary>Apply the downloaded update and relaunch now.</summary>
    public static void ApplyAndRestart()
    {
        if (_ready is null || Manager is null) return;
        Manager.ApplyUpdatesAndRestart(_ready);
    }

    /// <summary>Called on clean app exit: if an update was downloaded, apply it as the app closes.</summary>
    public static void ApplyOnExit(bool relaunch = false)
    {
        // Waits for this process to exit, then applies the update with no UI; relaunches with --restarted when asked.
        try { if (_ready != null) Manager?.WaitExitThenApplyUpdates(_ready, silent: true, restart: relaunch, restartArgs: relaunch ? ["--restarted"] : null); }
        catch (Exception ex) { Log.Error("updater-exit", ex); }
    }
}
