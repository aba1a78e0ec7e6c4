using System.Linq;

namespace RenbeMex.Core;

/// <summary>Réglages de RenbeMex — couvrent la portée décidée : logiciel puis navigateur intégré.</summary>
public sealed class AppSettings
{
    // ---- logiciel
    public string UserName { get; set; } = "";
    public bool WelcomeDone { get; set; }
    public bool DefaultBrowserPrompted { get; set; }
    public bool AskDownloadLocation { get; set; }
    /// <summary>« restore » reprend la dernière session, « newtab » ouvre la page d'accueil.</summary>
    public string Startup { get; set; } = "restore";
    /// <summary>Page d'accueil interne par défaut (eldevo://newtab) ou URL personnalisée.</summary>
    public string HomePage { get; set; } = "eldevo://newtab";

    // ---- navigateur
    public string SearchEngine { get; set; } = "duckduckgo";
    public bool SearchSuggestions { get; set; } = true;
    /// <summary>Moteurs personnalisés (l'utilisateur peut en ajouter un s'il n'aime pas la liste).</summary>
    public List<SearchEngine> CustomEngines { get; set; } = new();
    public string DownloadFolder { get; set; } = "";
    public bool SaveHistory { get; set; } = true;
    public bool OpenLinksInBackground { get; set; }

    // ---- apparence
    /// <summary>Id du thème actif : un thème du catalogue ou « custom ».</summary>
    public string Theme { get; set; } = "software";
    /// <summary>Couleur de survol (#RRGGBB) — le cœur du « ma couleur partout » ; vide = couleur du thème.</summary>
    public string AccentColor { get; set; } = "";
    public CustomTheme Custom { get; set; } = new();
    /// <summary>Emplacement des onglets : « top » (navigateur classique) ou « left » (barre latérale).</summary>
    public string TabsPosition { get; set; } = "top";
    public bool VerticalTabsCollapsed { get; set; }
    /// <summary>Densité : « comfortable » ou « compact » (façon portable).</summary>
    public string Density { get; set; } = "comfortable";
    /// <summary>Barre de favoris sous la barre d'adresse.</summary>
    public bool ShowBookmarksBar { get; set; } = true;
    /// <summary>Afficher la barre latérale d'applis quand l'historique est replié.</summary>
    public bool ShowSidebar { get; set; } = true;
    /// <summary>Formes arrondies de l'interface (boutons, onglets, champs).</summary>
    public bool RoundedUi { get; set; } = true;
    public bool ForceDarkWeb { get; set; }

    // ---- page d'accueil
    /// <summary>Fond de la page d'accueil : un thème du catalogue, ou « software ».</summary>
    public string Wallpaper { get; set; } = "software";
    public bool NewTabClock { get; set; } = true;
    public bool NewTabSearch { get; set; } = true;
    public bool NewTabSpeedDial { get; set; } = true;
    public bool NewTabMascot { get; set; } = true;
    /// <summary>Raccourcis de la page d'accueil (YouTube, Wikipédia, GitHub… par défaut).</summary>
    public List<SpeedDial> SpeedDials { get; set; } = DefaultSpeedDials();
    public List<SidebarApp> SidebarApps { get; set; } = DefaultSidebarApps();
    /// <summary>Largeur du panneau de la barre latérale (px) — réglable en tirant son bord.</summary>
    public int SidebarPanelWidth { get; set; } = 420;

    /// <summary>Raccourcis par défaut de la page d'accueil.</summary>
    public static List<SpeedDial> DefaultSpeedDials() => new()
    {
        new() { Title = "YouTube",   Url = "https://www.youtube.com" },
        new() { Title = "Wikipédia", Url = "https://fr.wikipedia.org" },
        new() { Title = "GitHub",    Url = "https://github.com" },
        new() { Title = "Twitch",    Url = "https://www.twitch.tv" },
        new() { Title = "Reddit",    Url = "https://www.reddit.com" },
        new() { Title = "Le Monde",  Url = "https://www.lemonde.fr" },
    };

