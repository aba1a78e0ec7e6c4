namespace RenbeMex.Core;

/// <summary>Thèmes intégrés, migration des anciens ids et résolution du thème effectif.</summary>
public static class ThemeCatalog
{
    /// <summary>[0] est le thème par défaut ; « dark » et « light » servent de base au thème personnalisé.</summary>
    public static readonly IReadOnlyList<ThemeColors> BuiltIn = new List<ThemeColors>
    {
        new("software", "RenbeMex", true,
            Chrome: "#14121F", Toolbar: "#1C1930", Surface: "#24203B", Border: "#332E52",
            Text: "#ECEAF6", Muted: "#9D98BA", Accent: "#6D4AFF", Page: "#100E19"),
        new("dark", "Sombre", true,
            Chrome: "#1E1F22", Toolbar: "#2B2D31", Surface: "#313338", Border: "#3F4147",
            Text: "#F2F3F5", Muted: "#A4A7AE", Accent: "#3B82F6", Page: "#1A1B1E"),
        new("light", "Clair", false,
            Chrome: "#E9EAEE", Toolbar: "#F7F7F9", Surface: "#FFFFFF", Border: "#D5D7DD",
            Text: "#1B1C1F", Muted: "#5F636B", Accent: "#2563EB", Page: "#FFFFFF"),
    };

    /// <summary>Anciens thèmes retirés du catalogue → thème actuel.</summary>
    private static readonly Dictionary<string, string> Retired = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ocean"] = "software", ["dusk"] = "dark", ["forest"] = "dark",
    };

    public static string Migrate(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return "software";
        return Retired.TryGetValue(id, out var now) ? now : id;
    }

    /// <summary>Le thème à appliquer : celui du catalogue, ou la base du thème personnalisé avec ses couleurs valides ;
    /// une couleur d'accent valide remplace celle du thème.</summary>
    public static ThemeColors Resolve(AppSettings s)
    {
        ThemeColors t;
        if (s.Theme == "custom")
        {
            var c = s.Custom ?? new CustomTheme();
            var baseTheme = BuiltIn.FirstOrDefault(b => b.Id == (c.Base == "light" ? "light" : "dark"))!;
            t = baseTheme with
            {
                Id = "custom", Name = "Personnalisé",
                Chrome = Valid(c.Chrome) ?? baseTheme.Chrome,
                Toolbar = Valid(c.Toolbar) ?? baseTheme.Toolbar,
                Surface = Valid(c.Surface) ?? baseTheme.Surface,
                Text = Valid(c.Text) ?? baseTheme.Text,
            };
        }
        else t = BuiltIn.FirstOrDefault(b => b.Id == Migrate(s.Theme)) ?? BuiltIn[0];
        return Valid(s.AccentColor) is { } accent ? t with { Accent = accent } : t;
    }

    /// <summary>La couleur au format #RRGGBB, null si elle est invalide ou vide.</summary>
    private static string? Valid(string? hex) => ColorUtil.TryParse(hex, out var rgb) ? ColorUtil.ToHex(rgb) : null;
}
