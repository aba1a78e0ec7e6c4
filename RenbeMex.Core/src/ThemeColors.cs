using System.Collections.Generic;

namespace RenbeMex.Core;

/// <summary>
/// A theme is a small palette of must-haves: chrome, text, toolbar, page, surface, border, at least one
/// accent, and a boolean for dark. Everything else the UI draws is derived from these (the ColorUtil.* helpers below).
/// </summary>
public sealed record ThemeColors(
    string Id, string Name, bool IsDark,
    string Chrome, string Toolbar, string Surface, string Border, string Text, string Muted, string Accent, string Page)
{
    // Derived: a little darker/lighter than the matching surface, and text that's readable on the accent.
    // These are computed every call, so a copy made with `with { Chrome = x }` never carries stale values.
    public string SurfaceHover => ColorUtil.Mix(Surface, IsDark ? "#FFFFFF" : "#000000", 0.07);
    /// <summary>
    /// Dark themes move toward white and light themes toward black, so hover always shifts away
    /// from the theme's own side.
    /// </summary>
    public string ChromeHover => ColorUtil.Mix(Chrome, IsDark ? "#FFFFFF" : "#000000", 0.08);
    /// <summary>
    /// This depends only on Accent, not IsDark, so two themes sharing an accent get the same accent
    /// text.
    /// </summary>
    public string AccentText => ColorUtil.ReadableOn(Accent);
    /// <summary>
    /// The wash starts from Toolbar rather than Surface, so changing Toolbar also shifts this
    /// colour.
    /// </summary>
    public string AccentSoft => ColorUtil.Mix(Toolbar, Accent, 0.22); // a faint accent wash for primary buttons / highlights
    // Hardcoded semantic colors (these don't belong per theme): red / green readable on light & dark.
    public string Danger => IsDark ? "#FF6B6B" : "#D93636";
    /// <summary>
    /// ToCssVars exports this as "--ok", not "--success".
    /// </summary>
    public string Success => IsDark ? "#4ADE80" : "#1E9E52";

    /// <summary>CSS custom properties (<c>--name</c> → value-string) for one theme, as plain strings.</summary>
    public Dictionary<string, string> ToCssVars() => new()
    {
        ["--chrome"] = Chrome, ["--toolbar"] = Toolbar, ["--surface"] = Surface, ["--surface-hover"] = SurfaceHover,
        ["--border"] = Border, ["--text"] = Text, ["--muted"] = Muted, ["--accent"] = Accent, ["--accent-text"] = AccentText,
        ["--accent-soft"] = AccentSoft, ["--page"] = Page, ["--danger"] = Danger, ["--ok"] = Success,
    };
}
