/*
 * Simple data classes holding the browsing history list and the saved session of open tabs.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenbeMex.Core;

public sealed class HistoryData { public List<HistoryEntry> Items { get; set; } = new(); }

/// <summary>Open tabs & active index.</summary>
public sealed class SessionData
{
    public List<SessionTab> Tabs { get; set; } = new();
    /// <summary>
    /// Index into Tabs; it defaults to 0 even when Tabs is empty.
    /// </summary>
    public int Active { get; set; }
}
