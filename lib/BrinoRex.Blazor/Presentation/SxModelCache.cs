namespace BrinoRex.Blazor.Presentation;

/// <summary>
/// Shares models between the hosts that show them under one key, for as long as one host still
/// shows it; the last host to let go disposes the model.
/// </summary>
public sealed class SxModelCache
{
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    /// <summary>Gets the models shown now.</summary>
    public IReadOnlyList<SxComponentModel> LiveModels
    {
        get
        {
            lock (_gate)
            {
                return _entries.Values.Select(entry => entry.Model).ToList();
            }
        }
    }

    /// <summary>Gets the model under <paramref name="key"/>, creating it when there is none.</summary>
    public TModel Acquire<TModel>(string key, Func<TModel> create)
        where TModel : SxComponentModel
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var entry) && entry.Model is TModel existing)
            {
                entry.References++;
                return existing;
            }

            TModel model = create();
            _entries[key] = new Entry(model) { References = 1 };
            return model;
        }
    }

    /// <summary>Lets go of the model under <paramref name="key"/>; disposes it when nobody holds it.</summary>
    public ValueTask ReleaseAsync(string key, SxComponentModel model)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var entry) && ReferenceEquals(entry.Model, model))
            {
                if (--entry.References > 0)
                {
                    return ValueTask.CompletedTask;
                }

                _entries.Remove(key);
            }
        }

        return model.DisposeAsync();
    }

    private sealed class Entry
    {
        public Entry(SxComponentModel model) => Model = model;

        public SxComponentModel Model { get; }

        public int References { get; set; }
    }
}
