using System.Windows;

namespace RenbeMex;

public partial class App : Application
{
    readonly StartupRequest _request;
    readonly CancellationTokenSource _cts = new();

    internal static readonly List<MainWindow> Browsers = new();

    public App(StartupRequest request) { _request = request; }

    /// The most recently activated normal (non-private) window. Drives the
    /// engine name in the top bar for the window you're actually using.
    internal static MainWindow? LastActiveNormal
        => Browsers.LastOrDefault(w => !w.IsPrivate && w.IsActive)
           ?? Browsers.LastOrDefault(w => !w.IsPrivate);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Marking it handled logs a UI-thread exception and keeps the app running instead of
        // letting it terminate.
        DispatcherUnhandledException += (_, ex) => { Log.Error("ui", ex.Exception); ex.Handled = true; };
        // This event cannot be handled, so the error is only logged.
        AppDomain.CurrentDomain.UnhandledException += (_, ex) => { if (ex.ExceptionObject is Exception x) Log.Error("fatal", x); };
        TaskScheduler.UnobservedTaskException += (_, ex) => { Log.Error("task", ex.Exception); ex.SetObserved(); };

        Svc.Init();
        ThemeService.Apply(Svc.Theme, Svc.Settings.Current);
        BrowserEnvironment.SweepPrivateProfiles();
        Svc.Normal.Prewarm();

        // Any thread may raise Changed (the background check completes off-UI).
        EngineManager.Changed += () => Dispatcher.BeginInvoke(new Action(() =>
        {
            var p = EngineManager.StatePayload();
            // Iterate a snapshot so the loop survives windows being added or removed meanwhile.
            foreach (var w in Browsers.ToList()) w.BroadcastToInternalTabs("engine", p);
        }));
        EngineManager.BackgroundCheckAsync();

        // The server calls back off the UI thread, so each request is marshalled to the
        // dispatcher; _cts stops it on exit.
        SingleInstance.StartServer(req => Dispatcher.BeginInvoke(new Action(() => HandleExternalRequest(req))), _cts.Token);

        var win = new MainWindow(_request.Private);
        win.Show();
        win.StartAsync(_request.Urls, firstRun: !_request.Private);

        // Quietly check for an app update shortly after launch (off-thread).
        if (Svc.Settings.Current.AutoUpdate && Updater.IsAvailable)
            _ = Task.Run(async () => { await Task.Delay(TimeSpan.FromSeconds(20)); await Updater.CheckAndDownloadAsync(); });
    }

    void HandleExternalRequest(StartupRequest req)
    {
        // Private links go only to a private window, and normal links only to a normal one.
        var target = req.Private
            ? Browsers.LastOrDefault(w => w.IsPrivate)
            : LastActiveNormal;
        if (target is null || req.NewWindow)
        {
            target = new MainWindow(req.Private);
            target.Show();
            target.StartAsync(req.Urls, false);
        }
        else
        {
            foreach (var u in req.Urls) target.OpenUrl(u, true);
            // A launch with no URLs still opens a new tab in the reused window.
            if (req.Urls.Count == 0) target.OpenUrl("eldevo://newtab", true);
        }
        target.BringToFront();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _cts.Cancel();
        // If clearing history throws, the flush and update are skipped, but the error is logged
        // and base.OnExit still runs.
        try
        {
            ClearHistoryAndFlush();
            Updater.ApplyOnExit(_relaunch);   // if an update is ready, swap it in on close
        }
        catch (Exception ex) { Log.Error("exit", ex); }
        base.OnExit(e);
    }

    /// <summary>Le travail de sortie sur les magasins : l'historique effacé si demandé, puis les écritures en attente.</summary>
    internal static void ClearHistoryAndFlush()
    {
        if (Svc.Settings.Current.ClearHistoryOnExit) Svc.History.Clear();
        Svc.Flush();
    }

    /// Set by Restart when an update is downloaded: the apply that OnExit starts relaunches the app.
    static bool _relaunch;

    /// <summary>
    /// Relance RenbeMex : la nouvelle instance (--restarted) attend la sortie de celle-ci, puis reprend la
    /// session. Les fenêtres se ferment normalement (session, effacements), et OnExit passe après la dernière.
    /// Une mise à jour téléchargée : aucune instance n'est lancée ici, l'installation de la sortie relance l'app.
    /// </summary>
    internal static void Restart()
    {
        if (Updater.IsReadyToRestart) _relaunch = true;
        else System.Diagnostics.Process.Start(Environment.ProcessPath!, "--restarted");
        foreach (var w in Browsers.ToList()) w.Close();
    }
}
