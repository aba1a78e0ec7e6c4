namespace RenbeMex.Core.Tests;

public sealed class BookmarkImporterTests : IDisposable
{
    private readonly TempDir _dir = new();
    public void Dispose() => _dir.Dispose();

    [Fact]
    public void ChromiumFileImportsBarOtherAndSynced()
    {
        var path = _dir.File("Bookmarks");
        File.WriteAllText(path, """
        { "roots": {
            "bookmark_bar": { "type": "folder", "name": "Barre", "children": [
                { "type": "url", "name": "Actu", "url": "https://news.example", "date_added": "13300000000000000" },
                { "type": "folder", "name": "Dev", "children": [ { "type": "url", "name": "Git", "url": "https://git.example" } ] } ] },
            "other": { "type": "folder", "children": [ { "type": "url", "name": "Réglages", "url": "chrome://settings" } ] },
            "synced": { "type": "folder", "children": [ { "type": "url", "name": "Mobile", "url": "https://m.example" } ] } } }
        """);
        var store = new BookmarkStore(_dir.File("bookmarks.json"));
        var report = store.Import(BookmarkImporter.ReadChromiumFile(path, out var skipped));

        Assert.Equal(1, skipped);
        Assert.Equal((3, 1), (report.Added, report.InBar));
        var news = store.Find("https://news.example")!;
        Assert.True(news.InBar);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1655526400).UtcDateTime, news.AddedUtc);
        Assert.True(store.All().Single(b => b.IsFolder && b.Title == "Dev").InBar);
        Assert.Equal(("Dev", false), (store.Find("https://git.example")!.Folder, store.Find("https://git.example")!.InBar));
        Assert.Equal(("", false), (store.Find("https://m.example")!.Folder, store.Find("https://m.example")!.InBar));
    }

    [Fact]
    public void FirefoxBackupPutsToolbarInBar()
    {
        var path = _dir.File("bookmarks-2026-12-01.json");
        File.WriteAllText(path, """
        { "guid": "root________", "type": "text/x-moz-place-container", "children": [
            { "guid": "menu________", "type": "text/x-moz-place-container", "children": [
                { "type": "text/x-moz-place", "title": "Wiki", "uri": "https://wiki.example", "dateAdded": 1655526400000000 } ] },
            { "guid": "toolbar_____", "type": "text/x-moz-place-container", "children": [
                { "type": "text/x-moz-place", "title": "Barre", "uri": "https://bar.example" },
                { "type": "text/x-moz-place-separator" },
                { "type": "text/x-moz-place", "title": "Récents", "uri": "place:sort=8" } ] } ] }
        """);
        var items = BookmarkImporter.ReadChromiumFile(path, out var skipped);

        Assert.Equal(1, skipped);
        var wiki = items.Single(i => i.Url == "https://wiki.example");
        Assert.Equal(("", false, DateTimeOffset.FromUnixTimeSeconds(1655526400).UtcDateTime), (wiki.Folder, wiki.InBar, wiki.AddedUtc!.Value));
        Assert.True(items.Single(i => i.Url == "https://bar.example").InBar);
    }

    [Fact]
    public void UnreadableFilesThrowAndNonWebLinksAreSkipped()
    {
        var unknown = _dir.File("autre.json");
        File.WriteAllText(unknown, """{ "version": 1 }""");
        Assert.Throws<InvalidDataException>(() => BookmarkImporter.ReadChromiumFile(unknown, out _));
        var broken = _dir.File("casse.json");
        File.WriteAllText(broken, "{ \"roots\": ");
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => BookmarkImporter.ReadChromiumFile(broken, out _));
        Assert.Throws<FileNotFoundException>(() => BookmarkImporter.ReadHtmlFile(_dir.File("absent.html"), out _));

        var items = BookmarkImporter.ParseHtml("""
            <DL><p>
              <DT><H3>Jeux &amp; loisirs</H3>
              <DL><p>
                <DT><A HREF="javascript:alert(1)">Script</A>
                <DT><A HREF="https://jeu.example/?a=1&amp;b=2">Jeu</A>
              </DL><p>
              <DT><A HREF="ftp://files.example">FTP</A>
            </DL><p>
            """, out var skipped);
        Assert.Equal(2, skipped);
        Assert.Equal(("Jeux & loisirs", true), (items[0].Title, items[0].IsFolder));
        Assert.Equal(("https://jeu.example/?a=1&b=2", "Jeux & loisirs"), (items[1].Url, items[1].Folder));
    }

    [Fact]
    public void DiscoverFindsChromiumProfilesAndOpera()
    {
        var local = Path.Combine(_dir.Path, "Local");
        var roaming = Path.Combine(_dir.Path, "Roaming");
        void Touch(params string[] parts)
        {
            var file = Path.Combine(parts);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "{}");
        }
        Touch(local, "Google", "Chrome", "User Data", "Default", "Bookmarks");
        Touch(local, "Google", "Chrome", "User Data", "Profile 2", "Bookmarks");
        Touch(local, "Google", "Chrome", "User Data", "System Profile", "Bookmarks");
        Directory.CreateDirectory(Path.Combine(local, "Microsoft", "Edge", "User Data", "Default"));
        Touch(roaming, "Opera Software", "Opera Stable", "Bookmarks");

        var found = BookmarkSources.Discover(local, roaming);

        Assert.Equal(new[] { "chrome:Default", "chrome:Profile 2", "opera:Default" }, found.Select(s => s.Id));
        Assert.Equal(("Google Chrome", "Profile 2"), (found[1].Browser, found[1].Profile));
        Assert.True(File.Exists(found[2].Path));
        Assert.Empty(BookmarkSources.Discover(Path.Combine(_dir.Path, "rien"), Path.Combine(_dir.Path, "rien")));
    }
}
