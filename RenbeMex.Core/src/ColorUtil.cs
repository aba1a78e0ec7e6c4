using System.Globalization;

namespace RenbeMex.Core;

/// <summary>Couleur partagée par tout le navigateur ; format #RRGGBB comme EldeVoOS.</summary>
public static class ColorUtil
{
    /// <summary>#RRGGBB avec ou sans « # », court (#333) accepté ; false si invalide.</summary>
    public static bool TryParse(string? hex, out (byte R, byte G, byte B) rgb)
    {
        rgb = default;
        if (string.IsNullOrWhiteSpace(hex)) return false;
        var s = hex.Trim().TrimStart('#');
        // Short form doubles each digit: "333" becomes "333333".
        if (s.Length == 3) s = string.Concat(s.Select(c => new string(c, 2)));
        // Rejecting anything other than 6 characters also rejects 8-digit colours with alpha.
        if (s.Length != 6 || !int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
            return false;
        // Casting to byte keeps the low 8 bits of each shift, for example 0x1A2B3C gives (0x1A,
        // 0x2B, 0x3C).
        rgb = ((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        return true;
    }

    public static string ToHex((byte R, byte G, byte B) c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>Luminance relative 0..1 (WCAG) — pour choisir un texte lisible sur un fond.</summary>
    public static double Luminance((byte R, byte G, byte B) c)
    {
        static double Lin(byte v)
        {
            var x = v / 255.0;
            return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Lin(c.R) + 0.7152 * Lin(c.G) + 0.0722 * Lin(c.B);
    }

    /// <summary>Mélange deux couleurs (t=0 → première, t=1 → seconde).</summary>
    public static string Mix(string a, string b, double t)
    {
        byte L(byte x, byte y) => (byte)Math.Round(x + (y - x) * t);
        // If either colour is invalid, the first string is returned unchanged; t is not clamped.
        if (!TryParse(a, out var ca) || !TryParse(b, out var cb)) return a;
        return ToHex((L(ca.R, cb.R), L(ca.G, cb.G), L(ca.B, cb.B)));
    }

    /// <summary>Blanc ou presque-noir selon la lisibilité du texte sur le fond donné.</summary>
    public static string ReadableOn(string background) =>
        TryParse(background, out var c) && Luminance(c) > 0.42 ? "#111111" : "#FFFFFF";
}
