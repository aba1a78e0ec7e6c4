namespace RenbeMex.Core;

/// <summary>Un favori ou un dossier ; <see cref="Folder"/> est le chemin du parent ("" = racine).</summary>
public sealed class Bookmark
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
    public string Folder { get; set; } = "";
    public bool IsFolder { get; set; }
    /// <summary>Affiché dans la barre de favoris (racine seulement).</summary>
    public bool InBar { get; set; }
    public DateTime AddedUtc { get; set; } = DateTime.UtcNow;
}

public sealed class BookmarkData { public List<Bookmark> Items { get; set; } = new(); }
