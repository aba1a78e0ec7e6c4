namespace RenbeMex.Core;

/// <summary>
/// Pages internes : l'adresse « eldevo://page » que voit l'utilisateur, et sa forme web
/// « https://eldevo.example/page.html » que l'onglet sert depuis le dossier Pages.
/// </summary>
public static class InternalUrls
{
    public const string Scheme = "eldevo://";
    public const string Host = "eldevo.example";
    public const string WebBase = "https://" + Host + "/";

    public static bool IsInternalScheme(string? raw)
        => raw is not null && raw.TrimStart().StartsWith(Scheme, StringComparison.OrdinalIgnoreCase);

    /// <summary>Vrai pour une adresse dont l'hôte est exactement eldevo.example.</summary>
    public static bool IsInternalWeb(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
           && string.Equals(u.Host, Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>« eldevo://settings?x » → « https://eldevo.example/settings.html?x » ; le reste est inchangé.</summary>
    public static string ToWeb(string url)
    {
        if (!IsInternalScheme(url)) return url;
        var rest = url.Trim()[Scheme.Length..];
        var cut = rest.IndexOfAny(new[] { '?', '#' });
        var page = (cut < 0 ? rest : rest[..cut]).Trim('/');
        var tail = cut < 0 ? "" : rest[cut..];
        if (page.Length == 0) page = "newtab";
        if (!page.Contains('.')) page += ".html";
        return WebBase + page + tail;
    }

    /// <summary>Le nom de la page interne (« settings » pour …/settings.html), "" sinon.</summary>
    public static string PageOf(string? webUrl)
    {
        if (!IsInternalWeb(webUrl)) return "";
        var path = new Uri(webUrl!).AbsolutePath.Trim('/');
        return path.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ? path[..^5] : path;
    }

    /// <summary>Titre d'onglet d'une page interne.</summary>
    public static string TitleFor(string webUrl) => PageOf(webUrl).ToLowerInvariant() switch
    {
        "" or "newtab" => "Nouvel onglet",
        "settings" => "Paramètres",
        "error" => "Page inaccessible",
        "welcome" => "Bienvenue",
        _ => "RenbeMex",
    };
}
