using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace RenbeMex.Core;

public static class Json
{
    /// <summary>
    /// Comments and trailing commas are tolerated on read, so hand-edited files still load. Enums
    /// are written as camelCase strings but integers are still accepted.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };

    /// <summary>Variante compacte, pour la communication page↔application.</summary>
    public static readonly JsonSerializerOptions Compact = new JsonSerializerOptions(Options)
    {
        WriteIndented = false
    };
}

/// <summary>Lecture/écriture atomique d'un fichier JSON : on écrit dans un
/// fichier temporaire puis on bascule. Un débranchement en plein vol ne
/// corrompt jamais le fichier existant. Un fichier illisible est
/// sauvegardé tel quel (…corrupt-horodatage) avant d'être ignoré.</summary>
public sealed class JsonFile<T> where T : class, new()
{
    private readonly string _path;
    private Timer? _timer;
    private Func<T>? _pending;
    /// <summary>Bumped by each Save and each snapshot taken, so only the newest one is written.</summary>
    private long _version;
    private readonly object _gate = new();

    public JsonFile(string path) => _path = path;

    public string Path => _path;

    public T Load()
    {
        try
        {
            // A missing file is not corruption. It yields defaults and is left untouched.
            if (!File.Exists(_path)) return new T();
            var text = File.ReadAllText(_path);
            return JsonSerializer.Deserialize<T>(text, Json.Options) ?? new T();
        }
        catch (Exception)
        {
            // The unreadable file is renamed rather than deleted so its contents survive. The next
            // save then writes a fresh file at the original path. If the rename fails, defaults
            // are still returned.
            try { File.Move(_path, _path + ".corrupt-" + DateTime.Now.ToString("yyyyMMddHHmmss"), overwrite: true); }
            catch { }
            return new T();
        }
    }

    /// <summary>Écriture immédiate (atomique). Pour exporter/sauvegarder.</summary>
    public void Save(T value)
    {
        lock (_gate)
        {
            // This clears any queued snapshot so a pending timer tick cannot later overwrite this
            // write with older state.
            _pending = null;
            _version++;
            WriteNow(JsonSerializer.Serialize(value, Json.Options));
        }
    }

    /// <summary>Écriture différée et groupée : des changements en rafale
    /// (frappe dans une adresse) n'écrivent qu'une fois.</summary>
    public void SaveSoon(Func<T> snapshot, int delayMs = 1500)
    {
        lock (_gate)
        {
            _pending = snapshot;
            // One timer is created lazily and reused. Each call pushes its deadline back, so a
            // burst of changes ends in a single write delayed after the last one.
            if (_timer == null) _timer = new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
            _timer.Change(delayMs, Timeout.Infinite);
        }
    }

    public void Flush()
    {
        Func<T>? snap;
        long version;
        // The snapshot is taken and cleared under the lock, so a concurrent Flush or timer tick
        // writes it at most once.
        lock (_gate) { snap = _pending; _pending = null; version = snap == null ? _version : ++_version; }
        if (snap == null) return;
        try
        {
            // Serialization runs outside the lock so a slow snapshot does not block SaveSoon
            // callers. Only the file write is serialized, and it is skipped when a newer Save or
            // snapshot came meanwhile.
            var json = JsonSerializer.Serialize(snap(), Json.Options);
            lock (_gate) { if (version == _version) WriteNow(json); }
        }
        catch (Exception) { } // jamais de dialogue pendant que l'utilisateur tape
    }

    private void WriteNow(string json)
    {
        var dir = System.IO.Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Writing to a sibling file, then replacing, means the target holds either the old or the
        // new full content, never a partial write.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, _path, overwrite: true);
    }
}
/// <summary>Moteur de recherche de la barre d'adresse. <c>Url</c> contient
/// le jeton <c>{q}</c> à la place de la requête.</summary>
public sealed class SearchEngine
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Keyword { get; set; } = "";
    public string Url { get; set; } = "";
    public string Suggest { get; set; } = "";
    public bool BuiltIn { get; set; }

    /// <summary>
    /// The query is percent-encoded, so "a&amp;b" becomes "a%26b" and cannot inject extra URL
    /// parameters. Every "{q}" occurrence is replaced.
    /// </summary>
    public string BuildUrl(string query)
        => Url.Replace("{q}", Uri.EscapeDataString(query));

    /// <summary>
    /// Engines without a suggest endpoint return null instead of a URL.
    /// </summary>
    public string? BuildSuggestUrl(string query)
        => string.IsNullOrWhiteSpace(Suggest)
            ? null
            : Suggest.Replace("{q}", Uri.EscapeDataString(query));
}

