using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using RenbeMex.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace RenbeMex;

/// <summary>Une fenêtre du navigateur : onglets, barre d'adresse, favoris, téléchargements et raccourcis.</summary>
internal partial class MainWindow : Window, ITabHost
{
    /// <summary>Les fenêtres privées partagent un environnement volatil, supprimé avec la dernière d'entre elles.</summary>
    private static BrowserEnvironment? _privateEnv;

    private readonly BrowserEnvironment _env;
    private readonly ObservableCollection<BrowserTab> _tabs = new();
    private readonly Stack<ClosedTab> _closed = new();
    /// <summary>
    /// Idle tabs are checked once a minute, so a tab can sleep up to a minute after its limit.
    /// </summary>
    private readonly DispatcherTimer _sleepTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    private BrowserTab? _current;
    private CancellationTokenSource? _suggestCts;
    /// <summary>
    /// _settingAddress tells Address_TextChanged that the text was set by code, not typed.
    /// </summary>
    private bool _fullscreen, _settingAddress;
    private (WindowStyle Style, WindowState State, ResizeMode Resize) _beforeFullscreen;
    /// <summary>Largeur de la colonne des onglets à gauche, dépliée et repliée (les icônes seules).</summary>
    private const double VerticalTabsWidth = 240, VerticalTabsCollapsedWidth = 48;
    private WebView2? _sidebarView;
    private Task? _sidebarInit;
    private string? _sidebarAppId;

    public MainWindow(bool isPrivate)
    {
        IsPrivate = isPrivate;
        // Every private window shares the first private environment. Its folder is the first 8 hex
        // digits of a new GUID, for example "3f2a9c1b". OnClosed deletes it with the last private
        // window.
        _env = isPrivate
            ? _privateEnv ??= new BrowserEnvironment(Path.Combine(AppPaths.PrivateRoot, Guid.NewGuid().ToString("N")[..8]), isPrivate: true)
            : Svc.Normal;
        InitializeComponent();
        TabStrip.ItemsSource = _tabs;
        VerticalTabs.ItemsSource = _tabs;
        // OnClosing counts normal windows from App.Browsers, so each window registers itself here
        // and removes itself in OnClosed.
        App.Browsers.Add(this);

        // These service and static events hold this window. OnClosed unsubscribes each one.
        Svc.Settings.Changed += OnSettingsChanged;
        Svc.Bookmarks.Changed += OnBookmarksChanged;
        Svc.Downloads.Changed += OnDownloadsChanged;
        DownloadManager.Started += OnDownloadStarted;
        Updater.ReadyChanged += OnUpdateReady;
        _sleepTimer.Tick += (_, _) => SleepIdleTabs();
        _sleepTimer.Start();

        RefreshBookmarksBar();
        RefreshDownloads();
        UpdateTitle();
        ApplyLayout();
    }

    public bool IsPrivate { get; }
    public Panel WebHost => ViewHost;

    // ------------------------------------------------------------------ App

    public Task StartAsync(IEnumerable<string> urls, bool firstRun)
    {
        var list = urls.ToList();
        var s = Svc.Settings.Current;
        // Only the first normal window restores, and only when Startup is "restore". New windows
        // from OpenWindow pass firstRun false.
        var session = firstRun && !IsPrivate && s.Startup == "restore" ? Svc.Session.Load() : null;
        if (session is { Tabs.Count: > 0 })
        {
            // Seul l'onglet actif charge : les autres gardent leur PendingUrl jusqu'à leur première sélection.
            var active = Math.Clamp(session.Active, 0, session.Tabs.Count - 1);
            foreach (var saved in session.Tabs)
            {
                var tab = AddTab(saved.Url, _tabs.Count, select: false);
                tab.IsPinned = saved.Pinned;
                if (!string.IsNullOrWhiteSpace(saved.Title)) tab.Title = saved.Title;
            }
            LayoutTabs();
            // When launch links exist, the first link is selected instead of the restored active
            // tab.
            if (list.Count == 0) Select(_tabs[active]);
        }
        else if (list.Count == 0) AddTab(s.Startup == "newtab" ? "eldevo://newtab" : s.HomePage, 0, select: true);
        // Les liens du lancement s'ajoutent après la session reprise ; le premier est sélectionné.
        for (var i = 0; i < list.Count; i++) AddTab(list[i], _tabs.Count, select: i == 0);
        // Première fenêtre normale : l'accueil tant qu'il n'est pas fait, puis la question du navigateur par défaut.
        if (firstRun && !IsPrivate)
        {
            if (!s.WelcomeDone) AddTab("eldevo://welcome", _tabs.Count, select: true);
            // At ApplicationIdle the window is already shown. Before the welcome is done this call
            // does nothing, and welcome-done triggers it again.
            Dispatcher.BeginInvoke(PromptDefaultBrowser, DispatcherPriority.ApplicationIdle);
        }
        return Task.CompletedTask;
    }

