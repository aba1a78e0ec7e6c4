using System.Text.Json.Nodes;
using RenbeMex.Core;

namespace RenbeMex;

/// <summary>
/// Routeur des messages des pages internes (eldevo://…) : une page envoie <c>{ type, … }</c>,
/// la fenêtre exécute l'appel et répond <c>{ type, data }</c>, comme BroadcastToInternalTabs.
/// </summary>
internal partial class MainWindow
{
    /// <summary>
    /// Nothing awaits this async void handler, so every exception, including those after an await,
    /// must be caught here.
    /// </summary>
    public async void OnInternalMessage(BrowserTab tab, string json)
    {
        string? type = null;
        try
        {
            var msg = JsonNode.Parse(json)?.AsObject();
            type = (string?)msg?["type"];
            // A missing or null field yields "", so the guards below need no null checks. A field
            // that is not a string throws and is logged.
            string Arg(string name) => (string?)msg?[name] ?? "";
            void Reply(string replyType, object? data) => tab.PostJson(new { type = replyType, data });

            // When a case's when-guard fails, the message falls through to default and is logged
            // as unknown or incomplete.
            switch (type)
            {
                case "theme":
                    Reply("theme", Svc.Theme.ToCssVars());
                    break;

                // Nouvel onglet : le texte est résolu comme dans la barre d'adresse.
                case "navigate" when Arg("text").Trim().Length > 0:
                    tab.Navigate(UrlUtil.Resolve(Arg("text"), Svc.Settings.Current).Url);
                    break;

                // Page d'erreur HTTPS seulement : l'utilisateur accepte HTTP pour ce site.
                case "http-exception" when Arg("url").StartsWith("http://", StringComparison.OrdinalIgnoreCase):
                    BrowserTab.HttpExceptions.Add(UrlUtil.HostOf(Arg("url")));
                    tab.Navigate(Arg("url"));
                    break;

                case "settings-get":
                    Reply("settings", Svc.Settings.ToJson());
                    break;
                case "settings-save":
                    var saved = Svc.Settings.Import(Arg("json"));
                    Reply("settings-saved", new { ok = saved, settings = Svc.Settings.ToJson() });
                    break;
                // Accueil : le nom (facultatif, nettoyé par Sanitize), puis la page d'accueil.
                case "welcome-done":
                    Svc.Settings.Patch(new JsonObject { ["userName"] = Arg("name"), ["welcomeDone"] = true });
                    tab.Navigate(Svc.Settings.Current.HomePage);
                    // This runs after the handler returns. PromptDefaultBrowser checks WelcomeDone
                    // and DefaultBrowserPrompted itself, so it asks at most once.
                    _ = Dispatcher.BeginInvoke(PromptDefaultBrowser);
                    break;
                case "settings-reset":
                    Svc.Settings.Reset();
                    Reply("settings", Svc.Settings.ToJson());
                    break;

                case "import-sources":
                    Reply("import-sources", await BookmarkImportService.SourcesAsync());
                    break;
                case "import-source":
                    Reply("import-result", await BookmarkImportService.FromSourceAsync(Arg("id")));
                    break;
                case "import-files":
                    Reply("import-result", await BookmarkImportService.FromFilesAsync());
                    break;

                case "protection":
                    Reply("protection", ProtectionState());
                    break;
                case "blocklists-update":
                    var (ok, total) = await Svc.AdBlock.UpdateListsAsync(Svc.Settings.Current.BlocklistUrls, Svc.Http);
                    Reply("blocklists-updated", new { ok, total, state = ProtectionState() });
                    break;

                case "about":
                    var policy = EngineUpdater.ReadPolicy();
                    Reply("about", new
                    {
                        version = Svc.Version,
                        ready = Updater.IsReadyToRestart,
                        readyVersion = Updater.ReadyVersion,
                        engine = EngineManager.StatePayload(),
                        policy = policy.Details,
                        unblock = policy.Details.Length > 0 ? EngineUpdater.UnblockCommands : null,
                    });
                    break;
                case "update-check":
                    var line = await Updater.CheckAndDownloadAsync();
                    Reply("update-status", new { message = line, ready = Updater.IsReadyToRestart });
                    break;
                case "update-restart" when Updater.IsReadyToRestart:
                    // Velopack termine le processus aussitôt : ni OnClosed ni App.OnExit ne passeront.
                    if (App.LastActiveNormal is { } normal)
                    {
                        normal.SaveSession();
                        await normal.ClearProfileDataOnExitAsync();
                    }
                    // The session and profile data are handled before ApplyAndRestart, which ends
                    // the process.
                    App.ClearHistoryAndFlush();
                    Updater.ApplyAndRestart();
                    break;
                case "app-restart":
                    // Après le retour de WebMessageReceived : fermer la fenêtre détruit le WebView2 qui l'a levé.
                    _ = Dispatcher.BeginInvoke(App.Restart);
                    break;
                case "engine-update":
                    var (done, message, newVersion) = await EngineUpdater.UpdateAsync();
                    Reply("engine-updated", new { ok = done, message, version = newVersion });
                    break;
                case "default-browser":
                    DefaultBrowser.RegisterAndOpenSettings();
                    break;

                default:
                    Log.Write($"[page] message inconnu ou incomplet : {type}");
                    break;
            }
        }
        catch (Exception ex) { Log.Error("page-" + (type ?? "message"), ex); }
    }

    /// <summary>
    /// Interlocked.Read takes the 64-bit counter in one atomic step, so the value is never torn.
    /// </summary>
    private static object ProtectionState() => new
    {
        blocked = Interlocked.Read(ref Svc.AdBlock.TotalBlocked),
        builtIn = Svc.AdBlock.BuiltInCount,
        lists = Svc.AdBlock.ListCount,
    };

    /// <summary>Une mise à jour est prête (événement levé hors du fil de l'interface).</summary>
    private void OnUpdateReady() => Dispatcher.BeginInvoke(() =>
        BroadcastToInternalTabs("update-status", new { message = $"La version {Updater.ReadyVersion} est prête : redémarrez pour l'installer.", ready = true }));
}
