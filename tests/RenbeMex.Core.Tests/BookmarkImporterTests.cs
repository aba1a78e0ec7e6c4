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
        // Only Actu counts toward InBar. Git sits in the Dev folder and is not in the bar.
        Assert.Equal((3, 1), (report.Added, report.InBar));
        var news = store.Find("https://news.example")!;
        Assert.True(news.InBar);
        // Chromium stores microseconds since the Windows FILETIME epoch. 13300000000000000 µs is
        // 13300000000 s, and subtracting 11644473600 gives Unix time 1655526400.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1655526400).UtcDateTime, news.AddedUtc);
        Assert.True(store.All().Single(b => b.IsFolder && b.Title == "Dev").InBar);
        Assert.Equal(("Dev", false), (store.Find("https://git.example")!.Folder, store.Find("https://git.example")!.InBar));
        // Synced items are imported at top level, outside the bar.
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
        // ReadChromiumFile also reads Firefox JSON backups.
        var items = BookmarkImporter.ReadChromiumFile(path, out var skipped);

        // Only the place: query is counted as skipped; the separator is not.
        Assert.Equal(1, skipped);
        var wiki = items.Single(i => i.Url == "https://wiki.example");
        // Firefox dateAdded is microseconds since the Unix epoch, so 1655526400000000 gives
        // 1655526400 seconds, the same instant as in the Chromium test.
        Assert.Equal(("", false, DateTimeOffset.FromUnixTimeSeconds(1655526400).UtcDateTime), (wiki.Folder, wiki.InBar, wiki.AddedUtc!.Value));
        Assert.True(items.Single(i => i.Url == "https://bar.example").InBar);
    }

    [Fact]
    public void UnreadableFilesThrowAndNonWebLinksAreSkipped()
    {
        var unknown = _dir.File("autre.json");
        File.WriteAllText(unknown, """{ "version": 1 }""");
        // Valid JSON without a known bookmark layout throws InvalidDataException, not
        // JsonException.
        Assert.Throws<InvalidDataException>(() => BookmarkImporter.ReadChromiumFile(unknown, out _));
        var broken = _dir.File("casse.json");
        File.WriteAllText(broken, "{ \"roots\": ");
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => BookmarkImporter.ReadChromiumFile(broken, out _));
        Assert.Throws<FileNotFoundException>(() => BookmarkImporter.ReadHtmlFile(_dir.File("absent.html"), out _));
        var truncated = _dir.File("coupe.jsonlz4");
        // Cutting the last four bytes truncates the LZ4 block, which must fail as
        // InvalidDataException.
        File.WriteAllBytes(truncated, MozLz4("""{ "children": [] }""")[..^4]);
        Assert.Throws<InvalidDataException>(() => BookmarkImporter.ReadChromiumFile(truncated, out _));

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
        // The javascript: and ftp: links are the two skipped items.
        Assert.Equal(2, skipped);
        // Entities are decoded in folder titles and URLs, and the folder comes before its link.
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
        // System Profile is excluded, and an Edge profile without a Bookmarks file is not offered.
        Touch(local, "Google", "Chrome", "User Data", "System Profile", "Bookmarks");
        Directory.CreateDirectory(Path.Combine(local, "Microsoft", "Edge", "User Data", "Default"));
        Touch(roaming, "Opera Software", "Opera Stable", "Bookmarks");

        var found = BookmarkSources.Discover(local, roaming);

        // Opera has no profile folders, so its single file is reported under the Default profile.
        Assert.Equal(new[] { "chrome:Default", "chrome:Profile 2", "opera:Default" }, found.Select(s => s.Id));
        Assert.Equal(("Google Chrome", "Profile 2"), (found[1].Browser, found[1].Profile));
        Assert.True(File.Exists(found[2].Path));
        Assert.Empty(BookmarkSources.Discover(Path.Combine(_dir.Path, "rien"), Path.Combine(_dir.Path, "rien")));
    }

    [Fact]
    public void DiscoverOffersTheNewestFirefoxBackupAndReadsIt()
    {
        var roaming = Path.Combine(_dir.Path, "Roaming");
        var backups = Path.Combine(roaming, "Mozilla", "Firefox", "Profiles", "ab12.default-release", "bookmarkbackups");
        Directory.CreateDirectory(backups);
        // A profile without a bookmarkbackups folder yields no source.
        Directory.CreateDirectory(Path.Combine(roaming, "Mozilla", "Firefox", "Profiles", "vide.default"));
        var old = Path.Combine(backups, "bookmarks-2026-11-01.jsonlz4");
        File.WriteAllBytes(old, MozLz4("""{ "children": [] }"""));
        // The older backup is older by both name and write time, so the newer file wins under
        // either ordering.
        File.SetLastWriteTimeUtc(old, new DateTime(2026, 11, 1, 0, 0, 0, DateTimeKind.Utc));
        File.WriteAllBytes(Path.Combine(backups, "bookmarks-2026-12-01.jsonlz4"), MozLz4("""
            { "guid": "root________", "type": "text/x-moz-place-container", "children": [
                { "guid": "toolbar_____", "type": "text/x-moz-place-container", "children": [
                    { "type": "text/x-moz-place", "title": "Barre", "uri": "https://bar.example" } ] },
                { "guid": "unfiled_____", "type": "text/x-moz-place-container", "children": [
                    { "type": "text/x-moz-place", "title": "Autre", "uri": "https://autre.example" } ] } ] }
            """));

        var source = Assert.Single(BookmarkSources.Discover(Path.Combine(_dir.Path, "Local"), roaming));

        Assert.Equal(("firefox:ab12.default-release", "Mozilla Firefox", "ab12.default-release"), (source.Id, source.Browser, source.Profile));
        Assert.EndsWith("bookmarks-2026-12-01.jsonlz4", source.Path);
        var items = BookmarkImporter.ReadChromiumFile(source.Path, out _);
        Assert.Equal(new[] { ("https://bar.example", true), ("https://autre.example", false) }, items.Select(i => (i.Url, i.InBar)));
    }

    /// <summary>Un fichier mozLz4 comme ceux de Firefox : signature, taille décompressée, bloc LZ4.</summary>
    private static byte[] MozLz4(string json)
    {
        var data = System.Text.Encoding.UTF8.GetBytes(json);
        // MaximumOutputSize is the worst case for incompressible input; Encode returns the number
        // of bytes actually used.
        var block = new byte[K4os.Compression.LZ4.LZ4Codec.MaximumOutputSize(data.Length)];
        var n = K4os.Compression.LZ4.LZ4Codec.Encode(data, block);
        // The 8-byte mozLz40\0 signature comes first, then the decompressed length from
        // BitConverter in machine byte order, then the raw block.
        return [.. "mozLz40\0"u8, .. BitConverter.GetBytes(data.Length), .. block.AsSpan(0, n)];
    }
}