    /// <summary>Une seule fois, l'accueil fait : faire de RenbeMex le navigateur par défaut ?</summary>
    private void PromptDefaultBrowser()
    {
        var s = Svc.Settings.Current;
        if (!s.WelcomeDone || s.DefaultBrowserPrompted) return;
        var yes = MessageBox.Show(this, "Faire de RenbeMex votre navigateur par défaut ?", "RenbeMex",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        // The flag is set whatever the answer, so the question is never asked twice.
        Svc.Settings.Patch(new JsonObject { ["defaultBrowserPrompted"] = true });
        if (yes) DefaultBrowser.RegisterAndOpenSettings();
    }

    public void OpenUrl(string url, bool newTab)
    {
        if (newTab || _current is null) AddTab(url, _tabs.Count, select: true);
        else _current.Navigate(url);
    }

    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public void BroadcastToInternalTabs(string type, object payload)
    {
        // Only internal pages receive these payloads, never web pages.
        foreach (var tab in _tabs.Where(t => t.IsInternal)) tab.PostJson(new { type, data = payload });
    }

    // ------------------------------------------------------------------ ITabHost

    public void OpenInNewTab(BrowserTab opener, string url, bool background)
        => AddTab(url, _tabs.IndexOf(opener) + 1, select: !background);

    public async Task<CoreWebView2?> CreatePopupTabAsync(BrowserTab opener, bool background)
    {
        // No address is loaded: the popup's CoreWebView2 is handed back to the caller instead.
        var tab = AddTab(null, _tabs.IndexOf(opener) + 1, select: !background);
        try
        {
            var core = await tab.PrepareForPopupAsync();
            if (core is not null) return core;
        }
        catch (Exception ex) { Log.Error("popup", ex); }
        // L'appelant ouvre alors l'adresse dans un onglet ordinaire : l'onglet vide disparaît.
        CloseTab(tab, remember: false);
        return null;
    }

    public void RequestClose(BrowserTab tab) => CloseTab(tab);

    public void OnFullscreenChanged(BrowserTab tab, bool on) => SetFullscreen(on);

    public void OnViewFocused(BrowserTab tab)
    {
        SuggestPopup.IsOpen = false;
        DownloadsPopup.IsOpen = false;
    }

    /// <summary>Table des raccourcis, commune au WebView2 (AcceleratorKeyPressed) et à la fenêtre.</summary>
    public bool HandleShortcut(uint virtualKey, bool ctrl, bool shift, bool alt)
    {
        switch (virtualKey)
        {
            // The first matching case wins, so Ctrl+Maj+T must come before Ctrl+T, whose guard
            // also holds with Shift.
            case 0x54 when ctrl && shift: ReopenClosedTab(); return true;                 // Ctrl+Maj+T
            case 0x54 when ctrl: NewTab(); return true;                                    // Ctrl+T
            // Fermé après le retour d'AcceleratorKeyPressed, pas pendant : son WebView2 y est encore utilisé.
            case 0x57 when ctrl: if (_current is { } open) Dispatcher.BeginInvoke(() => CloseTab(open)); return true; // Ctrl+W
            case 0x09 when ctrl: CycleTab(shift ? -1 : 1); return true;                    // Ctrl+Tab
            case 0x4C when ctrl: FocusAddress(); return true;                              // Ctrl+L
            case 0x46 when ctrl: ShowFind(); return true;                                  // Ctrl+F
            // F5 shares the Ctrl+R body and has no modifier guard, so it reloads with any
            // modifiers.
            case 0x74:                                                                     // F5
            case 0x52 when ctrl: _current?.Reload(); return true;                          // Ctrl+R
            case 0x25 when alt: _current?.GoBack(); return true;                           // Alt+Gauche
            case 0x27 when alt: _current?.GoForward(); return true;                        // Alt+Droite
            case 0xBB or 0x6B when ctrl: ZoomBy(0.1); return true;                         // Ctrl+=
            case 0xBD or 0x6D when ctrl: ZoomBy(-0.1); return true;                        // Ctrl+-
            case 0x30 or 0x60 when ctrl:                                                   // Ctrl+0
                if (_current is not null) _current.Zoom = Svc.Settings.Current.DefaultZoomPercent / 100.0;
                return true;
            case 0x44 when ctrl: ToggleBookmark(); return true;                            // Ctrl+D
            case 0x4E when ctrl: OpenWindow(shift); return true;                           // Ctrl+N, Ctrl+Maj+N
            case 0x7A: SetFullscreen(!_fullscreen); return true;                           // F11
            case 0x1B when _fullscreen:                                                    // Échap
                // The page's own fullscreen element is left first, then the window's fullscreen.
                // Outside fullscreen, Escape is not handled and reaches the page.
                if (_current?.Core?.ContainsFullScreenElement == true) _current.Core.ExecuteScriptAsync("document.exitFullscreen()");
                SetFullscreen(false);
                return true;
        }
        // Returning false lets the key go on to the page or the focused control.
        return false;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Le WebView2 d'un onglet relaie aussi ici les touches de sa page : BrowserTab les traite déjà.
        if (e.OriginalSource is WebView2 view && _tabs.Any(t => ReferenceEquals(t.View, view))) return;
        // While Alt is held, WPF reports Key.System and the real key in SystemKey. Alt+Gauche
        // relies on this.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var m = Keyboard.Modifiers;
        if (HandleShortcut((uint)KeyInterop.VirtualKeyFromKey(key), m.HasFlag(ModifierKeys.Control), m.HasFlag(ModifierKeys.Shift), m.HasFlag(ModifierKeys.Alt)))
            e.Handled = true;
    }

    // ------------------------------------------------------------------ onglets

    private BrowserTab AddTab(string? url, int index, bool select)
    {
        var tab = new BrowserTab(_env, this);
        // Any PropertyChanged raised by this first Navigate comes before the subscription and does
        // not reach OnTabChanged.
        if (url is not null) tab.Navigate(url);
        tab.PropertyChanged += OnTabChanged;
        // An opener missing from the list gives IndexOf -1 + 1 = 0, so the tab goes first. A
        // too-large index appends.
        _tabs.Insert(Math.Clamp(index, 0, _tabs.Count), tab);
        LayoutTabs();
        // Select enregistre déjà la session.
        if (select) Select(tab);
        else SaveSession();
        return tab;
    }

    private void NewTab()
    {
        AddTab("eldevo://newtab", _tabs.Count, select: true);
        FocusAddress();
    }

    private async void Select(BrowserTab tab)
    {
        // Reselecting the current tab would otherwise deactivate it and save the session again.
        if (ReferenceEquals(_current, tab)) return;
        _current?.SetActive(false);
        _current = tab;
        Toolbar.DataContext = tab;
        UpdateAddress(force: true);
        UpdateStar();
        UpdateTitle();
        SaveSession();
        try
        {
            // View creation starts before SetActive and is awaited afterwards. Failures are only
            // logged, since nothing awaits this async void.
            var init = tab.EnsureViewAsync();
            tab.SetActive(true);
            await init;
        }
        catch (Exception ex) { Log.Error("select-tab", ex); }
    }

    private void CloseTab(BrowserTab tab, bool remember = true)
    {
        var i = _tabs.IndexOf(tab);
        if (i < 0) return;
        // Only tabs with an address are remembered. The stack reopens the most recently closed
        // first.
        if (remember && !string.IsNullOrEmpty(tab.Url)) _closed.Push(new ClosedTab(tab.Url, tab.Title, tab.IsPinned));
        tab.PropertyChanged -= OnTabChanged;
        _tabs.RemoveAt(i);
        // La dernière : sa vue vit jusqu'à la fermeture de la fenêtre, pour les effacements de sortie (OnClosing).
        if (_tabs.Count == 0) { Closed += (_, _) => tab.Close(); Close(); return; }
        tab.Close();
        LayoutTabs();
        if (!ReferenceEquals(_current, tab)) { SaveSession(); return; }
        // Clearing _current keeps Select from skipping and from calling SetActive on the removed
        // tab.
        _current = null;
        // This picks the tab that took its place, or the new last one. Closing index 3 of 4
        // selects index 2.
        Select(_tabs[Math.Min(i, _tabs.Count - 1)]);
    }

    private void ReopenClosedTab()
    {
        if (!_closed.TryPop(out var closed)) return;
        var tab = AddTab(closed.Url, _tabs.Count, select: true);
        tab.IsPinned = closed.Pinned;
        if (!string.IsNullOrWhiteSpace(closed.Title)) tab.Title = closed.Title;
        // AddTab laid out the tab before IsPinned was set, so the pinned width is applied again
        // here.
        LayoutTabs();
    }

    private void CycleTab(int step)
    {
        if (_current is null || _tabs.Count < 2) return;
        // Adding Count keeps the result positive going back from the first tab: (0 - 1 + 5) % 5 =
        // 4.
        Select(_tabs[(_tabs.IndexOf(_current) + step + _tabs.Count) % _tabs.Count]);
    }

    /// <summary>
    /// Largeur des onglets : les épinglés restent étroits, les autres se partagent la bande ; à gauche, tous
    /// s'étirent sur la largeur que la colonne leur laisse (barre de défilement ôtée), sans titre ni bouton de
    /// fermeture quand elle est repliée.
    /// </summary>
    private void LayoutTabs()
    {
        var s = Svc.Settings.Current;
        if (s.TabsPosition == "left")
        {
            // A NaN width lets the column stretch the tab.
            foreach (var t in _tabs) { t.TabWidth = double.NaN; t.ShowTitle = t.ShowClose = !s.VerticalTabsCollapsed; }
            return;
        }
        var pinned = _tabs.Count(t => t.IsPinned);
        var others = _tabs.Count - pinned;
        // Each pinned tab reserves 44 and every tab a margin of 4. A 1000 strip with 2 pinned out
        // of 8 leaves 880 for 6 tabs, which is about 147 each.
        var room = TabStrip.ActualWidth - pinned * 44 - _tabs.Count * 4;
        // Before the first measure ActualWidth is 0, so room is negative and the width is 220.
        var width = others > 0 && room > 0 ? Math.Clamp(room / others, 72, 220) : 220;
        foreach (var t in _tabs) { t.TabWidth = t.IsPinned ? 40 : width; t.ShowTitle = t.ShowClose = true; }
    }

    private void OnTabChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not BrowserTab tab) return;
        // A URL change on any tab saves the session, not just on the current one.
        if (e.PropertyName == nameof(BrowserTab.Url)) SaveSession();
        if (!ReferenceEquals(tab, _current)) return;
        switch (e.PropertyName)
        {
            case nameof(BrowserTab.DisplayUrl): UpdateAddress(); break;
            case nameof(BrowserTab.Url): UpdateStar(); break;
            case nameof(BrowserTab.Title): UpdateTitle(); break;
        }
    }

    private void SleepIdleTabs()
    {
        var minutes = Svc.Settings.Current.SleepTabsMinutes;
        // 0 turns sleeping off.
        if (minutes == 0) return;
        var limit = DateTime.UtcNow.AddMinutes(-minutes);
        // The tabs are copied before SleepAsync runs, which is not awaited.
        foreach (var tab in _tabs.Where(t => !t.IsSelected && t.LastActiveUtc < limit).ToList()) _ = tab.SleepAsync();
    }

    private void SaveSession()
    {
        // Private windows never write a session.
        if (IsPrivate) return;
        // L'instantané est pris maintenant, sur le fil de l'interface.
        var kept = _tabs.Where(t => t.Url.Length > 0).ToList();
        var data = new SessionData
        {
            Tabs = kept.Select(t => new SessionTab { Url = t.Url, Title = t.Title, Pinned = t.IsPinned }).ToList(),
            Active = _current is null ? 0 : Math.Max(0, kept.IndexOf(_current)),
        };
        // The lambda returns the snapshot taken here, not the tabs at write time.
        Svc.Session.SaveSoon(() => data);
    }

    private void UpdateTitle()
    {
        var title = _current is null ? "RenbeMex" : _current.Title + " — RenbeMex";
        Title = IsPrivate ? title + " (navigation privée)" : title;
    }

    private void Tab_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is BrowserTab tab) Select(tab);
    }

    private void Tab_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Clic du milieu : fermer l'onglet.
        if (e.ChangedButton == MouseButton.Middle && ((FrameworkElement)sender).DataContext is BrowserTab tab) CloseTab(tab);
    }

    private void TabClose_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is BrowserTab tab) CloseTab(tab);
        e.Handled = true;
    }

    private void TabMute_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is BrowserTab tab) tab.ToggleMute();
        e.Handled = true;
    }

    private void TabPin_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not BrowserTab tab) return;
        tab.IsPinned = !tab.IsPinned;
        // Les onglets épinglés se rangent en tête.
        _tabs.Move(_tabs.IndexOf(tab), Math.Min(_tabs.Count(t => t.IsPinned && !ReferenceEquals(t, tab)), _tabs.Count - 1));
        LayoutTabs();
        SaveSession();
    }

    private void NewTab_Click(object sender, RoutedEventArgs e) => NewTab();
    private void TabStrip_SizeChanged(object sender, SizeChangedEventArgs e) => LayoutTabs();

    private void CollapseTabs_Click(object sender, RoutedEventArgs e)
        => Svc.Settings.Patch(new JsonObject { ["verticalTabsCollapsed"] = !Svc.Settings.Current.VerticalTabsCollapsed });

    // ------------------------------------------------------------------ disposition et barre latérale

    /// <summary>Onglets en haut ou à gauche, barre latérale d'applis et son panneau : selon les réglages, masqués en plein écran.</summary>
    private void ApplyLayout()
    {
        var s = Svc.Settings.Current;
        var left = s.TabsPosition == "left";
        TabStripPanel.Visibility = left ? Visibility.Collapsed : Visibility.Visible;
        VerticalTabsPanel.Visibility = left && !_fullscreen ? Visibility.Visible : Visibility.Collapsed;
        VerticalTabsPanel.Width = s.VerticalTabsCollapsed ? VerticalTabsCollapsedWidth : VerticalTabsWidth;
        SidebarAppsList.ItemsSource = s.SidebarApps.Select(a => new SidebarAppVm(a)).ToList();
        SidebarAppsList.Visibility = s.ShowSidebar && !_fullscreen ? Visibility.Visible : Visibility.Collapsed;
        // If the open app was removed from the settings, its panel hides.
        var open = s.SidebarApps.Any(a => a.Id == _sidebarAppId);
        SidebarPanel.Visibility = open && s.ShowSidebar && !_fullscreen ? Visibility.Visible : Visibility.Collapsed;
        SidebarPanel.Width = s.SidebarPanelWidth;
        LayoutTabs();
    }

    private async void SidebarApp_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not SidebarAppVm app) return;
        // L'appli ouverte se cache ; une autre prend sa place dans le même panneau.
        _sidebarAppId = _sidebarAppId == app.Id ? null : app.Id;
        ApplyLayout();
        if (_sidebarAppId is null) return;
        try
        {
            // ??= creates the panel's WebView2 only once. A second click during creation awaits
            // the same task.
            await (_sidebarInit ??= InitSidebarAsync());
            // The open app may have changed or closed while waiting, so the check is made again.
            if (_sidebarAppId == app.Id) _sidebarView!.CoreWebView2.Navigate(app.Url);
        }
        catch (Exception ex) { Log.Error("sidebar", ex); }
    }

    /// <summary>Le WebView2 du panneau, créé au premier usage sur l'environnement de la fenêtre (privé en privé).</summary>
    private async Task InitSidebarAsync()
    {
        _sidebarView = new WebView2 { DefaultBackgroundColor = System.Drawing.ColorTranslator.FromHtml(Svc.Theme.Page) };
        SidebarHost.Children.Add(_sidebarView);
        await _sidebarView.EnsureCoreWebView2Async(await _env.GetAsync());
    }

    private void SidebarSplitter_DragDelta(object sender, DragDeltaEventArgs e)
        => SidebarPanel.Width = Math.Clamp(SidebarPanel.Width - e.HorizontalChange, 280, 900);

    private void SidebarSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
        => Svc.Settings.Patch(new JsonObject { ["sidebarPanelWidth"] = (int)SidebarPanel.Width });

    // ------------------------------------------------------------------ barre d'outils

    private void Back_Click(object sender, RoutedEventArgs e) => _current?.GoBack();
    private void Forward_Click(object sender, RoutedEventArgs e) => _current?.GoForward();

    private void ReloadOrStop_Click(object sender, RoutedEventArgs e)
    {
        if (_current?.IsLoading == true) _current.Stop();
        else _current?.Reload();
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => OpenUrl("eldevo://settings", newTab: true);

    private void ZoomBy(double step)
    {
        if (_current is not null) _current.Zoom += step;
    }

    private void OpenWindow(bool isPrivate)
    {
        var window = new MainWindow(isPrivate);
        window.Show();
        _ = window.StartAsync(Array.Empty<string>(), false);
    }

    private void FocusAddress()
    {
        Address.Focus();
        Address.SelectAll();
    }

    private void UpdateAddress(bool force = false)
    {
        // Text the user is typing is not overwritten unless forced, as on a tab switch or Escape.
        if (Address.IsKeyboardFocused && !force) return;
        _settingAddress = true;
        Address.Text = _current?.DisplayUrl ?? "";
        _settingAddress = false;
    }

    private void Address_GotFocus(object sender, KeyboardFocusChangedEventArgs e) => Address.SelectAll();

    private void Address_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // When focus moves into the suggestion list, the typed text is kept.
        if (!SuggestList.IsKeyboardFocusWithin) UpdateAddress();
    }

    private void Go(string url)
    {
        SuggestPopup.IsOpen = false;
        if (_current is null) { AddTab(url, _tabs.Count, select: true); return; }
        _current.Navigate(url);
        _current.View?.Focus();
        UpdateAddress();
    }

    private void Address_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                // A highlighted suggestion wins over the typed text.
                if (SuggestPopup.IsOpen && SuggestList.SelectedItem is Suggestion picked) Go(picked.Url);
                else if (!string.IsNullOrWhiteSpace(Address.Text)) Go(UrlUtil.Resolve(Address.Text, Svc.Settings.Current).Url);
                e.Handled = true;
                break;
            case Key.Escape:
                SuggestPopup.IsOpen = false;
                UpdateAddress(force: true);
                Address.SelectAll();
                e.Handled = true;
                break;
            case Key.Down or Key.Up when SuggestPopup.IsOpen && SuggestList.Items.Count > 0:
                var i = SuggestList.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
                // The lower bound -1 lets Up from the first row return to no selection, so Enter
                // uses the typed text.
                SuggestList.SelectedIndex = Math.Clamp(i, -1, SuggestList.Items.Count - 1);
                e.Handled = true;
                break;
        }
    }

    private async void Address_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_settingAddress || !Address.IsKeyboardFocused) return;
        // Each keystroke cancels the request of the previous one.
        _suggestCts?.Cancel();
        var cts = _suggestCts = new CancellationTokenSource();
        var text = Address.Text.Trim();
        if (text.Length == 0) { SuggestPopup.IsOpen = false; return; }

        var settings = Svc.Settings.Current;
        var resolved = UrlUtil.Resolve(text, settings);
        var rows = new List<Suggestion>
        {
            resolved.IsSearch
                ? new Suggestion { Text = text, Subtitle = "Rechercher avec " + resolved.Engine!.Name, Url = resolved.Url }
                : new Suggestion { Glyph = "\uE774", Text = text, Subtitle = "Ouvrir l'adresse", Url = resolved.Url },
        };
        // Local rows show at once; engine terms are appended later to the same list.
        rows.AddRange(Svc.History.Suggest(text).Select(h => new Suggestion
        {
            Glyph = "\uE81C", Text = string.IsNullOrWhiteSpace(h.Title) ? UrlUtil.Pretty(h.Url) : h.Title, Subtitle = UrlUtil.Pretty(h.Url), Url = h.Url,
        }));
        ShowSuggestions(rows);

        var engine = SearchEngines.Default(settings);
        // A null URL means the engine has no suggestion endpoint.
        if (!settings.SearchSuggestions || engine.BuildSuggestUrl(text) is not { } suggestUrl) return;
        try
        {
            // Une courte pause : on n'interroge le moteur qu'une fois la frappe posée.
            await Task.Delay(150, cts.Token);
            var json = await Svc.Http.GetStringAsync(suggestUrl, cts.Token);
            using var doc = JsonDocument.Parse(json);
            // Format OpenSearch : [requête, [termes…]]
            var terms = doc.RootElement[1].EnumerateArray().Select(t => t.GetString()).OfType<string>()
                .Where(t => !t.Equals(text, StringComparison.OrdinalIgnoreCase)).Take(5);
            // The text changed during the request, so these terms are stale.
            if (cts.IsCancellationRequested) return;
            rows.AddRange(terms.Select(t => new Suggestion { Text = t, Subtitle = engine.Name, Url = engine.BuildUrl(t) }));
            ShowSuggestions(rows);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.Write($"[suggest] {ex.Message}"); }
    }

    private void ShowSuggestions(List<Suggestion> rows)
    {
        // Each call gets a fresh copy: rows is extended after the first display, and a List raises
        // no change notice.
        SuggestList.ItemsSource = rows.ToList();
        SuggestList.SelectedIndex = -1;
        // The popup opens only while the address box still has focus.
        SuggestPopup.IsOpen = rows.Count > 0 && Address.IsKeyboardFocused;
    }

    private void SuggestList_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks outside a row find no container and are ignored.
        if (ItemsControl.ContainerFromElement(SuggestList, (DependencyObject)e.OriginalSource) is ListBoxItem { DataContext: Suggestion picked })
            Go(picked.Url);
    }

    // ------------------------------------------------------------------ favoris

    private void Star_Click(object sender, RoutedEventArgs e) => ToggleBookmark();

    private void ToggleBookmark()
    {
        if (_current is not { IsWeb: true } tab) return;
        // Toggling is by URL: an existing bookmark for the address is removed.
        if (Svc.Bookmarks.Find(tab.Url) is { } existing) Svc.Bookmarks.Remove(existing.Id);
        else Svc.Bookmarks.Add(tab.Title, tab.Url);
    }

    private void UpdateStar()
    {
        var saved = _current is { IsWeb: true } && Svc.Bookmarks.Find(_current.Url) is not null;
        StarButton.Content = saved ? "\uE735" : "\uE734";
        StarButton.ToolTip = saved ? "Retirer des favoris (Ctrl+D)" : "Ajouter aux favoris (Ctrl+D)";
        StarButton.IsEnabled = _current is { IsWeb: true };
    }

    private void OnBookmarksChanged() => Dispatcher.BeginInvoke(() => { RefreshBookmarksBar(); UpdateStar(); });

    private void RefreshBookmarksBar()
    {
        BookmarksBar.Visibility = Svc.Settings.Current.ShowBookmarksBar ? Visibility.Visible : Visibility.Collapsed;
        BookmarksBar.ItemsSource = Svc.Bookmarks.Children("").Where(b => b.InBar).Select(b => new BookmarkVm(b)).ToList();
    }

    private void Bookmark_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not BookmarkVm vm) return;
        if (vm.IsLink) { Go(vm.Url); return; }
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // The menu is built on each click, so it shows the folder's current content.
        FillFolderMenu(menu.Items, BookmarkStore.PathOf(vm.Bookmark));
        menu.IsOpen = true;
    }

    /// <summary>Le contenu d'un dossier de favoris, sous-dossiers en sous-menus.</summary>
    private void FillFolderMenu(ItemCollection items, string folder)
    {
        foreach (var b in Svc.Bookmarks.Children(folder))
        {
            var vm = new BookmarkVm(b);
            var item = new MenuItem
            {
                Header = new TextBlock { Text = b.Title }, ToolTip = vm.Tooltip,
                Icon = vm.Icon is { } icon ? new Image { Source = icon, Width = 16, Height = 16 } : null,
            };
            if (b.IsFolder) FillFolderMenu(item.Items, BookmarkStore.PathOf(b));
            else item.Click += (_, _) => Go(b.Url);
            items.Add(item);
        }
        // This placeholder also shows for each empty subfolder.
        if (items.Count == 0) items.Add(new MenuItem { Header = "(vide)", IsEnabled = false });
    }

    // ------------------------------------------------------------------ téléchargements

    private void OnDownloadsChanged() => Dispatcher.BeginInvoke(RefreshDownloads);

    private void RefreshDownloads()
    {
        // Each window lists only the downloads of its own kind, private or normal.
        var list = Svc.Downloads.All(IsPrivate).Select(d => new DownloadVm(d)).ToList();
        DownloadsList.ItemsSource = list;
        NoDownloads.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnDownloadStarted(DownloadRecord record)
    {
        if (record.Private == IsPrivate) Dispatcher.BeginInvoke(() => { RefreshDownloads(); DownloadsPopup.IsOpen = true; });
    }

    private void Downloads_Click(object sender, RoutedEventArgs e) => DownloadsPopup.IsOpen = !DownloadsPopup.IsOpen;
    private void ClearDownloads_Click(object sender, RoutedEventArgs e) => Svc.Downloads.Clear(IsPrivate);

    private void DownloadCancel_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is DownloadVm { IsActive: true } d) DownloadManager.Cancel(d.Id);
    }

    private void DownloadOpen_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is DownloadVm { IsDone: true } d) DownloadManager.Open(d.Id);
    }

    private void DownloadShow_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is DownloadVm d) DownloadManager.ShowInFolder(d.Id);
    }

    // ------------------------------------------------------------------ recherche dans la page

    private void ShowFind()
    {
        FindBar.Visibility = Visibility.Visible;
        FindBox.Focus();
        FindBox.SelectAll();
    }

    private async void Find(bool forward)
    {
        if (_current is null) return;
        var found = await _current.FindAsync(FindBox.Text, forward);
        // An empty search shows no "Aucun résultat".
        FindStatus.Text = found || FindBox.Text.Length == 0 ? "" : "Aucun résultat";
    }

    private void CloseFind()
    {
        FindBar.Visibility = Visibility.Collapsed;
        FindStatus.Text = "";
        _current?.ClearFind();
        _current?.View?.Focus();
    }

    private void FindBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Maj+Entrée searches backwards.
        if (e.Key == Key.Enter) { Find(!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)); e.Handled = true; }
        else if (e.Key == Key.Escape) { CloseFind(); e.Handled = true; }
    }

    private void FindNext_Click(object sender, RoutedEventArgs e) => Find(true);
    private void FindPrevious_Click(object sender, RoutedEventArgs e) => Find(false);
    private void FindClose_Click(object sender, RoutedEventArgs e) => CloseFind();

    // ------------------------------------------------------------------ plein écran

    private void SetFullscreen(bool on)
    {
        // A repeated call would overwrite _beforeFullscreen with the fullscreen state.
        if (on == _fullscreen) return;
        _fullscreen = on;
        ChromePanel.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        ApplyLayout();
        if (on)
        {
            _beforeFullscreen = (WindowStyle, WindowState, ResizeMode);
            // Sans bordure puis agrandie : la fenêtre couvre aussi la barre des tâches.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Going through Normal makes the maximize apply again with the new style when the
            // window was already maximized.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = _beforeFullscreen.Style;
            ResizeMode = _beforeFullscreen.Resize;
            WindowState = _beforeFullscreen.State;
        }
    }

    // ------------------------------------------------------------------ réglages et fermeture

    private void OnSettingsChanged(AppSettings s, IReadOnlyList<string> keys) => Dispatcher.BeginInvoke(() =>
    {
        ThemeService.Apply(Svc.Theme, s);
        foreach (var tab in _tabs) tab.ApplySettings(s);
        BroadcastToInternalTabs("theme", Svc.Theme.ToCssVars());
        // La page Nouvel onglet suit les réglages qu'elle affiche.
        BroadcastToInternalTabs("settings", Svc.Settings.ToJson());
        RefreshBookmarksBar();
        ApplyLayout();
    });

    /// <summary>Les données du profil persistant à effacer en quittant (ClearCookiesOnExit, ClearCacheOnExit).</summary>
    private static CoreWebView2BrowsingDataKinds ExitDataKinds(AppSettings s)
        => (s.ClearCookiesOnExit ? CoreWebView2BrowsingDataKinds.Cookies : 0) | (s.ClearCacheOnExit ? CoreWebView2BrowsingDataKinds.DiskCache : 0);

    /// <summary>Efface ces données par un CoreWebView2 encore vivant de cette fenêtre normale.</summary>
    public async Task ClearProfileDataOnExitAsync()
    {
        var kinds = ExitDataKinds(Svc.Settings.Current);
        // The current tab's core comes first, else any tab with one. Tabs without a view have a
        // null Core.
        var core = _current?.Core ?? _tabs.Select(t => t.Core).FirstOrDefault(c => c is not null);
        if (IsPrivate || kinds == 0 || core is null) return;
        try { await core.Profile.ClearBrowsingDataAsync(kinds); }
        catch (Exception ex) { Log.Error("clear-on-exit", ex); }
    }

    /// <summary>
    /// _profileCleared lets the second Close, after clearing, go through without clearing again.
    /// </summary>
    private bool _profileCleared;

    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // La dernière fenêtre normale : la fermeture attend les effacements, avant que les vues ne soient détruites.
        if (e.Cancel || _profileCleared || IsPrivate || App.Browsers.Count(w => !w.IsPrivate) > 1 || ExitDataKinds(Svc.Settings.Current) == 0) return;
        _profileCleared = true;
        // The first close is cancelled so the views stay alive while the data is cleared. Close
        // runs again once clearing is done.
        e.Cancel = true;
        await ClearProfileDataOnExitAsync();
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // The session is saved before the tabs are closed and unsubscribed.
        SaveSession();
        Svc.Settings.Changed -= OnSettingsChanged;
        Svc.Bookmarks.Changed -= OnBookmarksChanged;
        Svc.Downloads.Changed -= OnDownloadsChanged;
        DownloadManager.Started -= OnDownloadStarted;
        Updater.ReadyChanged -= OnUpdateReady;
        _sleepTimer.Stop();
        foreach (var tab in _tabs) { tab.PropertyChanged -= OnTabChanged; tab.Close(); }
        _sidebarView?.Dispose();
        App.Browsers.Remove(this);
        // This window is already removed, so the check sees only the other private windows.
        if (IsPrivate && !App.Browsers.Any(w => w.IsPrivate))
        {
            // With the last private window gone, its environment folder and private downloads go
            // too.
            _privateEnv?.DeleteIfPrivate();
            _privateEnv = null;
            Svc.Downloads.RemovePrivate();
        }
        base.OnClosed(e);
    }
}
