namespace RenbeMex.Core;

public sealed class DownloadData { public List<DownloadRecord> Items { get; set; } = new(); }

public sealed class DownloadStore
{
    private readonly JsonFile<DownloadData> _file;
    private readonly object _gate = new();
    private List<DownloadRecord> _items = new();

    public DownloadStore(string? path = null) =>
        _file = new JsonFile<DownloadData>(path ?? AppPaths.DataFile("downloads.json"));

    /// <summary>Fires after any change.</summary>
    public event Action? Changed;

    public void Load()
    {
        lock (_gate)
        {
            // Replaces the whole list, so any private records held in memory are dropped.
            _items = _file.Load().Items;
            // A download that was mid-flight when the app exited is now dead.
            foreach (var d in _items.Where(d => d.State == "inprogress")) d.State = "interrupted";
        }
    }

    /// <summary>Ordered by start time (newest first), filtered to private or
    /// non-private records.</summary>
    public IReadOnlyList<DownloadRecord> All(bool privateView = false)
    {
        // ToList returns a copy, so callers can enumerate it while the store changes.
        lock (_gate) return _items.Where(d => d.Private == privateView).OrderByDescending(d => d.StartedUtc).ToList();
    }

    public void Add(DownloadRecord r)
    {
        lock (_gate) { _items.Add(r); Persist(); }
        // Raised after the lock is released, so handlers run without holding _gate.
        Changed?.Invoke();
    }

    /// <summary>Drop every record a private window owned.</summary>
    public void RemovePrivate()
    {
        // No Persist here because private records are never written. If nothing was removed,
        // Changed is not raised.
        lock (_gate) if (_items.RemoveAll(d => d.Private) == 0) return;
        Changed?.Invoke();
    }

    /// <summary>Progress/state changed on an in-memory record. Writes to disk
    /// only when <paramref name="persist"/> is set; otherwise just notifies.</summary>
    public void Touch(bool persist = false)
    {
        if (persist) lock (_gate) Persist();
        Changed?.Invoke();
    }

    public bool Remove(string id)
    {
        lock (_gate) { if (_items.RemoveAll(d => d.Id == id) == 0) return false; Persist(); }
        Changed?.Invoke(); return true;
    }

    public void Clear(bool privateView = false)
    {
        // Downloads still in progress survive a clear.
        lock (_gate) { _items.RemoveAll(d => d.Private == privateView && d.State != "inprogress"); Persist(); }
        Changed?.Invoke();
    }

    public DownloadRecord? Get(string id) { lock (_gate) return _items.FirstOrDefault(d => d.Id == id); }

    /// <summary>Force any pending downloads write to disk now.</summary>
    public void Flush() => _file.Flush();

    private void Persist() => _file.SaveSoon(() =>
    {
        // Built when the write happens, under the lock, so it reflects the latest list; private
        // records are left out and never reach disk.
        lock (_gate) return new DownloadData { Items = _items.Where(d => !d.Private).ToList() };
    }, 1000);
}
