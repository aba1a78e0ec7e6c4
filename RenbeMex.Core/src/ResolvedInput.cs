namespace RenbeMex.Core;

/// <summary>The result of interpreting what the user typed into the URL bar: either a navigable URL, or
/// a search (with the engine and the raw query kept around).</summary>
public sealed record ResolvedInput(string Url, bool IsSearch, SearchEngine? Engine = null, string? Query = null);
