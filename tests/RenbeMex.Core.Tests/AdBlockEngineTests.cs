using System.Net;

namespace RenbeMex.Core.Tests;

/// <summary>
/// Tests in one xUnit collection run one at a time, so AppPaths.Override in one test cannot leak
/// into another running in parallel.
/// </summary>
[Collection("AppPaths")]
public sealed class AdBlockEngineTests : IDisposable
{
    private readonly TempDir _dir = new();
    public void Dispose() => _dir.Dispose();

    [Fact]
    public void BuiltInListsBlockThirdPartiesButNotFirstPartyOrAllowedSites()
    {
        var engine = new AdBlockEngine();
        engine.LoadBuiltIn();
        engine.Configure(new AppSettings { BlockExtra = { "pub.news.example" }, BlockAllowlist = { "libre.example" } });

        Assert.True(engine.BuiltInCount > 0);
        Assert.True(engine.ShouldBlock("stats.g.doubleclick.net", "news.example"));
        Assert.True(engine.ShouldBlock("www.google-analytics.com", "news.example"));
        Assert.True(engine.ShouldBlock("pub.news.example", "autre.example"));
        // The page shares the base domain, so the extra rule does not apply to this first-party
        // request.
        Assert.False(engine.ShouldBlock("pub.news.example", "www.news.example"));
        // The allowlist covers subdomains of libre.example and turns blocking off for the whole
        // page.
        Assert.False(engine.ShouldBlock("doubleclick.net", "www.libre.example"));
        Assert.False(engine.IsActiveFor("www.libre.example"));
        Assert.False(engine.ShouldBlock("", "news.example"));

        engine.Configure(new AppSettings { BlockAds = false, BlockExtra = { "pub.news.example" } });
        Assert.False(engine.ShouldBlock("doubleclick.net", "news.example"));
        // With ads off, the tracker lists and the extra list still apply.
        Assert.True(engine.ShouldBlock("google-analytics.com", "news.example"));
        Assert.True(engine.ShouldBlock("pub.news.example", "autre.example"));

        engine.Configure(new AppSettings { BlockAds = false, BlockTrackers = false, BlockExtra = { "pub.news.example" } });
        Assert.False(engine.ShouldBlock("pub.news.example", "autre.example"));
    }

    [Fact]
    public void ParseListReadsHostsAndPlainDomainsOnly()
    {
        var lines = new[]
        {
            "0.0.0.0 ads.example.com # régie", "127.0.0.1 localhost", "! commentaire", "[Adblock Plus]",
            "plain.example", "192.168.0.1", "sansdomaine", "::1 ip6.example", "# tout commenté",
        };
        // localhost, bare IPs, single-label names and comment lines are dropped, and the trailing
        // # comment is cut off.
        Assert.Equal(new[] { "ads.example.com", "plain.example", "ip6.example" }, AdBlockEngine.ParseList(lines));
    }

    [Fact]
    public async Task UpdateListsDownloadsHttpsListsOnly()
    {
        AppPaths.Override(_dir.Path);
        var stale = Path.Combine(AppPaths.BlocklistDir, "list-9.txt");
        File.WriteAllText(stale, "old.example");
        var failed = Path.Combine(AppPaths.BlocklistDir, "list-3.txt");
        File.WriteAllText(failed, "0.0.0.0 kept.example");
        var handler = new ListHandler();
        using var http = new HttpClient(handler);
        var engine = new AdBlockEngine();
        engine.Configure(new AppSettings());

        var (ok, total) = await engine.UpdateListsAsync(new[]
        {
            "http://insecure.example/list.txt", "https://lists.example/hosts.txt", "https://lists.example/absente.txt",
        }, http);

        // Three URLs are counted and one succeeds: the http one is never requested, and the 404
        // counts as a failure.
        Assert.Equal((1, 3), (ok, total));
        Assert.Equal(new[] { "https://lists.example/hosts.txt", "https://lists.example/absente.txt" }, handler.Asked);
        Assert.True(engine.ShouldBlock("cdn.tracker.example", "page.example"));
        // Files are named by 1-based position in the list. list-9 has no matching URL and is
        // deleted, while list-3 keeps its old rules after the failed download.
        Assert.False(File.Exists(stale));
        Assert.True(engine.ShouldBlock("kept.example", "page.example"));
        Assert.True(File.Exists(Path.Combine(AppPaths.BlocklistDir, "list-2.txt")));
    }

    private sealed class ListHandler : HttpMessageHandler
    {
        public List<string> Asked { get; } = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var url = request.RequestUri!.ToString();
            Asked.Add(url);
            return Task.FromResult(url.EndsWith("hosts.txt")
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("0.0.0.0 tracker.example\n0.0.0.0 ads.example.org\n") }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
