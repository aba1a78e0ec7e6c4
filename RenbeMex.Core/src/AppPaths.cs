namespace RenbeMex.Core;

/// Centralized, Core-owned path resolution. Portable opt-in: a "portable.txt" next to the app or
/// a ".portable" marker in the folder above ⇒ data/user/profile under <root>/data/...; otherwise normal per-user dirs.
public static class AppPaths
{
    public const string AppName = "RenbeMex";

    /// <summary>
    /// Null means per-user folders. Set it before the first path property is read, because those
    /// properties create folders at the root in force at that time.
    /// </summary>
    private static string? _baseOverride; // root containing user/profile/private/logs/engine

    /// Force the data root. Safe to call before anything else is created.
    public static void Override(string root) => _baseOverride = root;

    public static bool DetectPortable(string exeDir)
    {
        // Trailing separators are removed so GetParent returns the real parent instead of the same
        // folder.
        exeDir = exeDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // portable.txt next to the app => data/user inside the app folder
        if (File.Exists(Path.Combine(exeDir, "portable.txt")))
        {
            _baseOverride = Path.Combine(exeDir, "data");
            return true;
        }
        // a ".portable" marker in the parent folder ⇒ same root layout
        var parent = Directory.GetParent(exeDir)?.FullName;
        if (parent is not null && File.Exists(Path.Combine(parent, ".portable")))
        {
            _baseOverride = Path.Combine(parent, "data");
            return true;
        }
        return false;
    }

    public static bool IsPortable => _baseOverride is not null;

    /// User data files live here.
    public static string DataDir => Ensure(_baseOverride is not null
        ? Path.Combine(_baseOverride, "user")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenbeMex"));

    /// Persistent browser profile (cookies, local storage).
    public static string ProfileDir => Ensure(_baseOverride is not null
        ? Path.Combine(_baseOverride, "profile")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenbeMexData", "Profile"));

    /// Private-session cache.
    public static string PrivateRoot => Ensure(_baseOverride is not null
        ? Path.Combine(_baseOverride, "private")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenbeMexData", "Private"));

    public static string LogsDir => Ensure(_baseOverride is not null
        ? Path.Combine(_baseOverride, "logs")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenbeMexData", "Logs"));

    /// <summary>
    /// Unlike the other roots, this folder is not created here.
    /// </summary>
    public static string EngineDir => _baseOverride is not null
        ? Path.Combine(_baseOverride, "engine")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenbeMexData", "Engine");

    /// Custom wallpaper image kept under the data dir so the app still works after the source is moved.
    public static string WallpaperDir => Ensure(Path.Combine(DataDir, "wallpapers"));

    public static string BlocklistDir => Ensure(Path.Combine(DataDir, "blocklists"));

    /// Cached site favicons for the bookmarks bar.
    public static string FaviconDir => Ensure(Path.Combine(_baseOverride is not null
        ? _baseOverride : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenbeMexData"), "Favicons"));

    public static string DataFile(string name) => Path.Combine(DataDir, name);

    /// Default download folder: the "Downloads" folder in the user profile, falling back to Documents.
    public static string DefaultDownloadDir
    {
        get
        {
            var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // If Downloads is missing, this falls back to Documents instead of creating Downloads.
            if (Directory.Exists(downloads)) return downloads;
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }
    }

    private static string Ensure(string path) { Directory.CreateDirectory(path); return path; }
}
