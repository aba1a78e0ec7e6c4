using System.Buffers.Binary;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using K4os.Compression.LZ4;

namespace RenbeMex.Core;

/// <summary>
/// Lecture des favoris exportés par les navigateurs : HTML Netscape (celui d'<see cref="BookmarkStore.ExportHtml"/>),
/// fichier « Bookmarks » de Chromium et sauvegarde JSON de Firefox. Les liens qui ne sont pas http(s)
/// sont comptés dans <c>skipped</c>. Un fichier illisible lève une exception : l'appelant l'attrape.
/// </summary>
public static class BookmarkImporter
{
    /// <summary>
    /// Only &lt;DL&gt;, &lt;/DL&gt;, &lt;H3&gt; and &lt;A&gt; are matched, so &lt;DT&gt;, &lt;p&gt;
    /// and other tags are skipped. Singleline lets a title span lines, and the lazy text stops at
    /// the first closing tag.
    /// </summary>
    private static readonly Regex Token = new(
        @"<DL\b[^>]*>|</DL\s*>|<H3\b(?<attrs>[^>]*)>(?<text>.*?)</H3\s*>|<A\b(?<attrs>[^>]*)>(?<text>.*?)</A\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Only double-quoted values are read; single-quoted or bare attributes are ignored.
    /// </summary>
    private static readonly Regex Attr = new(@"(?<name>[\w-]+)\s*=\s*""(?<value>[^""]*)""", RegexOptions.CultureInvariant);
    private static readonly Regex Tag = new("<[^>]*>", RegexOptions.CultureInvariant);

    public static List<ImportItem> ParseHtml(string html, out int skipped)
    {
        skipped = 0;
        var items = new List<ImportItem>();
        // Chaque <DL> ouvre le dossier annoncé par le <H3> qui le précède ; InBar ne vaut qu'à la racine.
        var stack = new Stack<(string Path, bool InBar)>();
        (string Path, bool InBar) current = ("", false);
        (string Path, bool InBar)? pending = null;

        foreach (Match m in Token.Matches(html))
        {
            var token = m.Value;
            // Only </DL> can start with "</" here. An unmatched </DL> with an empty stack keeps
            // the current folder.
            if (token.StartsWith("</", StringComparison.Ordinal))
            {
                if (stack.Count > 0) current = stack.Pop();
                continue;
            }
            if (token.StartsWith("<DL", StringComparison.OrdinalIgnoreCase))
            {
                stack.Push(current);
                // A <DL> with no preceding <H3> stays in the current folder but still pushes, so
                // its </DL> pops back to the same place.
                current = pending ?? current;
                pending = null;
                continue;
            }
            var attrs = Attr.Matches(m.Groups["attrs"].Value)
                .ToDictionary(a => a.Groups["name"].Value, a => WebUtility.HtmlDecode(a.Groups["value"].Value), StringComparer.OrdinalIgnoreCase);
            var text = WebUtility.HtmlDecode(Tag.Replace(m.Groups["text"].Value, "")).Trim();
            // ADD_DATE is Unix seconds. Zero, negatives or non-numbers give no date.
            var added = attrs.TryGetValue("ADD_DATE", out var d) && long.TryParse(d, out var secs) && secs > 0
                ? DateTimeOffset.FromUnixTimeSeconds(secs).UtcDateTime : (DateTime?)null;
            // Only items directly in the bar folder land in the bar. A subfolder's pending entry
            // has InBar false, so its contents do not.
            var inBar = current.InBar && current.Path.Length == 0;

            if (token.StartsWith("<H3", StringComparison.OrdinalIgnoreCase))
            {
                // The bar folder itself is not added as an item.
                if (attrs.TryGetValue("PERSONAL_TOOLBAR_FOLDER", out var bar) && bar.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    // Le contenu de la barre de favoris va à la racine, dans la barre.
                    pending = ("", true);
                    continue;
                }
                var name = BookmarkStore.CleanName(text);
                items.Add(new ImportItem(name, "", current.Path, inBar, added, IsFolder: true));
                pending = (BookmarkStore.Join(current.Path, name), false);
                continue;
            }

            var url = attrs.TryGetValue("HREF", out var href) ? href.Trim() : "";
            if (!UrlUtil.IsHttp(url)) { skipped++; continue; }
            items.Add(new ImportItem(text, url, current.Path, inBar, added));
        }
        return items;
    }

    public static List<ImportItem> ReadHtmlFile(string path, out int skipped) => ParseHtml(File.ReadAllText(path), out skipped);

    /// <summary>
    /// Fichier « Bookmarks » de Chromium (barre → racine dans la barre, autres et synchronisés → racine ;
    /// date_added en microsecondes depuis 1601) ou sauvegarde JSON de Firefox (barre d'outils → barre),
    /// telle quelle ou compressée en mozLz4 (*.jsonlz4).
    /// </summary>
    public static List<ImportItem> ReadChromiumFile(string path, out int skipped)
    {
        using var doc = JsonDocument.Parse(ReadJsonText(path), new JsonDocumentOptions { AllowTrailingCommas = true });
        var root = doc.RootElement;
        var items = new List<ImportItem>();
        skipped = 0;
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("roots", out var roots))
        {
            // Other root keys are ignored. inBar reaches only the bar's direct children, because
            // nested folders are walked with false.
            foreach (var (key, inBar) in new[] { ("bookmark_bar", true), ("other", false), ("synced", false) })
                if (roots.TryGetProperty(key, out var folder))
                    WalkChromium(folder, "", inBar, items, ref skipped);
        }
        else if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("children", out var places))
        {
            foreach (var folder in places.EnumerateArray())
                WalkFirefox(folder, "", Str(folder, "guid") == "toolbar_____" || Str(folder, "root") == "toolbarFolder", items, ref skipped);
        }
        else throw new InvalidDataException("Format de favoris JSON inconnu.");
        return items;
    }

    private static readonly byte[] MozLz4Magic = "mozLz40\0"u8.ToArray();

    /// <summary>
    /// Le texte du fichier. Une sauvegarde mozLz4 : la signature sur 8 octets, la taille décompressée
    /// (4 octets, petit-boutiste), puis un bloc LZ4.
    /// </summary>
    private static string ReadJsonText(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.AsSpan().StartsWith(MozLz4Magic))
        {
            // A file shorter than 12 bytes, or one with a negative stored size, is rejected as
            // damaged.
            var size = bytes.Length >= 12 ? BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(8, 4)) : -1;
            // Math.Max keeps a negative size from throwing on allocation before the check below
            // can report it.
            var json = new byte[Math.Max(size, 0)];
            // Decode returns the byte count written, negative on failure, so anything but the
            // exact stored size is rejected.
            if (size < 0 || LZ4Codec.Decode(bytes.AsSpan(12), json) != size)
                throw new InvalidDataException("Sauvegarde mozLz4 tronquée ou endommagée.");
            bytes = json;
        }
        // StreamReader detects a byte order mark and otherwise reads UTF-8.
        using var reader = new StreamReader(new MemoryStream(bytes));
        return reader.ReadToEnd();
    }

    private static void WalkChromium(JsonElement folder, string path, bool inBar, List<ImportItem> items, ref int skipped)
    {
        if (!folder.TryGetProperty("children", out var children)) return;
        foreach (var node in children.EnumerateArray())
        {
            var title = Str(node, "name");
            // date_added counts microseconds from 1601. One microsecond is ten ticks, so 1,000,000
            // adds ten million ticks, one second.
            var added = long.TryParse(Str(node, "date_added"), out var us) && us > 0
                ? new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddTicks(us * 10) : (DateTime?)null;
            if (Str(node, "type") == "folder")
            {
                var name = BookmarkStore.CleanName(title);
                items.Add(new ImportItem(name, "", path, inBar && path.Length == 0, added, IsFolder: true));
                WalkChromium(node, BookmarkStore.Join(path, name), false, items, ref skipped);
            }
            else AddLink(title, Str(node, "url"), path, inBar, added, items, ref skipped);
        }
    }

    private static void WalkFirefox(JsonElement folder, string path, bool inBar, List<ImportItem> items, ref int skipped)
    {
        if (!folder.TryGetProperty("children", out var children)) return;
        foreach (var node in children.EnumerateArray())
        {
            var title = Str(node, "title");
            // dateAdded is taken as Unix microseconds, so 1,500,000 becomes 1,500 ms.
            var added = node.TryGetProperty("dateAdded", out var da) && da.TryGetInt64(out var us) && us > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds(us / 1000).UtcDateTime : (DateTime?)null;
            // Nodes of any other type are dropped and not counted as skipped.
            switch (Str(node, "type"))
            {
                case "text/x-moz-place-container":
                    var name = BookmarkStore.CleanName(title);
                    items.Add(new ImportItem(name, "", path, inBar && path.Length == 0, added, IsFolder: true));
                    WalkFirefox(node, BookmarkStore.Join(path, name), false, items, ref skipped);
                    break;
                case "text/x-moz-place":
                    AddLink(title, Str(node, "uri"), path, inBar, added, items, ref skipped);
                    break;
            }
        }
    }

    private static void AddLink(string title, string url, string path, bool inBar, DateTime? added, List<ImportItem> items, ref int skipped)
    {
        if (!UrlUtil.IsHttp(url)) { skipped++; return; }
        items.Add(new ImportItem(title, url, path, inBar && path.Length == 0, added));
    }

    /// <summary>
    /// Missing or non-string values give "", so a numeric date_added yields no date.
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
