namespace RenbeMex;

/// <summary>
/// Captures the state of a closed tab so it can be reopened.
/// </summary>
/// <param name="Url">The URL of the closed tab.</param>
/// <param name="Title">The title of the closed tab.</param>
/// <param name="Pinned">Whether the tab was pinned.</param>
internal sealed record ClosedTab(string Url, string Title, bool Pinned);
