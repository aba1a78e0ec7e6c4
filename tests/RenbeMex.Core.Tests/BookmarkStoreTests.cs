namespace RenbeMex.Core.Tests;

public sealed class BookmarkStoreTests : IDisposable
{
    private readonly TempDir _dir = new();
    public void Dispose() => _dir.Dispose();
    /// <summary>
    /// Every store built with the default name shares one file, so a second store can read back
    /// what the first one flushed.
    /// </summary>
    private BookmarkStore NewStore(string name = "bookmarks.json") => new(_dir.File(name));

    [Fact]
    public void FoldersRenameMoveAndRemoveCarryTheirContent()
    {
        var s = NewStore();
        var work = s.AddFolder("Travail");
        // A two-level folder path creates the intermediate folder "Projets" inside "Travail" as
        // well.
        s.Add("Doc", "https://doc.example", "Travail / Projets");
        Assert.Equal(new[] { "Projets" }, s.Children("Travail").Select(b => b.Title));

        Assert.True(s.RenameFolder(work.Id, "Bureau"));
        // The trailing slash differs from the added URL, yet Find still matches it.
        Assert.Equal("Bureau / Projets", s.Find("https://doc.example/")!.Folder);

        var projets = s.All().Single(b => b.IsFolder && b.Title == "Projets");
        // A folder cannot be moved into one of its own descendants.
        Assert.False(s.Move(work.Id, "Bureau / Projets"));
        // An empty path means the root. The bookmark inside follows its folder.
        Assert.True(s.Move(projets.Id, ""));
        Assert.Equal("Projets", s.Find("https://doc.example")!.Folder);
        Assert.Equal(1, s.CountIn("Projets"));

        s.Flush();
        var again = NewStore();
        again.Load();
        Assert.Equal("Projets", again.Find("https://doc.example")!.Folder);

        // Removing a folder also removes the bookmarks it holds. Only "Bureau" is left.
        Assert.True(again.Remove(projets.Id));
        Assert.Null(again.Find("https://doc.example"));
        Assert.Equal(new[] { "Bureau" }, again.All().Select(b => b.Title));
        Assert.False(again.Remove("https://absent.example"));
    }

    [Fact]
    public void ImportMergesFoldersAndCountsDuplicatesAndSkipped()
    {
        var s = NewStore();
        s.Add("A", "https://a.example/");
        var report = s.Import(new[]
        {
            new ImportItem("A bis", "https://A.example", "", false, null),
            new ImportItem("Outils", "", "", true, null, IsFolder: true),
            new ImportItem("B", "https://b.example", "Outils", false, null),
            new ImportItem("B encore", "https://b.example", "Outils", false, null),
            new ImportItem("Sans adresse", "", "", false, null),
        });
        // The host case and the missing slash still make "A bis" a duplicate of "A", and so is "B
        // encore". The entry with no URL is skipped, which leaves only "B" as added.
        Assert.Equal((1, 2, 1, 1), (report.Added, report.Duplicates, report.Skipped, report.Folders));
        Assert.True(s.All().Single(b => b.IsFolder).InBar);
        Assert.Equal("Outils", s.Find("https://b.example")!.Folder);
    }

    [Fact]
    public void ExportedHtmlReadsBackWithFoldersBarAndDates()
    {
        var s = NewStore();
        var bar = s.Add("Barre", "https://bar.example");
        s.Add("Profond", "https://deep.example", "Dev / Outils");
        // The ampersand and angle brackets must survive HTML escaping on the round trip.
        s.Add("R&D <labo>", "https://root.example", inBar: false);

        var items = BookmarkImporter.ParseHtml(s.ExportHtml(), out var skipped);
        var copy = NewStore("copy.json");
        var report = copy.Import(items);

        Assert.Equal(0, skipped);
        Assert.Equal(3, report.Added);
        Assert.True(copy.Find("https://bar.example")!.InBar);
        Assert.Equal("Dev / Outils", copy.Find("https://deep.example")!.Folder);
        var root = copy.Find("https://root.example")!;
        Assert.Equal(("R&D <labo>", false), (root.Title, root.InBar));
        // Exported dates keep whole seconds only. For example, 12.345 s comes back as 12 s, so the
        // expected value drops the sub-second ticks.
        Assert.Equal(bar.AddedUtc.AddTicks(-(bar.AddedUtc.Ticks % TimeSpan.TicksPerSecond)), copy.Find("https://bar.example")!.AddedUtc);
    }
}
