using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace RenbeMex.Core
{
    // ===================================================================
    //  ENGINE-MANIFEST — MANIFEST.JSON DU MOTEUR
    //  Décrit le runtime WebView2 fixe (CAB x64) : version, nom de
    //  fichier, empreinte SHA-256 et taille. Le nom de fichier doit
    //  reprendre exactement la version déclarée, et le CAB doit faire
    //  entre 50 et 2048 Mio.
    // ===================================================================

    public sealed class EngineManifest
    {
        /// <summary>
        /// 50 MiB is 52,428,800 bytes and 2048 MiB is 2,147,483,648 bytes. The long suffix keeps
        /// the multiplication out of int range, where the upper bound would overflow.
        /// </summary>
        public const long MinSize = 50L * 1024 * 1024;
        public const long MaxSize = 2048L * 1024 * 1024;

        // Version + fichier validés ensemble, comme couple cohérent.
        private static readonly Regex FileRx = new(
            @"^Microsoft\.WebView2\.FixedVersionRuntime\.(\d+\.\d+\.\d+\.\d+)\.x64\.cab$",
            RegexOptions.CultureInvariant);
        private static readonly Regex HashRx = new(
            "^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);

        public string Version { get; set; } = "";
        [JsonPropertyName("file")]
        public string FileName { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long Size { get; set; }

        /// <summary>Désérialise UN manifest. Tout JSON illisible ou tout
        /// contenu aberrant → null.</summary>
        public static EngineManifest Parse(string json)
        {
            try
            {
                // Json.Options is case-insensitive, and the explicit "file" name maps that key
                // onto FileName, so "File" or "FILE" bind too.
                var m = JsonSerializer.Deserialize<EngineManifest>(json, Json.Options);
                // A manifest that parses but fails any Validate rule is treated the same as
                // unreadable JSON, so callers only ever see null or a fully checked object.
                return m != null && m.Validate() == null ? m : null;
            }
            catch (JsonException) { return null; }
        }

        /// <summary>Premier refus éventuel. Le fichier est une frontière de
        /// confiance : les champs passent par des regex, jamais par l'usage
        /// direct du texte.</summary>
        public string Validate()
        {
            // Revision is negative when the string has fewer than four components, so "1.2.3" is
            // refused here even though Version.TryParse accepts it.
            if (!System.Version.TryParse(Version, out var v) || v.Revision < 0)
                return "numéro de version invalide";
            var mf = FileRx.Match(FileName ?? "");
            if (!mf.Success || mf.Groups[1].Value != Version)
                return "nom de fichier inattendu";
            // The hash must be exactly 64 hex characters in either case, which is 32 bytes. A null
            // hash becomes "" and fails.
            if (!HashRx.IsMatch(Sha256 ?? ""))
                return "empreinte SHA-256 invalide";
            // Bornes : 50 Mio au minimum, 2048 Mio au maximum.
            if (Size < MinSize || Size > MaxSize)
                return "taille hors limites";
            return null;
        }

        /// <summary>Branche majeure du runtime annoncé (par ex. 145).</summary>
        public int Major
        {
            get
            {
                // Split on a string always yields at least one element, so [0] cannot throw. A
                // non-numeric prefix gives 0.
                var first = Version.Split('.')[0];
                return int.TryParse(first, out var n) ? n : 0;
            }
        }

        /// <summary>Mise à jour stricte : refuse la régression (anti
        /// rollback) ET le no-op. "même version déclarée avec un autre
        /// SHA-256" relève d'un remplacement silencieux suspect et n'est
        /// pas une mise à jour légitime.</summary>
        public bool IsNewerThan(string installed) =>
            string.IsNullOrEmpty(installed) ||
            (System.Version.TryParse(Version, out var newVer) &&
             System.Version.TryParse(installed, out var curVer) &&
             newVer > curVer);
    }
}
