/*
 * Keeps browsing history in memory as one entry per URL, with URLs compared ignoring case, and
 * writes it to a JSON file. Each method that reads or changes the dictionary holds _gate, and each
 * change schedules a delayed save through Persist instead of writing at once. Load fills the
 * dictionary from disk and Flush pushes a pending save. Visit adds or updates entries, Search
 * lists them newest first, and Suggest ranks them with Score for the address bar.
 */
namespace RenbeMex.Core;

/// <summary>Une entrée de l'historique ; les visites du même lien se regroupent.</summary>
public sealed class HistoryEntry
{
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTime LastVisitUtc { get; set; }
    public int Visits { get; set; }
}

/// <summary>Historique de navigation ; stocké pendant des années sans souci (plafonné).</summary>
public sealed class HistoryStore(string? path = null)
{
    /// <summary>
    /// Once a new URL pushes the count above this cap, Trim removes the oldest entries in one
    /// batch.
    /// </summary>
    private const int MaxEntries = 20000;
    private readonly JsonFile<HistoryData> _file = new(path ?? AppPaths.DataFile("history.json"));
    private readonly object _gate = new();
    private Dictionary<string, HistoryEntry> _byUrl = new(StringComparer.OrdinalIgnoreCase);

    public void Load()
    {
        var data = _file.Load();
        lock (_gate)
        {
            _byUrl = new Dictionary<string, HistoryEntry>(StringComparer.OrdinalIgnoreCase);
            // If the file holds the same URL twice, in any letter case, the later item replaces
            // the earlier one.
            foreach (var e in data.Items) _byUrl[e.Url] = e;
        }
    }

    public void Visit(string url, string title)
    {
        if (!UrlUtil.IsHttp(url) && !url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return;
        if (InternalUrls.IsInternalWeb(url)) return;
        lock (_gate)
        {
            if (!_byUrl.TryGetValue(url, out var e))
            {
                // LastVisitUtc is set before Trim can run, so the new entry counts as the newest
                // and is not among those dropped.
                e = new HistoryEntry { Url = url, LastVisitUtc = DateTime.UtcNow };
                _byUrl[url] = e;
                if (_byUrl.Count > MaxEntries) Trim();
            }
            // New and existing entries both reach this step, so a first visit ends with Visits at
            // 1.
            e.Visits++;
            e.LastVisitUtc = DateTime.UtcNow;
            // A blank title keeps the one already stored.
            if (!string.IsNullOrWhiteSpace(title)) e.Title = title;
            Persist();
        }
    }

    /// <summary>Met à jour le titre d'une page déjà visitée quand il arrive (souvent après le chargement).</summary>
    public void SetTitle(string url, string title)
    {
        if (string.IsNullOrWhiteSpace(title)) return;
        lock (_gate)
        {
            if (_byUrl.TryGetValue(url, out var e) && e.Title != title)
            {
                e.Title = title;
                Persist();
            }
        }
    }

    /// <summary>Recherche par mots (tous les termes doivent apparaître), des plus récents aux plus anciens.</summary>
    public IReadOnlyList<HistoryEntry> Search(string query, int limit = 500, int offset = 0)
    {
        lock (_gate)
        {
            IEnumerable<HistoryEntry> src = _byUrl.Values;
            if (!string.IsNullOrWhiteSpace(query))
            {
                var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Each space-separated term must appear in the URL or the title, ignoring case:
                // "git hub" matches an entry for github.com.
                src = src.Where(e => terms.All(t => e.Url.Contains(t, StringComparison.OrdinalIgnoreCase) ||
                                                    e.Title.Contains(t, StringComparison.OrdinalIgnoreCase)));
            }
            // Sorting newest first before Skip and Take lets offset and limit page through results
            // in time order.
            return src.OrderByDescending(e => e.LastVisitUtc).Skip(offset).Take(limit).ToList();
        }
    }

    /// <summary>Suggestions pour l'auto-complétion de la barre d'adresse : correspondance + fréquence + récence.</summary>
    public IReadOnlyList<HistoryEntry> Suggest(string text, int limit = 4)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<HistoryEntry>();
        var t = text.Trim();
        lock (_gate)
        {
            return _byUrl.Values
                .Where(e => e.Url.Contains(t, StringComparison.OrdinalIgnoreCase) ||
                            e.Title.Contains(t, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(e => Score(e, t))
                .Take(limit)
                .ToList();
        }
    }

    private static double Score(HistoryEntry e, string t)
    {
        var host = UrlUtil.HostOf(e.Url);
        // Les hôtes commencent-ils par ce qui est tapé : bien plus pertinent que « contient ».
        var startsWith = host.StartsWith(t, StringComparison.OrdinalIgnoreCase) ||
                         host.StartsWith("www." + t, StringComparison.OrdinalIgnoreCase);
        var contains = host.Contains(t, StringComparison.OrdinalIgnoreCase);
        var visits = Math.Log(e.Visits + 1) * 2;
        // Recency adds 3 for a last visit within a day, 2 within a week, 1 within 30 days, else 0.
        var recency = (DateTime.UtcNow - e.LastVisitUtc).TotalDays < 1 ? 3 : (DateTime.UtcNow - e.LastVisitUtc).TotalDays < 7 ? 2
            : (DateTime.UtcNow - e.LastVisitUtc).TotalDays < 30 ? 1 : 0;
        var score = visits + recency;
        // Example: 3 visits give log(4) × 2 ≈ 2.77, a last visit two days ago adds 2, and a host
        // starting with the typed text adds 6, for about 10.77.
        if (startsWith) score += 6;
        else if (contains) score += 3;
        return score;
    }

    public bool Remove(string url)
    {
        lock (_gate)
        {
            if (!_byUrl.Remove(url)) return false;
            Persist();
            return true;
        }
    }

    /// <summary>Efface tout ou les entrées à partir d'une date (UTC).</summary>
    public void Clear(DateTime? sinceUtc = null)
    {
        lock (_gate)
        {
            if (sinceUtc is null) _byUrl.Clear();
            else
            {
                // Keys are collected with ToList first because removing from a dictionary while
                // enumerating it throws.
                foreach (var k in _byUrl.Where(kv => kv.Value.LastVisitUtc >= sinceUtc).Select(kv => kv.Key).ToList())
                    _byUrl.Remove(k);
            }
            Persist();
        }
    }

    public int Count { get { lock (_gate) return _byUrl.Count; } }

    public void Flush() => _file.Flush();

    private void Trim()
    {
        // Retire les plus anciens jusqu'à repasser sous la limite (batch de 500 pour ne pas trier à chaque visite).
        var drop = _byUrl.OrderBy(kv => kv.Value.LastVisitUtc).Take(_byUrl.Count - MaxEntries + 500).Select(kv => kv.Key).ToList();
        // Example: at 20001 entries the batch drops 20001 − 20000 + 500 = 501 of the oldest,
        // leaving 19500, so the next 500 new URLs trigger no sort.
        foreach (var k in drop) _byUrl.Remove(k);
    }

    private void Persist()
    {
        // The snapshot runs when JsonFile performs the save, not now, so it takes _gate again to
        // read the dictionary consistently.
        _file.SaveSoon(() =>
        {
            lock (_gate) return new HistoryData { Items = _byUrl.Values.ToList() };
        }, 3000);
    }
}
