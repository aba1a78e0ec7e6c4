namespace RenbeMex.Core;

/// <summary>Le fichier de favoris d'un profil de navigateur installé.</summary>
public sealed record BookmarkSource(string Id, string Browser, string Profile, string Path);

/// <summary>
/// Détection des favoris des navigateurs installés, un fichier par profil : « Bookmarks » pour la famille
/// Chromium, la dernière sauvegarde automatique (bookmarkbackups/*.jsonlz4) pour Firefox.
/// </summary>
public static class BookmarkSources
{
    /// <summary>
    /// Returns one source per browser profile that has a bookmarks file. The Chromium family comes
    /// first in table order, then Firefox, and a missing root or file is skipped. An empty list
    /// means nothing was found.
    /// </summary>
    public static List<BookmarkSource> Discover(string localAppData, string roamingAppData)
    {
        var browsers = new (string Id, string Name, string Root, bool Flat)[]
        {
            ("chrome", "Google Chrome", Path.Combine(localAppData, "Google", "Chrome", "User Data"), false),
            ("edge", "Microsoft Edge", Path.Combine(localAppData, "Microsoft", "Edge", "User Data"), false),
            ("brave", "Brave", Path.Combine(localAppData, "BraveSoftware", "Brave-Browser", "User Data"), false),
            ("vivaldi", "Vivaldi", Path.Combine(localAppData, "Vivaldi", "User Data"), false),
            // Opera garde son profil directement dans « Opera Stable ».
            ("opera", "Opera", Path.Combine(roamingAppData, "Opera Software", "Opera Stable"), true),
        };
        var found = new List<BookmarkSource>();
        foreach (var b in browsers)
        {
            if (!Directory.Exists(b.Root)) continue;
            // Only "Default" and "Profile …" folders count as profiles. The ordinal sort puts
            // "Profile 10" before "Profile 2".
            var profiles = b.Flat
                ? new[] { b.Root }
                : Directory.EnumerateDirectories(b.Root)
                    .Where(d => Path.GetFileName(d) is var n && (n == "Default" || n.StartsWith("Profile ", StringComparison.Ordinal)))
                    .OrderBy(d => d, StringComparer.Ordinal).ToArray();
            foreach (var dir in profiles)
            {
                var file = Path.Combine(dir, "Bookmarks");
                if (!File.Exists(file)) continue;
                // A flat browser has one profile, always reported as "Default", so its Id is for
                // example "opera:Default".
                var profile = b.Flat ? "Default" : Path.GetFileName(dir);
                found.Add(new BookmarkSource(b.Id + ":" + profile, b.Name, profile, file));
            }
        }
        var firefox = Path.Combine(roamingAppData, "Mozilla", "Firefox", "Profiles");
        if (Directory.Exists(firefox))
        {
            foreach (var dir in Directory.EnumerateDirectories(firefox).OrderBy(d => d, StringComparer.Ordinal))
            {
                var backups = Path.Combine(dir, "bookmarkbackups");
                if (!Directory.Exists(backups)) continue;
                // Picks the backup with the latest write time. An empty folder gives null, and
                // that profile is skipped.
                var newest = new DirectoryInfo(backups).EnumerateFiles("*.jsonlz4").MaxBy(f => f.LastWriteTimeUtc);
                if (newest is null) continue;
                var profile = Path.GetFileName(dir);
                found.Add(new BookmarkSource("firefox:" + profile, "Mozilla Firefox", profile, newest.FullName));
            }
        }
        return found;
    }
}
