/*
 * Manages one browser tab backed by a WebView2 control and exposes its state as bindable
 * properties for the tab strip and toolbar. EnsureViewAsync creates the control once, and
 * InitAsync then attaches it to the shared environment, runs Configure and loads any URL queued
 * before the engine was ready. Configure wires engine events back into the properties, the
 * HTTPS-only upgrade, ad blocking, favicon loading and messages from internal pages. SetActive,
 * SleepAsync and Wake control visibility, memory use and suspension, and Close detaches and
 * disposes the control.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using RenbeMex.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WMedia = System.Windows.Media;
using WMI = System.Windows.Media.Imaging;

namespace RenbeMex;

/// <summary>Un onglet = un WebView2. En privé, il joue dans l'environnement volatil partagé.</summary>
internal sealed class BrowserTab : ObservableObject
{
    /// <summary>
    /// Stable identity for the tab, so it can be found regardless of its position or URL.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    private readonly BrowserEnvironment _env;
    /// <summary>
    /// Holds the single initialisation task, so every later EnsureViewAsync call shares it instead
    /// of creating a second control.
    /// </summary>
    private Task? _initTask;

    private string _title = "Nouvel onglet";
    private string _url = "";
    private WMedia.ImageSource? _favicon;
    private bool _isLoading, _isPinned, _isMuted, _isPlayingAudio, _isSleeping;
    private bool _canGoBack, _canGoForward, _isSelected;
    private double _tabWidth = 200;
    private int _blockedCount;
    private bool _showTitle = true, _showClose = true;

    public BrowserTab(BrowserEnvironment env, ITabHost host)
    {
        _env = env;
        Host = host;
    }

    public ITabHost Host { get; }
    public bool IsPrivate => _env.IsPrivate;
    public WebView2? View { get; private set; }
    public CoreWebView2? Core => View?.CoreWebView2;
    public CoreWebView2Controller? Controller { get; private set; }
    public bool IsReady => Core is not null;
    /// <summary>URL à charger quand on a mis l'onglet au premier plan (lazy-load).</summary>
    public string? PendingUrl { get; set; }
    public string NavUrl { get; private set; } = "";
    public DateTime LastActiveUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Setting the title also refreshes the derived letter and tooltip, which both fall back on it.
    /// </summary>
    public string Title { get => _title; set { if (Set(ref _title, value)) { Raise(nameof(FaviconLetter)); Raise(nameof(Tooltip)); } } }
    public string Url
    {
        get => _url;
        set
        {
            if (!Set(ref _url, value)) return;
            // The host is recomputed before the notifications, because PageHost, FaviconLetter and
            // FaviconBrush all read _pageHost.
            _pageHost = UrlUtil.HostOf(value);
            Raise(nameof(DisplayUrl)); Raise(nameof(IsInternal)); Raise(nameof(Tooltip)); Raise(nameof(FaviconLetter));
            Raise(nameof(IsSecure)); Raise(nameof(IsHttp)); Raise(nameof(FaviconBrush)); Raise(nameof(PageHost));
        }
    }
    public WMedia.ImageSource? Favicon { get => _favicon; set { if (Set(ref _favicon, value)) Raise(nameof(HasFavicon)); } }
    public bool HasFavicon => _favicon is not null;
    public bool IsLoading { get => _isLoading; set => Set(ref _isLoading, value); }
    public bool IsPinned { get => _isPinned; set { if (Set(ref _isPinned, value)) { Raise(nameof(ShowTitle)); Raise(nameof(ShowClose)); } } }
    public bool IsMuted { get => _isMuted; set => Set(ref _isMuted, value); }
    public bool IsPlayingAudio { get => _isPlayingAudio; set { if (Set(ref _isPlayingAudio, value)) Raise(nameof(ShowAudio)); } }
    public bool IsSleeping { get => _isSleeping; set => Set(ref _isSleeping, value); }
    public bool CanGoBack { get => _canGoBack; set => Set(ref _canGoBack, value); }
    public bool CanGoForward { get => _canGoForward; set => Set(ref _canGoForward, value); }
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    public int BlockedCount { get => _blockedCount; set => Set(ref _blockedCount, value); }
    public double TabWidth { get => _tabWidth; set => Set(ref _tabWidth, value); }
    /// <summary>
    /// A pinned tab hides its title and close button whatever the stored flags say, so changing
    /// IsPinned raises both properties.
    /// </summary>
    public bool ShowTitle { get => _showTitle && !_isPinned; set => Set(ref _showTitle, value); }
    public bool ShowClose { get => _showClose && !_isPinned; set => Set(ref _showClose, value); }
    /// <summary>
    /// The audio indicator stays visible while muted, so the user can still unmute a silent tab.
    /// </summary>
    public bool ShowAudio => _isPlayingAudio || _isMuted;

    public bool IsInternal => InternalUrls.IsInternalWeb(_url);
    public bool IsSecure => UrlUtil.IsHttps(_url);
    public bool IsHttp => UrlUtil.IsHttp(_url);
    public bool IsWeb => UrlUtil.IsHttp(_url) && !InternalUrls.IsInternalWeb(_url);
    public string DisplayUrl => UrlUtil.Pretty(_url);
    public string PageHost => _pageHost;
    public string Tooltip => string.IsNullOrWhiteSpace(_title) ? DisplayUrl : _title + "\n" + DisplayUrl;
    public string FaviconLetter
    {
        get
        {
            var s = !string.IsNullOrWhiteSpace(_pageHost) ? _pageHost.Replace("www.", "") : _title;
            if (string.IsNullOrWhiteSpace(s)) return "•";
            return char.ToUpperInvariant(s.TrimStart()[0]).ToString();
        }
    }
    /// <summary>
    /// The remainder of the hash by the array length lies between -7 and 7, and Math.Abs maps it to
    /// a valid index: a hash of -13 gives -5, so index 5.
    /// </summary>
    public WMedia.Brush FaviconBrush => LetterBrushes[Math.Abs(_pageHost.GetHashCode() % LetterBrushes.Length)];

    /// <summary>
    /// Shared by all tabs and compared case-insensitively: hosts listed here are exempt from the
    /// HTTPS-only upgrade.
    /// </summary>
    public static HashSet<string> HttpExceptions { get; } = new(StringComparer.OrdinalIgnoreCase);
    private string _pageHost = "";
    /// <summary>
    /// Cleared when subscribing to FaviconChanged throws; pages then load their icon through
    /// FetchFaviconFallbackAsync.
    /// </summary>
    private bool _faviconApi = true;

    /// <summary>
    /// Frozen brushes cannot be modified, so one instance can be shared by every tab and used
    /// across threads.
    /// </summary>
    private static WMedia.SolidColorBrush Frozen(string hex)
    { var b = new WMedia.SolidColorBrush((WMedia.Color)WMedia.ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
    private static readonly WMedia.SolidColorBrush[] LetterBrushes =
        { Frozen("#6D4AFF"), Frozen("#00A3FF"), Frozen("#00B894"), Frozen("#E17055"),
          Frozen("#D63384"), Frozen("#F59E0B"), Frozen("#0EA5E9"), Frozen("#8B5CF6") };

    /// <summary>Crée le WebView2 (son environnement) s'il ne l'est pas encore.</summary>
    public Task EnsureViewAsync()
    {
        // Returning the stored task makes repeated calls, including the popup path, await the same
        // initialisation.
        if (_initTask is not null) return _initTask;
        View = new WebView2
        {
            DefaultBackgroundColor = System.Drawing.ColorTranslator.FromHtml(Svc.Theme.Page),
        };
        // The control starts collapsed and only becomes visible through SetActive.
        View.Visibility = Visibility.Collapsed;
        Host.WebHost.Children.Add(View);
        return _initTask = InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            var env = await _env.GetAsync();
            await View!.EnsureCoreWebView2Async(env);
            Configure();
            // PendingUrl is cleared before navigating, so a URL queued by Navigate or lazy loading
            // is loaded only once.
            if (PendingUrl is not null) { var u = PendingUrl; PendingUrl = null; Core!.Navigate(u); }
        }
        catch (Exception ex)
        {
            Log.Error("tab-init", ex);
            // Rethrowing leaves the stored task faulted, so every caller awaiting EnsureViewAsync
            // sees the failure.
            throw;
        }
    }

    /// <summary>Prépare le CoreWebView2 qui accueillera un window.open() (l'appelant doit <c>await</c> avant de lire CoreWebView2).</summary>
    public async Task<CoreWebView2?> PrepareForPopupAsync()
    {
        // Awaiting initialisation first is required, since Core stays null until the engine is
        // attached.
        await EnsureViewAsync();
        return Core;
    }

    // ------------------------------------------------------------ configuration

    private void Configure()
    {
        var core = Core!;
        var s = Svc.Settings.Current;

        // Hôte logique des pages internes (chargées par Navigate)
        core.SetVirtualHostNameToFolderMapping("eldevo.example", Svc.PagesDir, CoreWebView2HostResourceAccessKind.DenyCors);
        core.SetVirtualHostNameToFolderMapping("wallpapers.eldevo.example", AppPaths.WallpaperDir, CoreWebView2HostResourceAccessKind.DenyCors);

        var cs = core.Settings;
        // Host objects stay off, so the page exchanges data only through web messages, which
        // Configure filters.
        cs.AreHostObjectsAllowed = false;
        cs.IsStatusBarEnabled = true;
        cs.IsWebMessageEnabled = true;
        ApplySettings(s);

        core.NavigationStarting += OnNavigationStarting;
        // An internal page may be framed only when the tab itself shows an internal page; any
        // other page trying to frame one is cancelled.
        core.FrameNavigationStarting += (_, e) => { if (InternalUrls.IsInternalWeb(e.Uri) && !IsInternal) e.Cancel = true; };
        core.SourceChanged += (_, _) => Url = core.Source ?? "";
        core.NavigationCompleted += OnNavigationCompleted;
        core.DocumentTitleChanged += (_, _) =>
        {
            var t = core.DocumentTitle;
            // An empty document title falls back to the product name for internal pages and to the
            // display URL otherwise, while history keeps the raw title.
            Title = string.IsNullOrWhiteSpace(t) ? (IsInternal ? "RenbeMex" : DisplayUrl) : t;
            if (!IsPrivate && Svc.Settings.Current.SaveHistory && IsWeb) Svc.History.SetTitle(Url, t);
        };
        core.HistoryChanged += (_, _) => { CanGoBack = core.CanGoBack; CanGoForward = core.CanGoForward; };

        core.NewWindowRequested += OnNewWindowRequested;
        core.WindowCloseRequested += (_, _) => Host.RequestClose(this);
        core.ContainsFullScreenElementChanged += (_, _) =>
            Host.OnFullscreenChanged(this, core.ContainsFullScreenElement);
        core.ProcessFailed += OnProcessFailed;
        core.DownloadStarting += (_, e) => DownloadManager.Handle(e, IsPrivate);

        // Messages are forwarded only when both the tab and the frame sending them are internal,
        // so a web page cannot drive the host.
        core.WebMessageReceived += (_, e) =>
        {
            if (!IsInternal || !InternalUrls.IsInternalWeb(e.Source)) return;
            Host.OnInternalMessage(this, e.WebMessageAsJson);
        };

        core.IsDocumentPlayingAudioChanged += (_, _) => IsPlayingAudio = core.IsDocumentPlayingAudio;
        core.IsMutedChanged += (_, _) => IsMuted = core.IsMuted;

        // The "*" filter with context All routes every request through OnWebResourceRequested,
        // which is why that handler must skip internal hosts.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += OnWebResourceRequested;

        // Subscribing throws on runtimes without the favicon API, so the flag switches completion
        // handling to the script-based fallback.
        try { core.FaviconChanged += OnFaviconChanged; }
        catch (Exception) { _faviconApi = false; }

        Controller = View!.GetController();
        if (Controller is not null)
        {
            Controller.AcceleratorKeyPressed += (_, e) =>
            {
                // Only key-down events are passed on, so each shortcut fires once per press; when
                // the host handles one, Handled keeps the page from seeing the key.
                if (e.KeyEventKind is not CoreWebView2KeyEventKind.KeyDown and not CoreWebView2KeyEventKind.SystemKeyDown) return;
                if (Host.HandleShortcut(e.VirtualKey, Native.Ctrl, Native.Shift, Native.Alt)) e.Handled = true;
            };
            Controller.GotFocus += (_, _) => Host.OnViewFocused(this);
        }
        // The setting is a percentage: 125 becomes a zoom factor of 1.25.
        View!.ZoomFactor = s.DefaultZoomPercent / 100.0;
    }

    // ----------------------------------------------------------------- settings

    /// <summary>Applique les paramètres courants. Certains réglages exigent un nouvel onglet (traités à l'ouverture).</summary>
    public async void ApplySettings(AppSettings s)
    {
        var core = Core;
        if (core is null) return;
        try
        {
            var cs = core.Settings;
            cs.AreDevToolsEnabled = s.DevToolsEnabled;
            // Password saving and autofill are always off in private tabs, whatever the settings
            // say.
            cs.IsPasswordAutosaveEnabled = s.SavePasswords && !IsPrivate;
            cs.IsGeneralAutofillEnabled = s.Autofill && !IsPrivate;
            if (!string.IsNullOrWhiteSpace(s.UserAgent)) cs.UserAgent = s.UserAgent;

            try
            {
                // Unknown values fall back to Balanced; older runtimes throw on this property, and
                // the error is swallowed so the other settings still apply.
                core.Profile.PreferredTrackingPreventionLevel = s.TrackingPrevention switch
                {
                    "off" => CoreWebView2TrackingPreventionLevel.None,
                    "basic" => CoreWebView2TrackingPreventionLevel.Basic,
                    "strict" => CoreWebView2TrackingPreventionLevel.Strict,
                    _ => CoreWebView2TrackingPreventionLevel.Balanced,
                };
            }
            catch { /* runtime plus ancien */ }

            // CSS / JS utilisateur (avancé)
            if (_scriptId is not null) { core.RemoveScriptToExecuteOnDocumentCreated(_scriptId); _scriptId = null; }
            // The previous script is removed first, so applying settings several times never
            // stacks scripts; a null result leaves no script at all.
            var script = BuildUserScript(s);
            if (script is not null) _scriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
        }
        catch (Exception ex) { Log.Error("apply-settings", ex); }
    }

    private string? _scriptId;

    /// <summary>
    /// CSS utilisateur (réglages → avancé) : injecté automatiquement dans chaque page web.
    /// Le script utilisateur est un JS multi-ligne réel placé tel quel dans l'IIFE
    /// (pas de backticks ni de "\n" littéraux qui s'échapperaient) : les commentaires de ligne
    /// de l'utilisateur ne peuvent donc plus jamais remplacer son script par un artefact.
    /// </summary>
    private static string? BuildUserScript(AppSettings s)
    {
        var css = s.UserCss?.Trim();
        var js = s.UserScript?.Trim();
        // Returns null when both the CSS and the script are empty or blank, so nothing is
        // injected.
        if (string.IsNullOrEmpty(css) && string.IsNullOrEmpty(js)) return null;

        // The wrapper returns early on the internal host, so user code never runs inside the
        // browser's own pages.
        var sb = new System.Text.StringBuilder("(function(){ if (location.hostname === 'eldevo.example') return;\n");
        if (!string.IsNullOrEmpty(css))
            sb.Append("var __css = ").Append(System.Text.Json.JsonSerializer.Serialize(css)).Append(";\n")
              .Append("function __add(){ var s=document.createElement('style'); s.setAttribute('data-eldevo','user-css'); s.textContent=__css; (document.head||document.documentElement).appendChild(s); }\n")
              .Append("if (document.documentElement) __add(); else document.addEventListener('DOMContentLoaded', __add);\n");
        if (!string.IsNullOrEmpty(js))
            sb.Append("try {\n").Append(js).Append("\n} catch(e) { console.error('[EldeVo user script]', e); }\n");
        sb.Append("})();");
        return sb.ToString();
    }

    // --------------------------------------------------------------- navigation

    public void Navigate(string url)
    {
        var dest = InternalUrls.ToWeb(url);
        // Url is set before the engine exists, so the address bar shows the destination at once.
        Url = dest;
        if (IsInternal) Favicon = AppIcons.Logo;
        // When the engine is not ready the URL is queued for InitAsync; an internal page also gets
        // its title now, unless the tab already has a custom title.
        if (Core is null) { PendingUrl = dest; if (IsInternal && (string.IsNullOrWhiteSpace(Title) || Title == "Nouvel onglet" || Title == "RenbeMex")) Title = InternalUrls.TitleFor(dest); return; }
        // A suspended tab must be resumed before it can navigate.
        Wake();
        Core.Navigate(dest);
    }
    public void Reload() { if (Core is null) return; Wake(); Core.Reload(); }
    public void Stop() => Core?.Stop();
    public void GoBack() { if (Core?.CanGoBack == true) Core.GoBack(); }
    public void GoForward() { if (Core?.CanGoForward == true) Core.GoForward(); }

    public double Zoom
    {
        get => View?.ZoomFactor ?? 1.0;
        // The value is rounded to steps of 0.05 and kept between 0.25 and 5.0: 1.137 times 20 is
        // 22.74, which rounds to 23 and gives 1.15.
        set { if (View is not null) View.ZoomFactor = Math.Clamp(Math.Round(value * 20) / 20, 0.25, 5.0); }
    }

    public async Task<bool> FindAsync(string text, bool forward)
    {
        if (Core is null || string.IsNullOrEmpty(text)) return false;
        // The arguments to window.find are: case-insensitive, backwards when searching back,
        // wrapping at the ends, and no whole-word, frame or dialog options; the script result is
        // JSON, so a hit comes back as the text "true".
        var r = await Core.ExecuteScriptAsync(
            $"window.find({System.Text.Json.JsonSerializer.Serialize(text)}, false, {(forward ? "false" : "true")}, true, false, false, false)");
        return r == "true";
    }
    public void ClearFind() => Core?.ExecuteScriptAsync("window.getSelection().removeAllRanges()");

    /// <summary>Envoie un message à la page interne (objet sérialisé en JSON).</summary>
    public void PostJson(object payload)
    {
        // Serialisation or posting errors are logged, so a failed message never reaches the
        // caller.
        try { Core?.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(payload, Json.Compact)); }
        catch (Exception ex) { Log.Error("post-message", ex); }
    }

    // ------------------------------------------------------------------- events

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        var uri = e.Uri;
        // HTTPS-only upgrades plain http navigations, except to local hosts and to hosts listed in
        // HttpExceptions.
        if (UrlUtil.IsHttp(uri) && Svc.Settings.Current.HttpsOnly
            && uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            var host = UrlUtil.HostOf(uri);
            if (!UrlUtil.IsLocalHost(host) && !HttpExceptions.Contains(host))
            {
                e.Cancel = true;
                var upgraded = "https://" + uri[7..];
                // The pair is kept so OnNavigationCompleted can tell that a failed load was this
                // upgrade and show the original http URL.
                _httpsUpgrade = (upgraded, uri);
                // The new navigation is posted to the dispatcher, so it starts after the cancelled
                // one has finished being handled.
                View!.Dispatcher.BeginInvoke(() => Core?.Navigate(upgraded));
                return;
            }
        }
        NavUrl = uri;
        IsLoading = true;
        // Redirects keep the blocked-request count and favicon; only a new top-level navigation
        // resets them.
        if (!e.IsRedirected)
        {
            BlockedCount = 0;
            var host = FastHost(uri);
            // The favicon is swapped only when the host changes, using the logo for internal pages
            // and the cached icon otherwise.
            if (host != _pageHost) Favicon = InternalUrls.IsInternalWeb(uri) ? AppIcons.Logo : FaviconCache.Get(host);
        }
    }

    private (string upgraded, string http)? _httpsUpgrade;

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        IsLoading = false;
        var core = Core!;
        // Erreur réseau (le succès passe par SourceChanged, avec l'URL finale, redirections comprises)
        if (!e.IsSuccess && !string.IsNullOrEmpty(core.Source) && core.Source != Url) Url = core.Source;
        if (e.IsSuccess)
        {
            if (!IsPrivate && Svc.Settings.Current.SaveHistory && IsWeb) Svc.History.Visit(Url, core.DocumentTitle);
            if (IsInternal) Favicon = AppIcons.Logo;
            else if (!_faviconApi && IsWeb) _ = FetchFaviconFallbackAsync();
        }
        else if (_httpsUpgrade is (var upg, var http) && NavUrl == upg && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
        {
            _httpsUpgrade = null;
            // HTTPS-only n'a pas pu prouver que le site supporte https : on le dit
            var page = "https://eldevo.example/error.html?reason=https-only&url=" + Uri.EscapeDataString(http);
            View!.Dispatcher.BeginInvoke(() => Core?.Navigate(page));
        }
    }

    private async void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Réglage « liens en arrière-plan » → nouvel onglet sans activation.
        var background = Svc.Settings.Current.OpenLinksInBackground && e.IsUserInitiated && !e.WindowFeatures.HasSize;
        // The deferral keeps the request open across the await; it is completed in finally on
        // every path.
        var deferral = e.GetDeferral();
        try
        {
            var core = await Host.CreatePopupTabAsync(this, background);
            // A popup engine from the host becomes the new window; when none comes back or
            // creation throws, the URL opens in an ordinary new tab, so the link is never lost.
            if (core is not null) { e.NewWindow = core; e.Handled = true; return; }
            // WebView2 capricieux (surtout hors premier plan) : on ouvre l'URL dans un nouvel onglet,
            // sinon le bouton resterait sans effet
            e.Handled = true;
            Host.OpenInNewTab(this, e.Uri, background);
        }
        catch (Exception ex)
        {
            Log.Error("new-window", ex);
            e.Handled = true;
            Host.OpenInNewTab(this, e.Uri, background);
        }
        finally { deferral.Complete(); }
    }

    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        Log.Write($"ProcessFailed {e.ProcessFailedKind} reason={e.Reason} url={Url}");
        // Crash ou blocage du processus de rendu : on recharge l'onglet
        if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited
            or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
        {
            // Reload is posted to the dispatcher and any exception from it is ignored, so
            // recovering from a crashed renderer cannot fault the event.
            View?.Dispatcher.BeginInvoke(() => { try { Core?.Reload(); } catch { } });
        }
    }

    private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var req = e.Request;
        var uri = req.Uri;
        // Sécurité : on ne touche jamais aux pages internes (le filtre "*" intercepte tout)
        if (uri.StartsWith("https://eldevo.example", StringComparison.OrdinalIgnoreCase)
            || uri.StartsWith("https://wallpapers.eldevo.example", StringComparison.OrdinalIgnoreCase)) return;

        // DNT / GPC
        if (Svc.Settings.Current.SendDoNotTrack)
        {
            req.Headers.SetHeader("DNT", "1");
            req.Headers.SetHeader("Sec-GPC", "1");
        }

        var ad = Svc.AdBlock;
        if (!ad.Enabled) return;

        // The tab's own main document is never blocked, even when its host matches a block rule.
        if (e.ResourceContext == CoreWebView2WebResourceContext.Document && uri == NavUrl) return; // document principal
        var host = FastHost(uri);
        if (!ad.ShouldBlock(host, _pageHost)) return;

        // A blocked request gets a 403 text response instead of reaching the network; the global
        // counter is incremented with Interlocked, so it stays correct if several threads update
        // it.
        e.Response = Core!.Environment.CreateWebResourceResponse(null, 403, "Blocked by RenbeMex", "Content-Type: text/plain");
        BlockedCount++;
        Interlocked.Increment(ref ad.TotalBlocked);
    }

    /// <summary>Host d'une URL sans passer par <see cref="Uri"/>.</summary>
    internal static string FastHost(string url)
    {
        var i = url.IndexOf("://", StringComparison.Ordinal);
        // A URL without "://" has no host, so it yields an empty string.
        if (i < 0) return "";
        int start = i + 3, end = url.IndexOfAny(new[] { '/', ':', '?', '#' }, start);
        // The user info may hold a ':' before its '@', so the '@' is looked for up to the path.
        var stop = url.IndexOfAny(new[] { '/', '?', '#' }, start);
        var at = url.IndexOf('@', start, (stop < 0 ? url.Length : stop) - start);
        if (at >= 0) { start = at + 1; end = url.IndexOfAny(new[] { '/', ':', '?', '#' }, start); }
        return (end < 0 ? url[start..] : url[start..end]).ToLowerInvariant();
    }

    private async void OnFaviconChanged(object? sender, object e)
    {
        // The host is captured before the awaits, so the icon is cached under the page it came from.
        var host = _pageHost;
        try
        {
            // Internal pages always show the logo instead of the page's own icon.
            if (IsInternal) { Favicon = AppIcons.Logo; return; }
            using var stream = await Core!.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png);
            // A null stream clears the icon, so the letter placeholder is shown.
            if (stream is null) { Favicon = null; return; }
            var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            ms.Position = 0;
            var img = new WMI.BitmapImage();
            img.BeginInit();
            img.CacheOption = WMI.BitmapCacheOption.OnLoad;
            // Decoding at 32 pixels wide keeps memory small; freezing lets the image be shared and
            // stored in the cache.
            img.DecodePixelWidth = 32;
            img.StreamSource = ms;
            img.EndInit();
            img.Freeze();
            Favicon = img;
            // Private tabs show the icon but never write it to the shared cache.
            if (!IsPrivate) FaviconCache.Store(host, ms.ToArray(), img);
        }
        catch (Exception ex) { Log.Error("favicon", ex); }
    }

    /// <summary>Repli favicon : quand GetFaviconAsync est indisponible (runtime ancien).</summary>
    private async Task FetchFaviconFallbackAsync()
    {
        var host = _pageHost;
        try
        {
            // Favicon déclaré dans la page, sinon le standard /favicon.ico de l'origine
            var js = "(function(){var l=document.querySelector('link[rel~=\"icon\"],link[rel=\"shortcut icon\"],link[rel=\"apple-touch-icon\"]');return l?l.href:(location.origin+'/favicon.ico');})()";
            var href = System.Text.Json.JsonSerializer.Deserialize<string>(await Core!.ExecuteScriptAsync(js));
            // The host is checked again after each await, so an icon that arrives after the user
            // has navigated away is discarded.
            if (!UrlUtil.IsHttp(href) || host != _pageHost) return;
            // The download is cancelled after four seconds, and anything empty or larger than 512
            // KB is ignored.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            var bytes = await Svc.Http.GetByteArrayAsync(href, cts.Token);
            if (bytes.Length == 0 || bytes.Length > 512 * 1024 || host != _pageHost) return;
            var img = new WMI.BitmapImage();
            using (var ms = new MemoryStream(bytes))
            {
                img.BeginInit();
                img.CacheOption = WMI.BitmapCacheOption.OnLoad;
                img.DecodePixelWidth = 32;
                img.StreamSource = ms;
                img.EndInit();
            }
            img.Freeze();
            Favicon = img;
            if (!IsPrivate) FaviconCache.Store(host, bytes, img);
        }
        catch { /* pas de favicon : la lettre reste */ }
    }

    // ------------------------------------------------------------------ activité

    /// <summary>Affiché / masqué : en mode Économie, les onglets inactifs descendent en mémoire.</summary>
    public void SetActive(bool active)
    {
        IsSelected = active;
        if (View is null) return;
        View.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        if (active) { LastActiveUtc = DateTime.UtcNow; Wake(); }
        else LastActiveUtc = DateTime.UtcNow;
        try
        {
            if (Core is not null)
                Core.MemoryUsageTargetLevel = !active && Svc.Settings.Current.EcoMode
                    ? CoreWebView2MemoryUsageTargetLevel.Low
                    : CoreWebView2MemoryUsageTargetLevel.Normal;
        }
        catch { }
    }

    public async Task SleepAsync()
    {
        // Tabs that are selected, playing audio, loading, internal or already asleep are never
        // suspended.
        if (Core is null || IsSleeping || IsSelected || IsPlayingAudio || IsLoading || IsInternal) return;
        try { if (await Core.TrySuspendAsync()) IsSleeping = true; }
        catch (Exception ex) { Log.Error("sleep", ex); }
    }

    public void Wake()
    {
        if (Core is null || !IsSleeping) return;
        try { Core.Resume(); }
        catch (Exception ex) { Log.Error("wake", ex); }
        // The flag is cleared even when Resume throws, so the tab is not treated as asleep
        // forever.
        IsSleeping = false;
    }

    public void ToggleMute()
    {
        if (Core is null) return;
        // The state is read back from the engine, and ShowAudio is raised here because the IsMuted
        // setter does not raise it.
        Core.IsMuted = !Core.IsMuted;
        IsMuted = Core.IsMuted;
        Raise(nameof(ShowAudio));
    }

    // ----------------------------------------------------------------- fermeture

    public void Close()
    {
        if (View is null) return;
        try
        {
            Host.WebHost.Children.Remove(View);
            View.Dispose();
        }
        catch (Exception ex) { Log.Error("tab-close", ex); }
        // Clearing View also makes Core null, so IsReady turns false and later calls on the tab do
        // nothing.
        View = null;
    }
}
