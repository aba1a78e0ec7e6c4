namespace RenbeMex;

/// <summary>Journal de l'application (AppPaths.LogsDir). Appelé depuis les gestionnaires d'erreurs : ne lève jamais.</summary>
internal static class Log
{
    private static readonly object Gate = new();

    public static void Write(string line)
    {
        try
        {
            var file = Path.Combine(RenbeMex.Core.AppPaths.LogsDir, "renbemex.log");
            lock (Gate) File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
        }
        catch { /* le journal ne doit jamais faire tomber l'appelant */ }
    }

    public static void Error(string area, Exception ex) => Write($"[{area}] {ex}");
}
