namespace RenbeMex.Core.Tests;

public sealed class AddressAndThemeTests
{
    [Fact]
    public void AddressBarResolvesUrlsHostsInternalPagesAndSearches()
    {
        var s = new AppSettings
        {
            SearchEngine = "mien",
            CustomEngines = { new() { Id = "mien", Name = "Le mien", Url = "https://find.example/?q={q}" }, new() { Id = "casse", Url = "https://x.example/" } },
        };
        var search = UrlUtil.Resolve("chats & chiens", s);
        // Spaces become %20 and & becomes %26 in the query.
        Assert.Equal(("https://find.example/?q=chats%20%26%20chiens", true, "mien", "chats & chiens"),
            (search.Url, search.IsSearch, search.Engine!.Id, search.Query));

        // Input is trimmed, and a scheme-less host with a path gets https.
        Assert.Equal(new ResolvedInput("https://exemple.fr/page", false), UrlUtil.Resolve(" exemple.fr/page ", s));
        Assert.Equal("https://localhost:8080", UrlUtil.Resolve("localhost:8080", s).Url);
        Assert.Equal("http://a.example/x", UrlUtil.Resolve("http://a.example/x", s).Url);
        Assert.Equal("https://eldevo.example/settings.html?tab=favoris", UrlUtil.Resolve("eldevo://settings?tab=favoris", s).Url);
        // A bare number such as 1.5 is searched rather than opened as a host.
        Assert.True(UrlUtil.Resolve("1.5", s).IsSearch);
        // Text with spaces is searched even when it starts with a domain.
        Assert.True(UrlUtil.Resolve("exemple.fr est bien", s).IsSearch);

        s.SearchEngine = "casse";
        // The selected engine has no {q} in its URL, and the search falls back to DuckDuckGo.
        Assert.Equal("https://duckduckgo.com/?q=test", UrlUtil.Resolve("test", s).Url);
        Assert.NotNull(SearchEngines.Default(s).BuildSuggestUrl("test"));
        Assert.Null(SearchEngines.BuiltIn.Single(e => e.Id == "qwant").BuildSuggestUrl("test"));
    }

    [Fact]
    public void KeywordFirstSearchesWithThatEngine()
    {
        var s = new AppSettings { CustomEngines = { new() { Id = "mien", Keyword = "m", Url = "https://find.example/?q={q}" } } };
        // Keywords match case-insensitively, and the rest is kept as typed, double space included.
        var yt = UrlUtil.Resolve("YT chats  mignons", s);
        Assert.Equal(("https://www.youtube.com/results?search_query=chats%20%20mignons", true, "youtube", "chats  mignons"),
            (yt.Url, yt.IsSearch, yt.Engine!.Id, yt.Query));
        Assert.Equal("https://find.example/?q=x", UrlUtil.Resolve("m x", s).Url);
        // A keyword with nothing after it is searched as plain text.
        Assert.Equal("https://duckduckgo.com/?q=yt", UrlUtil.Resolve("yt", s).Url);
        Assert.Equal("https://duckduckgo.com/?q=ytb%20chats", UrlUtil.Resolve("ytb chats", s).Url);
    }

    [Fact]
    public void InternalPagesMapToTheirWebFormAndBack()
    {
        Assert.Equal("https://eldevo.example/newtab.html", InternalUrls.ToWeb("eldevo://newtab"));
        Assert.Equal("https://a.example/", InternalUrls.ToWeb("https://a.example/"));
        Assert.True(InternalUrls.IsInternalWeb("https://eldevo.example/settings.html"));
        // The host must equal the internal host exactly, so a longer name that starts with it is
        // rejected.
        Assert.False(InternalUrls.IsInternalWeb("https://eldevo.example.evil.com/settings.html"));
        Assert.False(InternalUrls.IsInternalWeb("http://eldevo.example/settings.html"));
        Assert.Equal("Paramètres", InternalUrls.TitleFor(InternalUrls.ToWeb("eldevo://settings")));
        Assert.Equal("Nouvel onglet", InternalUrls.TitleFor(InternalUrls.ToWeb("eldevo://")));
        Assert.Equal("eldevo://settings?x=1", UrlUtil.Pretty(InternalUrls.ToWeb("eldevo://settings?x=1")));
        Assert.Equal("https://a.example/", UrlUtil.Pretty("https://a.example/"));
    }

    [Fact]
    public void HostRulesBehindBlockingAndHttpsOnly()
    {
        Assert.Equal("example.com", UrlUtil.BaseDomain("a.b.example.com"));
        Assert.Equal("", UrlUtil.HostOf("pas une adresse"));
        Assert.Equal("www.exemple.fr", UrlUtil.HostOf("https://WWW.Exemple.fr/x"));
        Assert.True(UrlUtil.IsLocalHost("127.0.0.5") && UrlUtil.IsLocalHost("localhost") && UrlUtil.IsLocalHost(UrlUtil.HostOf("http://[::1]:80/")));
        Assert.False(UrlUtil.IsLocalHost("exemple.fr"));
        Assert.True(UrlUtil.IsHttp("HTTPS://a.example") && !UrlUtil.IsHttps("http://a.example") && !UrlUtil.IsHttp(null));
    }

    [Fact]
    public void CustomThemeAppliesValidColoursOnItsBaseAndAccentWins()
    {
        var light = ThemeCatalog.BuiltIn.Single(t => t.Id == "light");
        var t = ThemeCatalog.Resolve(new AppSettings
        {
            Theme = "custom", AccentColor = "0f0",
            Custom = new() { Base = "light", Chrome = "#123456", Toolbar = "pas une couleur" },
        });
        // The invalid Toolbar value falls back to the light base, and the three-digit accent
        // expands to #00FF00.
        Assert.Equal((false, "#123456", light.Toolbar, "#00FF00"), (t.IsDark, t.Chrome, t.Toolbar, t.Accent));
        Assert.Equal("#00FF00", t.ToCssVars()["--accent"]);
        Assert.Equal("software", ThemeCatalog.BuiltIn[0].Id);
        // A blank value migrates to software, and dusk maps to dark.
        Assert.Equal(("software", "dark", "light"), (ThemeCatalog.Migrate(" "), ThemeCatalog.Migrate("dusk"), ThemeCatalog.Migrate("light")));
    }
}
