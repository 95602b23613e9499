namespace Alvemex.Core.Rendering;

/// <summary>
/// Decoders kept open per source, shared by reference count: several monitors showing
/// the same source share one decoder, which is disposed when the last of them lets go.
///
/// The pool does not build decoders itself: it is handed a factory and a disposer, and
/// only keeps what the factory returned.
///
/// Most callers decode one source at a time, some want more at once: the ceiling is a parameter.
/// </summary>
public sealed class DecoderPool<T> : IDisposable where T : class
{
    /// <summary>
    /// Counts open sources, not references: three monitors sharing one source count as 1.
    /// </summary>
    public int LiveCount => _open.Count;

    /// <summary>
    /// How many sources this pool holds at once.
    /// </summary>
    public int Ceiling { get; }

    public const int DefaultCeiling = 4;
    private readonly Func<string, T> _create;
    private readonly Action<T> _dispose;
    // Ordinal: source keys are compared exactly as they are given.
    private readonly Dictionary<string, Entry> _open
        = new(StringComparer.Ordinal);
    public DecoderPool(Func<string, T> create, Action<T> dispose, int ceiling = DefaultCeiling)
    {
        _create = create;
        _dispose = dispose;
        // A ceiling below 1 becomes 1, so the pool can always hold at least one source.
        Ceiling = Math.Max(1, ceiling);
    }

    /// How many references are out on that source: acquisitions less releases. 0 means
    /// the source is not open.
    public int ReferencesTo(string sourceKey)
        => _open.TryGetValue(sourceKey, out var entry) ? entry.References : 0;

    /// The decoder already open for that source, without taking a reference.
    public T? Find(string sourceKey)
        => _open.TryGetValue(sourceKey, out var entry) ? entry.Decoder : null;

    /// <summary>
    /// Builds with the factory given to the constructor. The lambda defers the call until the
    /// ceiling check has passed.
    /// </summary>
    public T? Acquire(string sourceKey)
        => Acquire(sourceKey, () => _create(sourceKey));

    /// The caller decides how the decoder is made. A factory that makes nothing returns
    /// null and nothing is stored. A source already open is shared without consulting
    /// the ceiling.
    public T? Acquire(string sourceKey, Func<T?> factory)
    {
        if (_open.TryGetValue(sourceKey, out var existing))
        {
            // A shared source takes another reference. Each Acquire that returns non-null must be
            // matched by one Release.
            existing.References++;
            return existing.Decoder;
        }
        // A new source is refused, not queued, once the pool is full. The caller gets null, the
        // same as a factory that made nothing.
        if (_open.Count >= Ceiling)
            return null;
        var made = factory();
        if (made is null)
            return null;
        // A new entry starts with one reference: the caller's.
        _open[sourceKey] = new Entry(made);
        return made;
    }

    public void Release(string sourceKey)
    {
        // Releasing a key that is not open does nothing, so an extra Release cannot throw.
        if (!_open.TryGetValue(sourceKey, out var entry))
            return;
        entry.References--;
        if (entry.References > 0)
            return;
        // The entry leaves the dictionary before the disposer runs. If the disposer throws, the
        // key is already gone and will not be disposed twice.
        _open.Remove(sourceKey);
        _dispose(entry.Decoder);
    }

    /// <summary>
    /// Disposes every decoder whatever its reference count. References still held by callers then
    /// point at disposed decoders.
    /// </summary>
    public void ReleaseAll()
    {
        // ToList copies the values so the dictionary is not read while the disposers run.
        foreach (var entry in _open.Values.ToList())
            _dispose(entry.Decoder);
        _open.Clear();
    }

    public void Dispose() => ReleaseAll();

    private sealed class Entry
    {
        public Entry(T decoder)
        {
            Decoder = decoder;
            References = 1;
        }

        public T Decoder { get; }
        public int References { get; set; }
    }
}