    /// <summary>Applis par défaut de la barre latérale.</summary>
    public static List<SidebarApp> DefaultSidebarApps() => new()
    {
        new() { Id = "whatsapp", Name = "WhatsApp", Url = "https://web.whatsapp.com", Icon = "💬" },
        new() { Id = "discord",  Name = "Discord",  Url = "https://discord.com/app", Icon = "🎮" },
        new() { Id = "telegram", Name = "Telegram", Url = "https://web.telegram.org", Icon = "✈️" },
        new() { Id = "spotify",  Name = "Spotify",  Url = "https://open.spotify.com", Icon = "🎵" },
        new() { Id = "claude",   Name = "Claude",   Url = "https://claude.ai", Icon = "✨" },
    };

    // ---- protection (bloqueur de pubs & traqueurs)
    /// <summary>Bloque les publicités connues (liste embarquée).</summary>
    public bool BlockAds { get; set; } = true;
    /// <summary>Bloque les traqueurs publicitaires (liste embarquée).</summary>
    public bool BlockTrackers { get; set; } = true;
    /// <summary>Hôtes ajoutés par l'utilisateur.</summary>
    public List<string> BlockExtra { get; set; } = new();
    /// <summary>Hôtes dont le blocage est suspendu manuellement.</summary>
    public List<string> BlockAllowlist { get; set; } = new();
    /// <summary>Listes communautaires ajoutées : une URL par liste, format hôtes.</summary>
    public List<string> BlocklistUrls { get; set; } = new()
    {
        "https://pgl.yoyo.org/adservers/serverlist.php?hostformat=hosts&showintro=0&mimetype=plaintext",
    };
    /// <summary>Envoyer DNT/GPC et « sans offre personnalisée » sur chaque requête HTTP.</summary>
    public bool SendDoNotTrack { get; set; } = true;
    /// <summary>« off », « basic », « balanced » (défaut) ou « strict » — à la manière d'Edge.</summary>
    public string TrackingPrevention { get; set; } = "balanced";
    public bool HttpsOnly { get; set; }
    public bool ClearHistoryOnExit { get; set; }
    public bool ClearCookiesOnExit { get; set; }
    public bool ClearCacheOnExit { get; set; }
    /// <summary>Proposer d'enregistrer les mots de passe saisis sur les sites.</summary>
    public bool SavePasswords { get; set; } = true;
    /// <summary>Se souvenir des identifiants et infos saisis dans les formulaires (form autofill).</summary>
    public bool Autofill { get; set; } = true;
    /// <summary>Décharger les onglets inactifs au bout de N minutes (0 = jamais) — façon Edge.</summary>
    public int SleepTabsMinutes { get; set; } = 20;
    public bool EcoMode { get; set; }

    /// <summary>Accélération matérielle (décodage/rendu GPU) — « perf, perf, perf » ; off = travail CPU.</summary>
    public bool HardwareAcceleration { get; set; } = true;
    /// <summary>Défilement lisse de la molette.</summary>
    public bool SmoothScrolling { get; set; } = true;

    /// <summary>Zoom appliqué aux onglets neufs, en pourcentage.</summary>
    public int DefaultZoomPercent { get; set; } = 100;
    /// <summary>CSS injecté sur chaque page du navigateur (gestion des onglets exclue).</summary>
    public string UserCss { get; set; } = "";
    /// <summary>JavaScript utilisateur injecté sur chaque page (façon Greasemonkey).</summary>
    public string UserScript { get; set; } = "";
    /// <summary>User-agent personnalisé ; vide = celui du moteur.</summary>
    public string UserAgent { get; set; } = "";
    /// <summary>Touche F12 / menu contextuel « Inspecter ».</summary>
    public bool DevToolsEnabled { get; set; } = true;

    // ---- général
    /// <summary>Vérifier l'arrivée d'une nouvelle version au démarrage.</summary>
    public bool AutoUpdate { get; set; } = true;

