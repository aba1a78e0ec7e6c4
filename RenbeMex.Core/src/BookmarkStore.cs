using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace RenbeMex.Core;

/// <summary>
/// Favoris hiérarchiques, façon Chrome. Les dossiers sont des entrées à part entière (IsFolder),
/// stockés à plat avec un champ <see cref="Bookmark.Folder"/> qui donne le chemin du parent.
/// Le chemin complet d'un élément est <c>dossier / … / nom</c>, séparateur " / " ; les dossiers de
/// premier niveau avec <see cref="Bookmark.InBar"/> vont dans la barre de favoris.
/// </summary>
public sealed class BookmarkStore
{
    public const string Separator = " / ";

    private readonly JsonFile<BookmarkData> _file;
    private readonly object _gate = new();
    private List<Bookmark> _items = new();

    public BookmarkStore(string? path = null) => _file = new JsonFile<BookmarkData>(path ?? AppPaths.DataFile("bookmarks.json"));

    public event Action? Changed;

    // ----- construction -------------------------------------------------

    public static string PathOf(Bookmark folder) => Join(folder.Folder, folder.Title);

    public static string Join(string parent, string name)
        => string.IsNullOrEmpty(parent) ? name : parent + Separator + name;

    public static string ParentOf(string path)
    {
        var i = path.LastIndexOf(Separator, StringComparison.Ordinal);
        // No separator means the item lives at the root.
        return i < 0 ? "" : path[..i];
    }

    public static string NameOf(string path)
    {
        var i = path.LastIndexOf(Separator, StringComparison.Ordinal);
        return i < 0 ? path : path[(i + Separator.Length)..];
    }

    /// <summary>
    /// The separator suffix keeps "AB" from counting as inside "A", while "A / B" does count.
    /// </summary>
    private static bool IsSameOrInside(string path, string folder)
        => string.Equals(path, folder, StringComparison.OrdinalIgnoreCase)
           || path.StartsWith(folder + Separator, StringComparison.OrdinalIgnoreCase);

    public void Load()
    {
        lock (_gate)
        {
            _items = _file.Load().Items;
            // Folder entries created by the migration sit at the top level of the bar. The file is
            // saved only if some were added.
            if (EnsureAllFolders(topLevelInBar: true) > 0) Persist();
        }
    }

