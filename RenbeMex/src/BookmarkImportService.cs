using System.Text.Json;
using System.Threading.Tasks;
using RenbeMex.Core;

namespace RenbeMex;

/// <summary>
/// Import natif depuis les navigateurs installés : Firefox, Chrome et
/// Edge lus dans leurs fichiers, sans boîte d'export à aller chercher.
/// </summary>
internal static class BookmarkImportService
{
    /// <summary>
    /// Holds the result of the last detection. FromSourceAsync only accepts ids from this list, so
    /// an id that was not found by the latest SourcesAsync call gets the "introuvable" reply.
    /// </summary>
    static IReadOnlyList<BookmarkSource> _sources = [];

    /// <summary>Navigateurs dont un fichier de favoris a été trouvé.</summary>
    public static async Task<object> SourcesAsync()
    {
        // Each discovered file is fully parsed just to count its entries. Sources that fail to
        // parse get -1 and are never offered.
        var found = await Task.Run(() => BookmarkSources
            .Discover(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                      Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))
            .Select(s => (s, n: CountOf(s)))
            .Where(x => x.n >= 0)
            .ToList());
        _sources = found.Select(x => x.s).ToList();
        return found.Select(x => new { Id = x.s.Id, Browser = x.s.Browser,
                                       Profile = x.s.Profile, Count = x.n });
    }

    /// <summary>
    /// Returns -1 instead of throwing, so one unreadable profile does not hide the others from the
    /// list.
    /// </summary>
    static int CountOf(BookmarkSource s)
    {
        try { return BookmarkImporter.ReadChromiumFile(s.Path, out _).Count; }
        catch (Exception ex) { Log.Write($"[import] {s.Id} illisible : {ex.Message}"); return -1; }
    }

    public static async Task<object> FromSourceAsync(string id)
    {
        var source = _sources.FirstOrDefault(s => s.Id == id);
        if (source is null)
            return new { ok = false, error = "Navigateur introuvable : relancez la détection." };

        try
        {
            var report = await Task.Run(() =>
            {
                List<ImportItem> items = BookmarkImporter.ReadChromiumFile(source.Path, out int skipped);
                ImportReport r = Svc.Bookmarks.Import(items);
                // The final skipped count adds entries the reader could not use to those that
                // Import itself reports as skipped.
                r.Skipped += skipped;
                return r;
            });
            return Result(report, $"{source.Browser} ({source.Profile})");
        }
        catch (Exception ex)
        {
            Log.Error("import-source", ex);
            return new { ok = false, error = "Les favoris de ce navigateur n'ont pas pu être lus." };
        }
    }

    /// <summary>
    /// Import depuis un ou plusieurs fichiers (export HTML ou JSON, Chrome
    /// ou Firefox) : sélecteur multi-fichiers.
    /// </summary>
    public static async Task<object> FromFilesAsync()
    {
        await System.Windows.Threading.Dispatcher.Yield();

        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Importer des favoris",
            Multiselect = true,
            Filter = "Favoris exportés (*.html;*.htm;*.json)|*.html;*.htm;*.json|Tous les fichiers|*.*",
        };
        if (dlg.ShowDialog() != true)
            return new { cancelled = true };

        var total = new ImportReport();
        var errors = new List<string>();
        // Each file is read and imported on its own. A failing file is logged and named in errors,
        // while the rest still import and add up in total.
        foreach (string path in dlg.FileNames)
        {
            try
            {
                var r = await Task.Run(() =>
                {
                    // Reconnu au CONTENU et non à l'extension : un export
                    // JSON ne doit jamais partir vers le lecteur HTML.
                    List<ImportItem> items = LooksLikeJson(path)
                        ? BookmarkImporter.ReadChromiumFile(path, out int skipped)
                        : BookmarkImporter.ReadHtmlFile(path, out skipped);
                    ImportReport rep = Svc.Bookmarks.Import(items);
                    rep.Skipped += skipped;
                    return rep;
                });
                total.Add(r);
            }
            catch (Exception ex)
            {
                Log.Write($"[import] {Path.GetFileName(path)} : {ex.Message}");
                errors.Add(Path.GetFileName(path));
            }
        }
        // Label for the result: the single file name, or a count such as "3 fichiers".
        string source = dlg.FileNames.Length == 1
            ? Path.GetFileName(dlg.FileNames[0])
            : $"{dlg.FileNames.Length} fichiers";
        return Result(total, source, errors);
    }

    /// <summary>
    /// Vraie si le fichier est un export JSON, jugé sur son CONTENU et non
    /// sur son extension : le premier caractère utile est une accolade.
    /// </summary>
    static bool LooksLikeJson(string path)
    {
        // Any open or read failure yields false, which sends the file to the HTML reader.
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                          FileShare.ReadWrite | FileShare.Delete);
            // Only the first 256 bytes are looked at. An empty file (n = 0) gives false, and so
            // does a file whose first non-blank byte comes after byte 256.
            var head = new byte[256];
            int n = fs.Read(head, 0, head.Length);
            int i = 0;
            // un BOM et une indentation en tête ne changent pas la nature du fichier.
            if (n >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF) i = 3;
            // Skips space, tab, LF and CR.
            while (i < n && (head[i] == 32 || head[i] == 9 || head[i] == 10 || head[i] == 13))
                i++;
            return i < n && head[i] == '{';
        }
        catch { return false; }
    }

    /// <summary>
    /// errors defaults to an empty list, so the reply always carries one.
    /// </summary>
    static object Result(ImportReport r, string source, IReadOnlyList<string>? errors = null)
        => new { ok = true, source, added = r.Added, duplicates = r.Duplicates,
                 skipped = r.Skipped, folders = r.Folders, inBar = r.InBar,
                 errors = errors ?? [] };
}