    /// <summary>Mode du moteur : « auto » ou « system ».</summary>
    public string EngineMode { get; set; } = "auto";

    /// <summary>Longueur maximale du nom visible.</summary>
    public const int MaxNameLength = 32;

    /// <summary>Retire les caractères de contrôle, réduit les espaces et borne la longueur du nom.</summary>
    public static string CleanName(string name)
    {
        // Null, empty or whitespace-only names become "".
        if (string.IsNullOrWhiteSpace(name)) return "";
        var chars = name.Where(c => !char.IsControl(c)).ToArray();
        // Splitting on spaces and rejoining collapses runs of spaces and trims both ends, so "  a
        // b " becomes "a b".
        var clean = string.Join(' ', new string(chars).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // Cutting at 32 can leave a trailing space, so it is trimmed, and the result may be
        // shorter than 32.
        return clean.Length <= MaxNameLength ? clean : clean[..MaxNameLength].TrimEnd();
    }

    /// <summary>
    /// Nettoie une valeur venue d'un fichier, d'un import ou d'un patch : ids connus, bornes numériques,
    /// listes présentes, couleur valide — le cœur ne propage jamais une valeur corrompue.
    /// </summary>
    public void Sanitize()
    {
        // Le thème et le fond.
        Theme = Theme == "custom" ? Theme : ThemeCatalog.Migrate(Theme);
        // An id the catalog no longer knows, even after migration, falls back to the default theme
        // so the UI never looks up a missing theme.
        if (Theme != "custom" && ThemeCatalog.BuiltIn.All(t => t.Id != Theme)) Theme = "software";
        // These retired wallpaper ids, plus empty or null, map to the default background; any
        // other unknown id is left as is.
        if (Wallpaper is "ocean" or "dusk" or "forest" or "" or null) Wallpaper = "software";

        // Les valeurs à choix fermé : on retombe sur le défaut d'origine.
        if (Startup is not ("newtab" or "restore" or "home")) Startup = "restore";
        if (TabsPosition is not ("top" or "left")) TabsPosition = "top";
        if (Density is not ("comfortable" or "compact")) Density = "comfortable";
        if (EngineMode is not ("auto" or "system")) EngineMode = "auto";
        // Le nom, sans caractères de contrôle, borné à 32 caractères.
        UserName = CleanName(UserName);
        if (TrackingPrevention is not ("off" or "basic" or "balanced" or "strict")) TrackingPrevention = "balanced";

        // Les bornes numériques.
        SleepTabsMinutes = Math.Clamp(SleepTabsMinutes, 0, 1440);
        DefaultZoomPercent = Math.Clamp(DefaultZoomPercent, 25, 500);
        SidebarPanelWidth = Math.Clamp(SidebarPanelWidth, 280, 900);
        // A blank home page returns to the internal new-tab page; otherwise only surrounding
        // spaces are removed.
        HomePage = string.IsNullOrWhiteSpace(HomePage) ? "eldevo://newtab" : HomePage.Trim();

        // Les propriétés ajoutées après coup n'existent pas dans une config d'une ancienne version.
        SpeedDials ??= new();
        SidebarApps ??= new();
        CustomEngines ??= new();
        BlockExtra ??= new();
        BlockAllowlist ??= new();
        BlocklistUrls ??= new();
        Custom ??= new();
        // Host lists are trimmed, lowercased, stripped of blanks and deduplicated, so "
        // Ads.Example " and "ads.example" count as one entry.
        BlockExtra = BlockExtra.Select(d => (d ?? "").Trim().ToLowerInvariant()).Where(d => d.Length > 0).Distinct().ToList();
        BlockAllowlist = BlockAllowlist.Select(d => (d ?? "").Trim().ToLowerInvariant()).Where(d => d.Length > 0).Distinct().ToList();

        // Une couleur d'accent invalide retombe sur celle du thème.
        if (!ColorUtil.TryParse(AccentColor, out _)) AccentColor = "";
    }
}

/// <summary>Persistance des réglages avec diffusion aux onglets ouverts.</summary>
public sealed class SettingsService(string? path = null)
{
    private readonly JsonFile<AppSettings> _file = new(path ?? AppPaths.DataFile("settings.json"));
    public AppSettings Current { get; private set; } = new();

