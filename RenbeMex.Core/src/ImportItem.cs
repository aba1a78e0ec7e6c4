/*
 * Immutable record holding one imported entry's fields and flags.
 */
using System;

namespace RenbeMex.Core
{
    /// <summary>
    /// IsFolder defaults to false when callers omit it.
    /// </summary>
    public sealed record ImportItem(
        string Title,
        string Url,
        string Folder,
        bool InBar,
        DateTime? AddedUtc,
        bool IsFolder = false);
}