public static class SearchEngines
{
    /// <summary>Moteurs intégrés : DuckDuckGo, Google, Bing, Brave Search,
    /// Qwant, Startpage, Ecosia, YouTube, Wikipédia (fr), GitHub.</summary>
    public static readonly IReadOnlyList<SearchEngine> BuiltIn = new List<SearchEngine>
    {
        new() { Id="duckduckgo", Name="DuckDuckGo", Keyword="ddg", BuiltIn=true,
                Url="https://duckduckgo.com/?q={q}", Suggest="https://ac.duckduckgo.com/ac/?type=list&q={q}" },
        new() { Id="google", Name="Google", Keyword="gg", BuiltIn=true,
                Url="https://www.google.com/search?q={q}",
                Suggest="https://suggestqueries.google.com/complete/search?client=firefox&q={q}" },
        new() { Id="bing", Name="Bing", Keyword="bing", BuiltIn=true,
                Url="https://www.bing.com/search?q={q}", Suggest="https://api.bing.com/osjson.aspx?query={q}" },
        new() { Id="brave", Name="Brave Search", Keyword="brave", BuiltIn=true,
                Url="https://search.brave.com/search?q={q}", Suggest="https://search.brave.com/api/suggest?q={q}" },
        new() { Id="qwant", Name="Qwant", Keyword="qwant", BuiltIn=true,
                Url="https://www.qwant.com/?q={q}" },
        new() { Id="startpage", Name="Startpage", Keyword="sp", BuiltIn=true,
                Url="https://www.startpage.com/do/search?q={q}" },
        new() { Id="ecosia", Name="Ecosia", Keyword="ecosia", BuiltIn=true,
                Url="https://www.ecosia.org/search?q={q}" },
        new() { Id="youtube", Name="YouTube", Keyword="yt", BuiltIn=true,
                Url="https://www.youtube.com/results?search_query={q}" },
        new() { Id="wikipedia", Name="Wikipédia (fr)", Keyword="wiki", BuiltIn=true,
                Url="https://fr.wikipedia.org/w/index.php?search={q}" },
        new() { Id="github", Name="GitHub", Keyword="gh", BuiltIn=true,
                Url="https://github.com/search?q={q}" }
    };

    /// <summary>
    /// Custom engines without an Id or without the {q} token are dropped, since BuildUrl could not
    /// place the query. Built-ins always come first.
    /// </summary>
    public static IEnumerable<SearchEngine> All(AppSettings s)
        => BuiltIn.Concat(s.CustomEngines.Where(e => !string.IsNullOrWhiteSpace(e.Id) && e.Url.Contains("{q}")));

    /// <summary>
    /// An unknown or stale selected Id falls back to the first built-in engine.
    /// </summary>
    public static SearchEngine Default(AppSettings s)
        => All(s).FirstOrDefault(e => e.Id == s.SearchEngine) ?? BuiltIn[0];
}
/// <summary>Écran d'accueil : un site de la grille des préférés.</summary>
public sealed class SpeedDial
{
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
}

/// <summary>Une application attachée à la barre latérale (messagerie…).</summary>
public sealed class SidebarApp
{
    /// <summary>
    /// Each new app gets the first 8 hex characters of a fresh GUID as its Id. Deserialized entries
    /// keep their stored Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string Icon { get; set; } = ""; // emoji ou lettres, optionnel
}

/// <summary>Thème personnalisé : couleurs libres en plus des deux thèmes de base.</summary>
public sealed class CustomTheme
{
    public string Base { get; set; } = "dark"; // dark | light
    public string Chrome { get; set; } = "";   // #RRGGBB, vide = couleur du base
    public string Toolbar { get; set; } = "";
    public string Surface { get; set; } = "";
    public string Text { get; set; } = "";
}
