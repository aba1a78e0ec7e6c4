using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using RenbeMex.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace RenbeMex;

/// <summary>
/// Handles <c>CoreWebView2.DownloadStarting</c>: resolves the destination (prompt or auto-folder
/// with a unique name), tracks progress into <see cref="DownloadStore"/>, and supports
/// cancel/open. Private-profile downloads are recorded with <see cref="DownloadRecord.Private"/> set.
/// </summary>
internal static class DownloadManager
{
    // raised when a download starts
    public static event Action<DownloadRecord>? Started;

    /// <summary>
    /// Runs as an event handler. The deferral keeps WebView2 waiting, and the finally completes it
    /// on every path, including cancel and exceptions.
    /// </summary>
    public static async void Handle(CoreWebView2DownloadStartingEventArgs e, bool isPrivate)
    {
        var deferral = e.GetDeferral();
        try
        {
            var cfg = Svc.Settings.Current;
            string suggested = SafeName(Path.GetFileName(e.ResultFilePath));
            // Fallback for a name that becomes empty after sanitizing, e.g. one made only of dots.
            if (string.IsNullOrWhiteSpace(suggested)) suggested = "telechargement";

            // A blank setting or a folder that no longer exists falls back to the default
            // directory.
            string folder = !string.IsNullOrWhiteSpace(cfg.DownloadFolder) && Directory.Exists(cfg.DownloadFolder)
                ? cfg.DownloadFolder
                : AppPaths.DefaultDownloadDir;

            string dest;
            if (cfg.AskDownloadLocation)
            {
                await Dispatcher.Yield(); // let the download event handler return first
                var dlg = new SaveFileDialog { FileName = suggested, InitialDirectory = folder, Title = "Enregistrer le fichier" };
                // Closing the dialog cancels the download.
                if (dlg.ShowDialog() != true) { e.Cancel = true; return; }
                dest = dlg.FileName;
            }
            else dest = UniquePath(Path.Combine(folder, suggested));

            // The path and Handled must be set before the deferral completes. Handled = true
            // suppresses WebView2's own download UI.
            e.ResultFilePath = dest;
            e.Handled = true; // we own the UI now

            var op = e.DownloadOperation;
            var rec = new DownloadRecord
            {
                FileName = Path.GetFileName(dest),
                Path = dest,
                Url = op.Uri,
                TotalBytes = (long)(op.TotalBytesToReceive ?? 0),
                Private = isPrivate,
            };
            // Live holds in-progress operations by record id so Cancel can reach them. Any
            // terminal state removes the entry.
            lock (Live) Live[rec.Id] = op;
            Svc.Downloads.Add(rec);

            var lastSync = Stopwatch.StartNew();
            op.BytesReceivedChanged += (_, _) =>
            {
                rec.ReceivedBytes = op.BytesReceived;
                rec.TotalBytes = (long)(op.TotalBytesToReceive ?? 0);
                // The store is notified at most every 250 ms, so rapid byte events don't flood it.
                // Terminal states pass true.
                if (lastSync.ElapsedMilliseconds >= 250) { lastSync.Restart(); Svc.Downloads.Touch(false); }
            };
            op.StateChanged += (_, _) =>
            {
                rec.State = op.State switch
                {
                    CoreWebView2DownloadState.Completed => "completed",
                    CoreWebView2DownloadState.Interrupted =>
                        op.InterruptReason == CoreWebView2DownloadInterruptReason.UserCanceled ? "cancelled" : "interrupted",
                    _ => "inprogress",
                };
                // When the total is known, received bytes are set to it on completion, so progress
                // shows full.
                if (rec.State == "completed") rec.ReceivedBytes = rec.TotalBytes > 0 ? rec.TotalBytes : rec.ReceivedBytes;
                if (rec.State != "inprogress") lock (Live) Live.Remove(rec.Id);
                Svc.Downloads.Touch(rec.State != "inprogress");
            };
            Started?.Invoke(rec);
        }
        catch (Exception ex)
        {
            Log.Error("download", ex);
            e.Cancel = true;
        }
        finally { deferral.Complete(); }
    }

    public static void Cancel(string id)
    {
        CoreWebView2DownloadOperation? op;
        lock (Live) Live.TryGetValue(id, out op);
        // Unknown or finished ids do nothing, and errors from Cancel are ignored.
        try { op?.Cancel(); } catch { /* ignore */ }
    }

    public static void Open(string id)
    {
        var rec = Svc.Downloads.Get(id);
        // Only completed downloads whose file still exists are opened.
        if (rec is null || rec.State != "completed" || !File.Exists(rec.Path)) return;
        try { Process.Start(new ProcessStartInfo(rec.Path) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("download-open", ex); }
    }

    public static void ShowInFolder(string id)
    {
        var rec = Svc.Downloads.Get(id);
        if (rec is null) return;
        try
        {
            // If the file is gone, its folder is opened instead.
            if (File.Exists(rec.Path)) Process.Start("explorer.exe", $"/select,\"{rec.Path}\"");
            else Process.Start("explorer.exe", $"\"{Path.GetDirectoryName(rec.Path)}\"");
        }
        catch (Exception ex) { Log.Error("download-show", ex); }
    }

    /// <summary>
    /// Uses 1024-based steps, e.g. 1536 gives "1.5 Ko" and 1073741824 gives "1 Go". The decimal
    /// separator follows the current culture.
    /// </summary>
    public static string FormatBytes(long b) => b switch
    {
        >= 1024L * 1024 * 1024 => $"{b / 1024.0 / 1024 / 1024:0.##} Go",
        >= 1024L * 1024 => $"{b / 1024.0 / 1024:0.#} Mo",
        >= 1024L => $"{b / 1024.0:0.#} Ko",
        _ => $"{b} o",
    };

    // ---- helpers ----

    private static readonly Dictionary<string, CoreWebView2DownloadOperation> Live = new();

    private static string SafeName(string name)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        // Trailing spaces and dots are stripped, e.g. "rapport. " becomes "rapport".
        return name.Trim().TrimEnd('.');
    }

    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        string dir = Path.GetDirectoryName(path)!;
        string stem = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        // Tries "a (1).pdf", then "a (2).pdf", and so on, up to 9,999.
        for (int i = 1; i < 10_000; i++)
        {
            string p = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(p)) return p;
        }
        return path;
    }
}