    /// <summary>(valeur courante, clés modifiées) — « * » = tout a changé (réinitialisation).</summary>
    public event Action<AppSettings, IReadOnlyList<string>>? Changed;

    public void Load()
    {
        // Every loaded file is sanitized before use, so Current never holds out-of-range values
        // from disk.
        Current = _file.Load();
        Current.Sanitize();
    }

    public void Save() => _file.Save(Current);

    public void Reset()
    {
        // A reset keeps the user's identity and onboarding flags so the welcome and
        // default-browser prompts do not appear again.
        var keep = Current;
        Current = new AppSettings { DefaultBrowserPrompted = keep.DefaultBrowserPrompted, UserName = keep.UserName, WelcomeDone = keep.WelcomeDone };
        Save();
        // "*" tells listeners to reread everything instead of comparing individual keys.
        Changed?.Invoke(Current, new[] { "*" });
    }

    /// <summary>
    /// Applique un patch partiel. Renvoie les clés qui ont vraiment changé (vide = rien).
    /// La valeur passe par la désérialisation des réglages réels avant et après :
    /// un patch invalide est ignoré, un patch valide se propage.
    /// </summary>
    public IReadOnlyList<string> Patch(System.Text.Json.Nodes.JsonObject patch)
    {
        // Two separate snapshots: "before" stays untouched for the diff while "node" receives the
        // patch.
        var before = System.Text.Json.JsonSerializer.SerializeToNode(Current, Json.Options)!.AsObject();
        var node = System.Text.Json.JsonSerializer.SerializeToNode(Current, Json.Options)!.AsObject();
        foreach (var (key, value) in patch)
        {
            // CamelCase comme dans le JSON : « WelcomeDone » et « welcomeDone » désignent la même propriété.
            var camel = char.ToLowerInvariant(key[0]) + key[1..];
            // Keys that do not match a settings property are ignored silently.
            if (node.ContainsKey(camel)) node[camel] = value?.DeepClone();
        }
        AppSettings next;
        // A patch whose values have the wrong JSON type throws during deserialization; the whole
        // patch is then dropped and no key is reported.
        try { next = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(node, Json.Options) ?? Current; }
        catch (System.Text.Json.JsonException) { return Array.Empty<string>(); }
        // Sanitizing before the diff means a value that gets clamped back to the current value
        // does not count as a change.
        next.Sanitize();

        var after = System.Text.Json.JsonSerializer.SerializeToNode(next, Json.Options)!.AsObject();
        // Keys are compared by their serialized JSON, so lists and nested objects are compared by
        // content, not by reference.
        var changed = after
            .Where(kv => before[kv.Key]?.ToJsonString() != kv.Value?.ToJsonString())
            .Select(kv => kv.Key).ToList();
        // With no real change, nothing is saved and no event is raised.
        if (changed.Count == 0) return changed;
        Current = next;
        Save();
        Changed?.Invoke(Current, changed);
        return changed;
    }

    public System.Text.Json.Nodes.JsonObject ToJson() =>
        System.Text.Json.JsonSerializer.SerializeToNode(Current, Json.Options)!.AsObject();

    /// <summary>
    /// Returns true when the text parses as a JSON object, even if no key ends up changing;
    /// malformed text or a non-object root returns false.
    /// </summary>
    public bool Import(string json)
    {
        try
        {
            var patch = System.Text.Json.Nodes.JsonNode.Parse(json)?.AsObject();
            if (patch is null) return false;
            Patch(patch);
            return true;
        }
        catch (System.Exception) { return false; }
    }
}
