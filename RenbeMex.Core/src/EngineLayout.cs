using System;
using System.Collections.Generic;

namespace RenbeMex.Core
{
    /// <summary>Règles communes de l'ORGANISATION des dossiers du runtime
    /// fixe (structure exigée par WebView2).</summary>
    public static class EngineLayout
    {
        /// <summary>Parmi les noms de dossiers qui sont une version à quatre
        /// composantes, renvoie celui de la version LA PLUS ÉLEVÉE (null si
        /// aucun). Noms illisibles ignorés.</summary>
        public static string Best(IEnumerable<string> folderNames)
        {
            // The original folder name is kept alongside its parsed value, so the caller gets back
            // the exact spelling on disk.
            string best = null;
            System.Version bestVer = null;
            foreach (var f in folderNames)
            {
                // Names with three or fewer components (Revision < 0) are skipped so that only
                // four-part runtime folders qualify.
                if (f == null || !System.Version.TryParse(f, out var v) || v.Revision < 0)
                    continue;
                if (bestVer == null || v > bestVer) { best = f; bestVer = v; }
            }
            return best;
        }

        /// <summary>Branche majeure (0 si illisible). Ne lève jamais.</summary>
        public static int Major(string version)
        {
            // A null version yields a null first part, and TryParse(null) returns false, so the
            // result is 0.
            var first = version?.Split('.')[0];
            return int.TryParse(first, out var n) ? n : 0;
        }
    }
}
