namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// A thread-safe list of the newest entries, newest first, that drops the oldest beyond its bound;
/// the log collector and the network monitor keep their entries in one.
/// </summary>
internal sealed class NewestFirstBuffer<T>
{
    private readonly LinkedList<T> _entries = new();
    private readonly object _gate = new();
    private readonly int _capacity;

    public NewestFirstBuffer(int capacity) => _capacity = Math.Max(1, capacity);

    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _entries.Count;
            }
        }
    }

    public void Add(T entry)
    {
        lock (_gate)
        {
            _entries.AddFirst(entry);
            while (_entries.Count > _capacity)
            {
                _entries.RemoveLast();
            }
        }
    }

    /// <summary>Returns the entries that match <paramref name="filter"/> (all when null), newest first.</summary>
    public List<T> Snapshot(Func<T, bool>? filter = null)
    {
        lock (_gate)
        {
            return filter is null ? _entries.ToList() : _entries.Where(filter).ToList();
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
        }
    }
}
