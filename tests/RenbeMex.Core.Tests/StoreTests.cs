using System.Text.Json.Nodes;

namespace RenbeMex.Core.Tests;

public sealed class StoreTests : IDisposable
{
    private readonly TempDir _dir = new();
    public void Dispose() => _dir.Dispose();

    [Fact]
    public void HistoryVisitsAreSearchedSuggestedPersistedAndCleared()
    {
        var path = _dir.File("history.json");
        var h = new HistoryStore(path);
        h.Visit("https://www.exemple.fr/a", "Accueil Exemple");
        // A repeat visit with an empty title keeps the earlier title and still counts as a visit.
        h.Visit("https://www.exemple.fr/a", "");
        h.Visit("https://autre.example/exemple", "Autre");
        // Neither form of the new-tab page is recorded, which leaves two entries.
        h.Visit("eldevo://newtab", "Nouvel onglet");
        h.Visit("https://eldevo.example/newtab.html", "Nouvel onglet");

        Assert.Equal(2, h.Count);
        // Search ignores case and matches a multi-word query.
        Assert.Equal("Accueil Exemple", h.Search("accueil exemple").Single().Title);
        Assert.Equal(2, h.Search("exemple").Count);
        Assert.Equal("https://www.exemple.fr/a", h.Suggest("exem")[0].Url);
        // A query of whitespace only suggests nothing.
        Assert.Empty(h.Suggest("  "));

        h.Flush();
        var again = new HistoryStore(path);
        again.Load();
        Assert.Equal(2, again.Search("accueil").Single().Visits);
        again.Clear();
        Assert.Equal(0, again.Count);
    }

    [Fact]
    public void SettingsLoadSanitizesWhatTheFileHolds()
    {
        var path = _dir.File("settings.json");
        File.WriteAllText(path, """
        { "theme": "dusk", "startup": "plus tard", "defaultZoomPercent": 9000, "accentColor": "pas une couleur",
          "userName": "  Jean   \u0007Dupont  ", "blockExtra": [" Ads.Example ", "ads.example", ""], "speedDials": null,
          "homePage": "  " }
        """);
        var s = new SettingsService(path);
        s.Load();
        var c = s.Current;
        // Unknown or out-of-range values fall back: the theme becomes "dark", the startup becomes
        // "restore", the zoom is clamped to 500 and the colour is emptied.
        Assert.Equal(("dark", "restore", 500, ""), (c.Theme, c.Startup, c.DefaultZoomPercent, c.AccentColor));
        // The name loses its control character and its extra spaces. A blank home page reverts to
        // the new tab.
        Assert.Equal(("Jean Dupont", "eldevo://newtab"), (c.UserName, c.HomePage));
        // Block entries are trimmed, lower-cased and deduplicated, and empty entries are dropped.
        Assert.Equal(new[] { "ads.example" }, c.BlockExtra);
        Assert.NotNull(c.SpeedDials);
        Assert.Equal("software", ThemeCatalog.Resolve(new AppSettings { Theme = "néon" }).Id);
    }

    [Fact]
    public void SettingsPatchReportsChangedKeysAndDropsAWronglyTypedPatch()
    {
        var path = _dir.File("settings.json");
        var s = new SettingsService(path);
        s.Load();
        IReadOnlyList<string>? raised = null;
        s.Changed += (_, keys) => raised = keys;

        // Keys match regardless of case. An unchanged value and an unknown key are not reported.
        var changed = s.Patch(JsonNode.Parse("""{ "SleepTabsMinutes": 5, "homePage": "eldevo://newtab", "inconnu": 1 }""")!.AsObject());
        Assert.Equal(new[] { "sleepTabsMinutes" }, changed);
        Assert.Equal(changed, raised);

        raised = null;
        // One wrongly typed value rejects the whole patch, including the valid theme, and no event
        // is raised.
        Assert.Empty(s.Patch(JsonNode.Parse("""{ "sleepTabsMinutes": "beaucoup", "theme": "light" }""")!.AsObject()));
        Assert.Null(raised);
        Assert.Equal(("software", 5), (s.Current.Theme, s.Current.SleepTabsMinutes));

        // The patch is on disk without any Flush.
        var again = new SettingsService(path);
        again.Load();
        Assert.Equal(5, again.Current.SleepTabsMinutes);
    }

