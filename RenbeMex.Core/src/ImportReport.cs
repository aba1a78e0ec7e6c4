namespace RenbeMex.Core;

/// Outcome of a bookmark import (used to show what was brought in).
public sealed class ImportReport
{
    public int Added { get; set; }
    public int Duplicates { get; set; }
    public int Skipped { get; set; }   // falls outside the allowed Web schemes
    public int Folders { get; set; }   // distinct target folders touched
    public int InBar { get; set; }     // bookmarks-bar items detected

    /// <summary>
    /// Sums every field, so Folders becomes a sum of the per-report counts and a folder touched by
    /// two reports counts twice.
    /// </summary>
    public void Add(ImportReport other)
    {
        Added += other.Added; Duplicates += other.Duplicates; Skipped += other.Skipped;
        Folders += other.Folders; InBar += other.InBar;
    }
}
