/*
 * Holds one download's record: an id made of the first 10 hex characters of a new Guid, the file
 * and source URL, byte counts, a state that starts as "inprogress", and the UTC start time.
 */
namespace RenbeMex.Core;

public sealed class DownloadRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string FileName { get; set; } = "";
    public string Path { get; set; } = "";
    public string Url { get; set; } = "";
    public long TotalBytes { get; set; }
    public long ReceivedBytes { get; set; }
    public string State { get; set; } = "inprogress";
    public bool Private { get; set; }
    public DateTime StartedUtc { get; set; } = DateTime.UtcNow;
}