    [Fact]
    public void SettingsResetKeepsTheNameAndImportRefusesNonObjects()
    {
        var s = new SettingsService(_dir.File("settings.json"));
        s.Load();
        Assert.True(s.Import("""{ "userName": "Ana", "theme": "light" }"""));
        Assert.False(s.Import("pas du json"));
        // Valid JSON that is not an object is refused.
        Assert.False(s.Import("[1, 2]"));
        Assert.Equal("light", s.Current.Theme);

        IReadOnlyList<string>? raised = null;
        s.Changed += (_, keys) => raised = keys;
        s.Reset();
        Assert.Equal(("Ana", "software"), (s.Current.UserName, s.Current.Theme));
        // A reset reports the single key "*" rather than a list of keys.
        Assert.Equal(new[] { "*" }, raised);

        // L'accueil : un nom d'espaces reste vide, et l'accueil fait survit à une réinitialisation.
        s.Patch(JsonNode.Parse("""{ "userName": "   ", "welcomeDone": true }""")!.AsObject());
        s.Reset();
        Assert.Equal(("", true), (s.Current.UserName, s.Current.WelcomeDone));
    }

    [Fact]
    public void DownloadsInterruptedOnLoadAndPrivateRecordsNeverWritten()
    {
        var path = _dir.File("downloads.json");
        var s = new DownloadStore(path);
        s.Add(new DownloadRecord { FileName = "archive.zip" });
        s.Add(new DownloadRecord { FileName = "secret.pdf", Private = true, State = "completed" });
        s.Flush();

        // Private records never reach the file.
        Assert.DoesNotContain("secret", File.ReadAllText(path));
        Assert.Single(s.All(privateView: true));
        s.Clear();
        Assert.Single(s.All());
        s.RemovePrivate();
        Assert.Empty(s.All(privateView: true));

        var again = new DownloadStore(path);
        again.Load();
        // archive.zip was saved before Clear without a completed state, so it reads back as
        // interrupted.
        Assert.Equal("interrupted", again.All().Single().State);
    }

    [Fact]
    public void CorruptFileIsMovedAsideAndDefaultsAreUsed()
    {
        var path = _dir.File("bookmarks.json");
        File.WriteAllText(path, "{ pas du json");
        var store = new BookmarkStore(path);
        store.Load();

        Assert.Empty(store.All());
        // The unreadable file is renamed with a timestamped suffix rather than overwritten.
        Assert.False(File.Exists(path));
        Assert.Single(Directory.GetFiles(_dir.Path, "bookmarks.json.corrupt-*"));
    }

    [Fact]
    public void SessionIsSavedAndReadBack()
    {
        var path = _dir.File("session.json");
        var s = new SessionStore(path);
        s.SaveSoon(() => new SessionData { Tabs = { new SessionTab { Url = "https://a.example", Pinned = true } }, Active = 0 });
        s.Flush();
        var tab = new SessionStore(path).Load().Tabs.Single();
        Assert.Equal(("https://a.example", true), (tab.Url, tab.Pinned));

        // A flush still building an older snapshot does not overwrite a newer save.
        using var inSnapshot = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        s.SaveSoon(() => { inSnapshot.Set(); release.Wait(); return new SessionData { Tabs = { new SessionTab { Url = "https://old.example" } } }; });
        var older = Task.Run(s.Flush);
        // Save runs only once the older flush is inside its snapshot factory, so the race is
        // forced rather than left to timing.
        inSnapshot.Wait();
        s.Save(new SessionData { Tabs = { new SessionTab { Url = "https://new.example" } } });
        release.Set();
        older.Wait();
        Assert.Equal("https://new.example", new SessionStore(path).Load().Tabs.Single().Url);
    }
}
