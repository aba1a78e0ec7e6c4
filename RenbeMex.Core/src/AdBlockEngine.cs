using System.Net.Http;
using System.Text.RegularExpressions;

namespace RenbeMex.Core;

/// Built-in domain-based ad/tracker blocking. Two layers:
/// - built-in lists (`ads.txt`, `trackers.txt`) embedded as resources, categorized
/// - downloaded third-party lists (hosts / plain-domain format) under the blocklist dir
public sealed class AdBlockEngine
{
    private HashSet<string> _ads = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _trackers = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _lists = new(StringComparer.OrdinalIgnoreCase); // downloaded lists
    private HashSet<string> _extra = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _allow = new(StringComparer.OrdinalIgnoreCase);
    private volatile bool _blockAds = true, _blockTrackers = true;

    public long TotalBlocked;
    public int BuiltInCount => _ads.Count + _trackers.Count;
    public int ListCount => _lists.Count;

    public void LoadBuiltIn()
    {
        _ads = ReadResource("ads.txt");
        _trackers = ReadResource("trackers.txt");
    }

    public void LoadDownloaded()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var f in Directory.EnumerateFiles(AppPaths.BlocklistDir, "*.txt"))
                foreach (var d in ParseList(File.ReadLines(f))) set.Add(d);
        }
        catch (IOException) { }
        // The set is swapped in whole rather than filled in place, so ShouldBlock sees either the
        // old or new list, never a half-built one. An IOException partway leaves the domains read
        // so far.
        _lists = set;
    }

    public void Configure(AppSettings s)
    {
        _blockAds = s.BlockAds;
        _blockTrackers = s.BlockTrackers;
        _extra = new HashSet<string>(s.BlockExtra, StringComparer.OrdinalIgnoreCase);
        _allow = new HashSet<string>(s.BlockAllowlist, StringComparer.OrdinalIgnoreCase);
    }

    public bool Enabled => _blockAds || _blockTrackers;

    /// Whether blocking applies on this page at all (so the engine can turn itself off completely
    /// when the site is allowlisted or all categories are off).
    public bool IsActiveFor(string pageHost) => Enabled && !MatchesSuffix(_allow, pageHost);

    /// `requestHost` is the host of the URL being loaded; `pageHost` the host of the top document.
    public bool ShouldBlock(string requestHost, string pageHost)
    {
        // Empty request hosts never block; an empty page host skips the allowlist and same-site
        // checks, so the request is judged on the lists alone.
        if (!Enabled || string.IsNullOrEmpty(requestHost)) return false;
        if (!string.IsNullOrEmpty(pageHost))
        {
            if (MatchesSuffix(_allow, pageHost)) return false;
            // Never block first-party/same-site loads (e.g. the site's own scripts/styles)
            if (UrlUtil.BaseDomain(requestHost) == UrlUtil.BaseDomain(pageHost)) return false;
        }

        // User's custom block domains always apply (regardless of category toggles)
        if (MatchesSuffix(_extra, requestHost)) return true;
        if (_blockAds && MatchesSuffix(_ads, requestHost)) return true;
        if (_blockTrackers && MatchesSuffix(_trackers, requestHost)) return true;

        // Downloaded lists apply while any category is on
        if ((_blockAds || _blockTrackers) && _lists.Count > 0 && MatchesSuffix(_lists, requestHost)) return true;

        return false;
    }

    private static bool MatchesSuffix(HashSet<string> set, string host)
    {
        // Empty sets and empty hosts never match, which also keeps an empty allowlist from
        // blanking every site.
        if (set.Count == 0 || string.IsNullOrEmpty(host)) return false;
        var h = host;
        while (true)
        {
            if (set.Contains(h)) return true;
            var dot = h.IndexOf('.');
            // Stops once one dot is left, so "a.b.example.com" tries itself, "b.example.com" and
            // "example.com" but never a bare "com"; a list entry for a TLD alone can never match.
            if (dot < 0 || h.IndexOf('.', dot + 1) < 0) return false; // stop at TLD
            h = h[(dot + 1)..];
        }
    }

    /// Parse a blocklist: hosts format ("0.0.0.0 domain") or plain domain per line; '#'/'!'/'[' comments.
    private static readonly Regex DomainRe = new(@"^(?:[a-z0-9_](?:[a-z0-9_-]{0,61}[a-z0-9_])?\.)+[a-z]{2,63}$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static IEnumerable<string> ParseList(IEnumerable<string> lines)
    {
        foreach (var raw in lines)
        {
            var line = raw;
            // '#' cuts the line wherever it appears, so inline comments after a hosts entry are
            // dropped before splitting.
            var c = line.IndexOf('#'); if (c >= 0) line = line[..c];
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('!') || line.StartsWith('[')) continue;
            var parts = line.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
            var host = parts.Length >= 2 && (parts[0] == "0.0.0.0" || parts[0] == "127.0.0.1" || parts[0] == "::1" || parts[0] == "::")
                ? parts[1] : parts[0];
            host = host.Trim().ToLowerInvariant();
            // Standard hosts-file entries for the local machine are skipped so they never block
            // local loads.
            if (host == "localhost" || host == "local" || host == "broadcasthost" || host == "0.0.0.0") continue;
            // The pattern needs at least one dot and an alphabetic TLD, so bare words and IP
            // addresses are dropped.
            if (DomainRe.IsMatch(host)) yield return host;
        }
    }

    /// Download lists over HTTPS and rebuild the downloaded set.
    public async Task<(int Ok, int Total)> UpdateListsAsync(IEnumerable<string> urls, HttpClient http, CancellationToken ct = default)
    {
        int ok = 0, total = 0;
        var keep = new List<string>();
        foreach (var url in urls)
        {
            total++;
            // Non-HTTPS URLs still count toward total and keep their slot number, so file names
            // stay tied to list position.
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) continue;
            // Files are named by position, e.g. the third URL writes "list-3.txt", so
            // reordering the URLs overwrites a different slot. A slot whose download fails keeps
            // its earlier copy.
            var path = Path.Combine(AppPaths.BlocklistDir, $"list-{total}.txt");
            keep.Add(path);
            try
            {
                using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                // Only a declared length is checked; a response without Content-Length is read in
                // full whatever its size.
                if (resp.Content.Headers.ContentLength > 40_000_000) continue;
                var text = await resp.Content.ReadAsStringAsync(ct);
                await File.WriteAllTextAsync(path, text, ct);
                ok++;
            }
            catch (Exception) when (!ct.IsCancellationRequested) { }
        }
        // remove list files for sources that disappeared
        foreach (var f in Directory.EnumerateFiles(AppPaths.BlocklistDir, "list-*.txt"))
            if (ok > 0 && !keep.Contains(f, StringComparer.OrdinalIgnoreCase))
                try { File.Delete(f); } catch { }
        LoadDownloaded();
        // Returns the count of distinct domains loaded, not the number of URLs.
        return (ok, ListCount);
    }

    private static HashSet<string> ReadResource(string name)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var asm = typeof(AdBlockEngine).Assembly;
        // Matches by suffix, since resource names carry a namespace prefix; the first match wins.
        var res = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(name, StringComparison.OrdinalIgnoreCase));
        if (res is null) return set;
        using var s = asm.GetManifestResourceStream(res)!;
        using var r = new StreamReader(s);
        foreach (var d in ParseList(ReadLines(r))) set.Add(d);
        return set;
    }

    private static IEnumerable<string> ReadLines(TextReader r)
    {
        while (r.ReadLine() is { } line) yield return line;
    }
}
