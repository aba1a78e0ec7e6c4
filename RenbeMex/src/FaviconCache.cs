using System.Collections.Concurrent;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RenbeMex.Core;

namespace RenbeMex;

/// <summary>Favicons par hôte : en mémoire, et sur disque (AppPaths.FaviconDir) pour la barre de favoris après un redémarrage.</summary>
internal static class FaviconCache
{
    private static readonly ConcurrentDictionary<string, ImageSource?> Memory = new(StringComparer.OrdinalIgnoreCase);

    public static ImageSource? Get(string host)
    {
        if (string.IsNullOrEmpty(host)) return null;
        // GetOrAdd also stores a null result, so a host with no file on disk stays null in memory
        // until Store replaces it. Load may run more than once for one host under concurrent
        // calls.
        return Memory.GetOrAdd(host, Load);
    }

    public static void Store(string host, byte[] bytes, ImageSource image)
    {
        if (string.IsNullOrEmpty(host)) return;
        Memory[host] = image;
        try { File.WriteAllBytes(FileOf(host), bytes); }
        catch (Exception ex) { Log.Error("favicon-cache", ex); }
    }

    private static ImageSource? Load(string host)
    {
        try
        {
            var file = FileOf(host);
            if (!File.Exists(file)) return null;
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.DecodePixelWidth = 32;
            img.UriSource = new Uri(file);
            img.EndInit();
            // OnLoad reads the whole file before EndInit returns, and a frozen image can be used
            // from any thread.
            img.Freeze();
            return img;
        }
        catch { return null; }
    }

    private static string FileOf(string host)
    {
        // Hosts that differ only in invalid file-name characters share one file.
        foreach (var c in Path.GetInvalidFileNameChars()) host = host.Replace(c, '_');
        return Path.Combine(AppPaths.FaviconDir, host + ".icon");
    }
}
