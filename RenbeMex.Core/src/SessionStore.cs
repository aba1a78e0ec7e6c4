/*
 * Reads and writes the open-tab session through a JsonFile: SaveSoon schedules a write with an 800
 * ms delay, Save writes at once and Flush pushes a pending write.
 */
namespace RenbeMex.Core;

public sealed class SessionTab
{
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Pinned { get; set; }
}

public sealed class SessionStore(string? path = null)
{
    private readonly JsonFile<SessionData> _file = new(path ?? AppPaths.DataFile("session.json"));

    public SessionData Load() => _file.Load();
    public void SaveSoon(Func<SessionData> snapshot) => _file.SaveSoon(snapshot, 800);
    public void Save(SessionData d) => _file.Save(d);
    public void Flush() => _file.Flush();
}
