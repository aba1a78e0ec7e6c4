namespace RenbeMex.Core;

/// <summary>Petits outils d'adresses partagés par le cœur et l'interface.</summary>
public static class UrlUtil
{
    /// <summary>Hôte en minuscules, "" s'il n'y en a pas.</summary>
    public static string HostOf(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host.ToLowerInvariant() : "";

    /// <summary>Les deux derniers libellés : « cdn.ads.example.com » → « example.com ».</summary>
    public static string BaseDomain(string host)
    {
        var labels = (host ?? "").TrimEnd('.').Split('.');
        return labels.Length <= 2 ? string.Join('.', labels) : labels[^2] + "." + labels[^1];
    }

    public static bool IsHttp(string? url)
        => url is not null && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || IsHttps(url));

    public static bool IsHttps(string? url)
        => url is not null && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    public static bool IsLocalHost(string host)
        => host is "localhost" or "::1" or "[::1]" || host.StartsWith("127.", StringComparison.Ordinal);

    /// <summary>Adresse affichée : une page interne sous sa forme eldevo://, le reste tel quel.</summary>
    public static string Pretty(string? url)
    {
        if (string.IsNullOrEmpty(url)) return "";
        if (!InternalUrls.IsInternalWeb(url)) return url;
        var u = new Uri(url);
        return InternalUrls.Scheme + InternalUrls.PageOf(url) + u.Query;
    }

    /// <summary>
    /// Texte tapé dans la barre d'adresse : une adresse (http(s), file:, eldevo://, ou un domaine nu
    /// complété en https://) ou, à défaut, une recherche : avec le moteur dont le mot-clé ouvre le texte
    /// (« yt chats »), sinon avec le moteur par défaut.
    /// </summary>
    public static ResolvedInput Resolve(string text, AppSettings settings)
    {
        var t = (text ?? "").Trim();
        if (IsHttp(t) || t.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return new(t, false);
        if (InternalUrls.IsInternalScheme(t)) return new(InternalUrls.ToWeb(t), false);
        if (LooksLikeHost(t)) return new("https://" + t, false);
        var space = t.IndexOf(' ');
        if (space > 0 && SearchEngines.All(settings).FirstOrDefault(e => string.Equals(e.Keyword, t[..space], StringComparison.OrdinalIgnoreCase)) is { } keyed)
        {
            var query = t[(space + 1)..].Trim();
            return new(keyed.BuildUrl(query), true, keyed, query);
        }
        var engine = SearchEngines.Default(settings);
        return new(engine.BuildUrl(t), true, engine, t);
    }

    /// <summary>« exemple.fr », « localhost:8080/x », « 192.168.1.2 » : sans espace, hôte pointé ou localhost.</summary>
    private static bool LooksLikeHost(string t)
    {
        if (t.Length == 0 || t.Any(char.IsWhiteSpace)) return false;
        var host = t.Split('/', '?', '#')[0];
        var colon = host.LastIndexOf(':');
        if (colon >= 0)
        {
            if (!int.TryParse(host[(colon + 1)..], out _)) return false;
            host = host[..colon];
        }
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        var labels = host.Split('.');
        if (labels.Length < 2 || labels.Any(l => l.Length == 0 || !l.All(c => char.IsLetterOrDigit(c) || c == '-'))) return false;
        // Le dernier libellé est un domaine de premier niveau (lettres) ou un octet d'adresse IP.
        return labels[^1].All(char.IsLetter) || (labels.Length == 4 && labels.All(l => byte.TryParse(l, out _)));
    }
}
