namespace RenbeMex.Core.Tests;

public sealed class EngineManifestTests
{
    private const string Version = "130.0.2849.80";
    private const string File = "Microsoft.WebView2.FixedVersionRuntime." + Version + ".x64.cab";
    /// <summary>
    /// 64 hex characters is the length of a SHA-256 digest.
    /// </summary>
    private static readonly string Hash = new('a', 64);

    [Fact]
    public void ValidManifestParsesAndOnlyStrictlyNewerVersionsCount()
    {
        // The upper-case "FILE" key still parses, so key matching ignores case.
        var m = EngineManifest.Parse($$"""{ "version": "{{Version}}", "FILE": "{{File}}", "sha256": "{{Hash}}", "size": 180000000 }""");
        Assert.NotNull(m);
        Assert.Equal(130, m!.Major);
        Assert.True(m.IsNewerThan("129.0.1.1"));
        // An empty installed version counts as older than any manifest.
        Assert.True(m.IsNewerThan(""));
        Assert.False(m.IsNewerThan(Version));
        Assert.False(m.IsNewerThan("131.0.0.0"));
    }

    [Fact]
    public void ValidateRefusesEachBadField()
    {
        // The defaults form a valid manifest, and each assertion below changes a single field.
        EngineManifest Make(string v = Version, string f = File, string? h = null, long size = 180_000_000)
            => new() { Version = v, FileName = f, Sha256 = h ?? Hash, Size = size };
        Assert.Null(Make().Validate());
        Assert.Equal("numéro de version invalide", Make(v: "130.0.2849").Validate());
        // The file name must carry exactly the manifest's version.
        Assert.Equal("nom de fichier inattendu", Make(f: File.Replace("130.0.2849.80", "130.0.2849.81")).Validate());
        Assert.Equal("empreinte SHA-256 invalide", Make(h: "abc").Validate());
        Assert.Equal("taille hors limites", Make(size: 10).Validate());
        Assert.Equal("taille hors limites", Make(size: EngineManifest.MaxSize + 1).Validate());
        Assert.Null(EngineManifest.Parse("pas du json"));
        // Valid JSON with an out-of-range size still yields null, because Parse rejects what fails
        // validation.
        Assert.Null(EngineManifest.Parse($$"""{ "version": "{{Version}}", "file": "{{File}}", "sha256": "{{Hash}}", "size": 5 }"""));
    }

    [Fact]
    public void BestPicksTheHighestFourPartFolder()
    {
        // The three-part "131.0.0" is ignored even though it is higher. Parts compare as numbers,
        // so 10 beats 2.
        Assert.Equal("130.0.10.1", EngineLayout.Best(new[] { "129.0.1.1", "130.0.2.1", "131.0.0", "brouillon", "130.0.10.1" }));
        Assert.Null(EngineLayout.Best(new[] { "tmp" }));
        // A null version gives major 0.
        Assert.Equal((131, 0), (EngineLayout.Major("131.0.1.2"), EngineLayout.Major(null!)));
    }
}