    /// <summary>
    /// Garantit que chaque élément a son dossier comme entrée. C'est la migration depuis l'époque
    /// où les dossiers étaient dérivés du champ <c>Folder</c> : les dossiers vides ou importés
    /// (marque-pages Chrome sans élément direct dessous) deviennent de vraies entrées.
    /// </summary>
    private int EnsureAllFolders(bool topLevelInBar)
    {
        var idx = new FolderIndex(_items);
        var added = 0;
        // ToList takes a snapshot because Ensure adds to _items while the loop runs.
        foreach (var folder in _items.Select(b => b.Folder ?? "").Where(f => f.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
            added += idx.Ensure(folder, topLevelInBar);
        return added;
    }

    public IReadOnlyList<Bookmark> All() { lock (_gate) return _items.ToList(); }
    public IReadOnlyList<Bookmark> Links() { lock (_gate) return _items.Where(b => !b.IsFolder).ToList(); }

    /// <summary>Contenu direct d'un dossier (pas ses sous-dossiers). "" = racine.</summary>
    public IReadOnlyList<Bookmark> Children(string folderPath)
    {
        lock (_gate) return _items.Where(b => string.Equals(b.Folder ?? "", folderPath, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Nombre de favoris (pas les dossiers) dans un dossier et ses sous-dossiers.</summary>
    public int CountIn(string folderPath)
    {
        lock (_gate) return _items.Count(b => !b.IsFolder && IsSameOrInside(b.Folder ?? "", folderPath));
    }

    public Bookmark? Find(string url)
    {
        lock (_gate) return _items.FirstOrDefault(b => !b.IsFolder && SameUrl(b.Url, url));
    }

    public Bookmark Add(string title, string url, string folder = "", bool inBar = true)
    {
        lock (_gate)
        {
            // An existing URL returns the stored bookmark unchanged. Title, folder and bar
            // arguments are ignored.
            var existing = _items.FirstOrDefault(b => !b.IsFolder && SameUrl(b.Url, url));
            if (existing != null) return existing;
            folder = (folder ?? "").Trim();
            if (folder.Length > 0) new FolderIndex(_items).Ensure(folder);
            var b = new Bookmark
            {
                Title = string.IsNullOrWhiteSpace(title) ? url : title.Trim(),
                Url = url, Folder = folder, InBar = inBar && folder.Length == 0,
            };
            _items.Add(b);
            Persist();
            Changed?.Invoke();
            return b;
        }
    }

    /// <summary>Crée un dossier (et sa hiérarchie) ; renvoie l'existant s'il y en a déjà un.</summary>
    public Bookmark AddFolder(string name, string parent = "", bool inBar = false)
    {
        name = CleanName(name);
        parent = (parent ?? "").Trim();
        Bookmark folder;
        lock (_gate)
        {
            var index = new FolderIndex(_items);
            if (parent.Length > 0) index.Ensure(parent);
            // An existing folder is returned as is, and its bar flag is left unchanged.
            var existing = index.Get(Join(parent, name));
            if (existing != null) return existing;
            folder = index.Add(name, parent, inBar);
            Persist();
        }
        Changed?.Invoke();
        return folder;
    }

    public static string CleanName(string name)
    {
        var value = (name ?? "").Replace(Separator, " - ").Replace('/', '-').Trim();
        // "A / B" becomes "A - B". Empty input gets a default name, and anything longer is cut to
        // 120 characters.
        return value.Length == 0 ? "Nouveau dossier" : value.Length <= 120 ? value : value[..120].TrimEnd();
    }

    /// <summary>Supprime un favori, ou un dossier et tout ce qu'il contient (sous-dossiers compris).</summary>
    public bool Remove(string idOrUrl)
    {
        lock (_gate)
        {
            // A folder is matched only by Id. A URL argument never removes a folder.
            var folder = _items.FirstOrDefault(b => b.IsFolder && b.Id == idOrUrl);
            int n;
            if (folder != null)
            {
                var path = PathOf(folder);
                // Removes the folder entry and everything whose parent path is that folder or lies
                // below it. All of them count in n.
                n = _items.RemoveAll(b => ReferenceEquals(b, folder) || IsSameOrInside(b.Folder ?? "", path));
            }
            else
            {
                // Every link with this Id or URL goes, so duplicates by URL are removed together.
                n = _items.RemoveAll(b => !b.IsFolder && (b.Id == idOrUrl || SameUrl(b.Url, idOrUrl)));
            }
            // Nothing matched means no save and no Changed event.
            if (n == 0) return false;
            Persist();
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Met à jour titre, URL, dossier et bascule de barre de favoris d'un élément. Un dossier se
    /// renomme ou se déplace « entier » (ses sous-dossiers et leurs contenus suivent le chemin) ;
    /// l'URL d'un dossier n'a pas de sens et est ignorée.
    /// </summary>
    public bool Update(string id, string? title, string? url, string? folder, bool? inBar)
    {
        lock (_gate)
        {
            var it = _items.FirstOrDefault(x => x.Id == id);
            if (it == null) return false;
            if (it.IsFolder)
            {
                // The rename runs before the move, so MoveCore builds the target from the new
                // title. A refused move still saves a rename already applied.
                var oldTitle = it.Title;
                if (title != null && !RenameFolderCore(it, title)) return false;
                if (folder != null && !MoveCore(it, folder.Trim()) && it.Title == oldTitle) return false;
            }
            else
            {
                if (title != null) it.Title = title.Trim();
                if (url != null) it.Url = url.Trim();
                if (folder != null && !string.Equals(folder.Trim(), it.Folder, StringComparison.Ordinal))
                    MoveCore(it, folder.Trim());
            }
            // Applied after any move, which may have reset InBar. An explicit value wins, but it
            // still only holds at the root.
            if (inBar != null) it.InBar = inBar.Value && (it.Folder ?? "").Length == 0;
            Persist();
        }
        Changed?.Invoke();
        return true;
    }

    public bool RenameFolder(string id, string newName)
    {
        lock (_gate)
        {
            var f = _items.FirstOrDefault(x => x.IsFolder && x.Id == id);
            if (f == null || !RenameFolderCore(f, newName)) return false;
            Persist();
        }
        Changed?.Invoke();
        return true;
    }

    public bool Move(string id, string newFolder)
    {
        lock (_gate)
        {
            var it = _items.FirstOrDefault(x => x.Id == id);
            if (it == null || !MoveCore(it, (newFolder ?? "").Trim())) return false;
            Persist();
        }
        Changed?.Invoke();
        return true;
    }

    private bool RenameFolderCore(Bookmark f, string newName)
    {
        newName = CleanName(newName);
        var oldPath = PathOf(f);
        var target = Join(f.Folder ?? "", newName);
        // Ordinal, so a change of case alone still goes through. The clash check below ignores
        // case and skips the folder itself.
        if (string.Equals(oldPath, target, StringComparison.Ordinal)) return true;
        if (_items.Any(x => !ReferenceEquals(x, f) && x.IsFolder && string.Equals(PathOf(x), target, StringComparison.OrdinalIgnoreCase))) return false;
        Reroot(oldPath, target);
        f.Title = newName;
        return true;
    }

    private bool MoveCore(Bookmark b, string newFolder)
    {
        // Ordinal compare: a folder that differs only in case is treated as a real move.
        if (string.Equals(b.Folder ?? "", newFolder, StringComparison.Ordinal)) return true;
        var index = new FolderIndex(_items);
        if (b.IsFolder)
        {
            var oldPath = PathOf(b);
            // Stops a folder from going into itself or one of its descendants. Reroot would
            // otherwise write a path that contains its own old prefix.
            if (IsSameOrInside(newFolder, oldPath)) return false; // on ne met pas un dossier dans lui-même
            var target = Join(newFolder, b.Title);
            var existing = index.Get(target);
            if (existing != null && !ReferenceEquals(existing, b)) return false;
            if (newFolder.Length > 0) index.Ensure(newFolder);
            Reroot(oldPath, target);
        }
        else
        {
            if (newFolder.Length > 0) index.Ensure(newFolder);
        }
        b.Folder = newFolder;
        // Moving always resets the bar flag: only root entries can be in the bar, and moving to
        // the root puts the item there.
        b.InBar = newFolder.Length == 0;
        _items.Remove(b);
        // Removing and re-adding puts the item last in the list, so it comes after its new
        // siblings in Children and in the export.
        _items.Add(b);
        return true;
    }

    /// <summary>Réécrit le chemin d'un dossier et de tout ce qui s'y trouve.</summary>
    private void Reroot(string oldPath, string newPath)
    {
        foreach (var b in _items)
        {
            var p = b.Folder ?? "";
            // Replaces only the prefix, keeping the tail. Moving "A / B" to "X / B" turns an entry
            // in "A / B / C" into "X / B / C". Slicing by oldPath.Length works because
            // IsSameOrInside matched that prefix, ignoring case.
            if (IsSameOrInside(p, oldPath)) b.Folder = newPath + p[oldPath.Length..];
        }
    }

    // ----- import -------------------------------------------------------

    /// <summary>
    /// Importe des éléments (dossiers et favoris), en fusionnant avec ce qui existe déjà :
    /// les dossiers par chemin, les favoris par URL. Renvoie le rapport détaillé.
    /// </summary>
    public ImportReport Import(IEnumerable<ImportItem> items)
    {
        var report = new ImportReport();
        var changed = false;
        lock (_gate)
        {
            var seen = new HashSet<string>(_items.Where(b => !b.IsFolder).Select(b => UrlKey(b.Url)), StringComparer.OrdinalIgnoreCase);
            var index = new FolderIndex(_items);

            foreach (var src in items)
            {
                var folder = (src.Folder ?? "").Trim();

                if (src.IsFolder)
                {
                    // Folders without a title are dropped without counting in Skipped.
                    if (string.IsNullOrWhiteSpace(src.Title)) continue;
                    var path = Join(folder, src.Title);
                    var existing = index.Get(path);
                    if (existing == null)
                    {
                        // la hiérarchie est créée d'abord : un dossier vide est un dossier qui compte
                        report.Folders += index.Ensure(folder);
                        index.Add(src.Title, folder, src.InBar);
                        report.Folders++;
                        changed = true;
                    }
                    else if (src.InBar && !existing.InBar && (existing.Folder ?? "").Length == 0)
                    {
                        // déjà là, mais le navigateur source le met dans la barre : on respecte l'intention
                        existing.InBar = true;
                        changed = true;
                    }
                    continue;
                }

                if (string.IsNullOrWhiteSpace(src.Url)) { report.Skipped++; continue; }
                // Catches URLs that are already stored and repeats within the same import. Both
                // cases count as Duplicates.
                if (!seen.Add(UrlKey(src.Url))) { report.Duplicates++; continue; }

                if (folder.Length > 0) report.Folders += index.Ensure(folder);
                _items.Add(new Bookmark
                {
                    Title = string.IsNullOrWhiteSpace(src.Title) ? src.Url : src.Title.Trim(), Url = src.Url.Trim(),
                    Folder = folder, InBar = src.InBar && folder.Length == 0, AddedUtc = src.AddedUtc ?? DateTime.UtcNow,
                });
                report.Added++;
                if (src.InBar && folder.Length == 0) report.InBar++;
                changed = true;
            }

            if (changed) Persist();
        }
        if (changed) Changed?.Invoke();
        return report;
    }

    /// <summary>Lit un export HTML de navigateur (Chrome, Edge, Firefox…) – dossiers compris.</summary>
    public ImportReport ImportHtmlReport(string html)
    {
        var items = BookmarkImporter.ParseHtml(html, out var skipped);
        var report = Import(items);
        // Entries the parser rejected are added to those skipped during the merge.
        report.Skipped += skipped;
        return report;
    }

    public int ImportHtml(string html) => ImportHtmlReport(html).Added;

    private static string UrlKey(string url) => url.Trim().TrimEnd('/');
    /// <summary>
    /// Trailing slashes are ignored and case is ignored.
    /// </summary>
    private static bool SameUrl(string a, string b) => string.Equals(a.TrimEnd('/'), b.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    public void Flush() => _file.Flush();
    /// <summary>
    /// The snapshot is taken under the lock when the callback runs, not at the time of the call, so
    /// later edits are included in the same save.
    /// </summary>
    private void Persist() => _file.SaveSoon(() => { lock (_gate) return new BookmarkData { Items = _items.ToList() }; }, 500);

    // ----- export -------------------------------------------------------

    /// <summary>Exporte tous les favoris au format HTML Netscape, regroupés par dossier.</summary>
    public string ExportHtml()
    {
        var all = All();
        var byParent = all.GroupBy(b => (b.Folder ?? ""), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        // The stored value is taken as UTC and written as Unix seconds.
        string Date(DateTime d) => new DateTimeOffset(DateTime.SpecifyKind(d, DateTimeKind.Utc)).ToUnixTimeSeconds().ToString();

        var sb = new StringBuilder();
        void Write(IEnumerable<Bookmark> entries, string indent)
        {
            foreach (var b in entries)
            {
                if (b.IsFolder)
                {
                    sb.AppendLine($"{indent}<DT><H3 ADD_DATE=\"{Date(b.AddedUtc)}\">{WebUtility.HtmlEncode(b.Title)}</H3>");
                    sb.AppendLine($"{indent}<DL><p>");
                    // Recurses by folder path. The dictionary ignores case, like the rest of the
                    // store.
                    Write(byParent.TryGetValue(PathOf(b), out var kids) ? kids : new(), indent + "    ");
                    sb.AppendLine($"{indent}</DL><p>");
                }
                else
                {
                    sb.AppendLine($"{indent}<DT><A HREF=\"{WebUtility.HtmlEncode(b.Url)}\" ADD_DATE=\"{Date(b.AddedUtc)}\">{WebUtility.HtmlEncode(b.Title)}</A>");
                }
            }
        }

        var root = byParent.TryGetValue("", out var r) ? r : new List<Bookmark>();
        // Root entries flagged InBar go under the toolbar folder. The rest follow it at the root.
        var bar = root.Where(b => b.InBar).ToList();

        sb.AppendLine("<!DOCTYPE NETSCAPE-Bookmark-file-1>");
        sb.AppendLine("<META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=UTF-8\">");
        sb.AppendLine("<TITLE>Favoris RenbeMex</TITLE>");
        sb.AppendLine("<H1>Favoris RenbeMex</H1>");
        sb.AppendLine("<DL><p>");
        if (bar.Count > 0)
        {
            // PERSONAL_TOOLBAR_FOLDER is the marker importing browsers use to spot the bar folder.
            sb.AppendLine("    <DT><H3 PERSONAL_TOOLBAR_FOLDER=\"true\">Barre de favoris</H3>");
            sb.AppendLine("    <DL><p>");
            Write(bar, "        ");
            sb.AppendLine("    </DL><p>");
        }
        Write(root.Where(b => !b.InBar), "    ");
        sb.AppendLine("</DL><p>");
        return sb.ToString();
    }

    /// <summary>Index chemin→entrée-dossier, avec l'outil de création de hiérarchie.</summary>
    private sealed class FolderIndex
    {
        private readonly List<Bookmark> _items;
        private readonly Dictionary<string, Bookmark> _byPath = new(StringComparer.OrdinalIgnoreCase);

        public FolderIndex(List<Bookmark> items)
        {
            _items = items;
            // If two folder entries share a path, ignoring case, the later one is indexed.
            foreach (var f in items.Where(b => b.IsFolder)) _byPath[PathOf(f)] = f;
        }

        public Bookmark? Get(string path) => _byPath.TryGetValue(path, out var f) ? f : null;

        /// <summary>Crée chaque section manquante de <paramref name="path"/>; renvoie le nombre créé.</summary>
        public int Ensure(string path, bool topLevelInBar = false)
        {
            var created = 0;
            var current = "";
            // Empty or blank sections are dropped, so an empty path creates nothing and returns 0.
            // " A / B " yields "A" then "B".
            foreach (var part in path.Split(Separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var next = Join(current, part);
                if (!_byPath.ContainsKey(next))
                {
                    // Only the first-level section can get the bar flag.
                    var f = new Bookmark { Title = part, Url = "", Folder = current, IsFolder = true, InBar = topLevelInBar && current.Length == 0 };
                    _items.Add(f);
                    _byPath[next] = f;
                    created++;
                }
                current = next;
            }
            return created;
        }

        public Bookmark Add(string name, string parent, bool inBar)
        {
            var f = new Bookmark { Title = name, Url = "", Folder = parent, IsFolder = true, InBar = inBar && parent.Length == 0 };
            _items.Add(f);
            _byPath[PathOf(f)] = f;
            return f;
        }
    }

}
