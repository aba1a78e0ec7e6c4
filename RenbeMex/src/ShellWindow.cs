/*
 * Wraps core records (bookmarks, sidebar apps, downloads) as read-only view models whose
 * properties the shell binds to, and defines the suggestion row, an engine phase enum and the
 * callback contract between a tab and its host. BookmarkVm and DownloadVm compute their derived
 * values once in the constructor, so a changed record needs a new instance; SidebarAppVm
 * recomputes on each read.
 */
namespace RenbeMex;

using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

/// <summary>
/// One row of the address bar's suggestion list.
/// </summary>
internal sealed class Suggestion
{
    public string Glyph { get; init; } = "\uE721";
    public string Text { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string Url { get; init; } = "";
}

internal sealed class BookmarkVm
{
    public BookmarkVm(RenbeMex.Core.Bookmark b)
    {
        Bookmark = b;
        // Folders have no host, so they skip the favicon lookup and get a null Icon.
        var host = b.IsFolder ? "" : RenbeMex.Core.UrlUtil.HostOf(b.Url);
        Icon = b.IsFolder ? null : FaviconCache.Get(host);
        var basis = string.IsNullOrWhiteSpace(b.Title) ? host : b.Title;
        // The letter comes from the title, or from the host when the title is blank, and is "•"
        // when both are blank; a title of "  github" gives "G".
        Letter = string.IsNullOrWhiteSpace(basis) ? "•" : char.ToUpperInvariant(basis.TrimStart()[0]).ToString();
        // Folders hash their title and links hash their host, so links to the same host get the
        // same palette color within a run.
        Brush = Brushes[Math.Abs((b.IsFolder ? b.Title : host).GetHashCode()) % Brushes.Length];
    }
    /// <summary>
    /// Brushes are frozen so the one static palette can be shared by every instance.
    /// </summary>
    private static System.Windows.Media.Brush Make(string hex) { var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
    private static readonly System.Windows.Media.Brush[] Brushes = { Make("#6D4AFF"), Make("#00A3FF"), Make("#00B894"), Make("#E17055"),
        Make("#D63384"), Make("#F59E0B"), Make("#0EA5E9"), Make("#8B5CF6") };

    public RenbeMex.Core.Bookmark Bookmark { get; }
    public string Title => Bookmark.Title;
    public string Url => Bookmark.Url;
    public bool IsFolder => Bookmark.IsFolder;
    public bool IsLink => !Bookmark.IsFolder;
    public string Tooltip => Bookmark.IsFolder ? Bookmark.Title : Bookmark.Title + "\n" + Bookmark.Url;
    public System.Windows.Media.ImageSource? Icon { get; }
    public string Letter { get; }
    public Brush Brush { get; }
}

/// <summary>
/// Un bouton de la barre latérale : l'icône de l'appli, ou la première lettre de son nom.
/// </summary>
internal sealed class SidebarAppVm(RenbeMex.Core.SidebarApp app)
{
    public string Id => app.Id;
    public string Name => app.Name;
    public string Url => app.Url;
    /// <summary>
    /// A non-blank Icon is shown trimmed; otherwise the uppercased first letter of Name, or "•" if
    /// Name is blank.
    /// </summary>
    public string Glyph => !string.IsNullOrWhiteSpace(app.Icon) ? app.Icon.Trim()
        : string.IsNullOrWhiteSpace(app.Name) ? "•" : char.ToUpperInvariant(app.Name.TrimStart()[0]).ToString();
}

internal sealed class DownloadVm
{
    public DownloadVm(RenbeMex.Core.DownloadRecord r)
    {
        Id = r.Id; FileName = r.FileName;
        // Any state other than "inprogress", "completed" or "cancelled" falls to "Interrompu"
        // below.
        IsActive = r.State == "inprogress"; IsDone = r.State == "completed";
        // The percentage is capped at 100 and is 0 when the total is unknown; 512 of 2048 bytes
        // gives 25.
        Progress = r.TotalBytes > 0 ? Math.Min(100, r.ReceivedBytes * 100.0 / r.TotalBytes) : 0;
        Status = r.State switch
        {
            "inprogress" => r.TotalBytes > 0
                ? $"{DownloadManager.FormatBytes(r.ReceivedBytes)} sur {DownloadManager.FormatBytes(r.TotalBytes)} — {Progress:0} %"
                : DownloadManager.FormatBytes(r.ReceivedBytes) + " téléchargés…",
            "completed" => "Terminé · " + DownloadManager.FormatBytes(r.TotalBytes > 0 ? r.TotalBytes : r.ReceivedBytes),
            "cancelled" => "Annulé",
            _ => "Interrompu"
        };
    }
    public string Id { get; }
    public string FileName { get; }
    public string Status { get; }
    public double Progress { get; }
    public bool IsActive { get; }
    public bool IsDone { get; }
}

internal enum EnginePhase { Idle, Checking, Downloading, Verifying, Extracting, Done, Failed }

/// <summary>
/// Each tab-originated call passes the tab itself so the host can tell which tab raised it.
/// </summary>
internal interface ITabHost
{
    System.Windows.Controls.Panel WebHost { get; }
    void OpenInNewTab(BrowserTab opener, string url, bool background);
    System.Threading.Tasks.Task<Microsoft.Web.WebView2.Core.CoreWebView2?> CreatePopupTabAsync(BrowserTab opener, bool background);
    void RequestClose(BrowserTab tab);
    void OnFullscreenChanged(BrowserTab tab, bool on);
    bool HandleShortcut(uint virtualKey, bool ctrl, bool shift, bool alt);
    void OnViewFocused(BrowserTab tab);
    void OnInternalMessage(BrowserTab tab, string json);
}
