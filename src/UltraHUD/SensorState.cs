namespace UltraHUD;

/// <summary>
/// One sensor reading as the overlay, the host and the mobile page read it.
/// </summary>
public sealed class SensorItem
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public double? Value { get; init; }
    public string Unit { get; init; } = "";
    public string ValueText { get; init; } = "";
    public bool IsTracked { get; init; } = true;
}

/// <summary>
/// The current sensor readings by key. Items are replaced whole, never changed in place, so the
/// sampling timer and the HTTP handlers can read and write it at the same time.
/// </summary>
public sealed class SensorState
{
    private readonly object _sync = new();
    private readonly Dictionary<string, SensorItem> _items = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _order = new();

    public SensorItem? this[string key]
    {
        get
        {
            lock (_sync)
                return _items.TryGetValue(key, out var item) ? item : null;
        }
    }

    /// <summary>
    /// Makes the state hold exactly these keys: an empty item for each new one, and none for a key
    /// that is no longer listed.
    /// </summary>
    public void EnsureKeys(IEnumerable<string> keys)
    {
        var wanted = new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);
        lock (_sync)
        {
            foreach (var stale in _order.Where(key => !wanted.Contains(key)).ToList())
            {
                _items.Remove(stale);
                _order.Remove(stale);
            }

            foreach (var key in wanted.Where(key => !_items.ContainsKey(key)))
                Set(new SensorItem { Key = key, Label = key });
        }
    }

    public void SetTracked(string key, bool isTracked)
    {
        lock (_sync)
        {
            var item = _items.TryGetValue(key, out var existing) ? existing : new SensorItem { Key = key, Label = key };
            Set(new SensorItem { Key = item.Key, Label = item.Label, Value = item.Value, Unit = item.Unit, ValueText = item.ValueText, IsTracked = isTracked });
        }
    }

    public void Upsert(string key, string label, double? value, string unit, string valueText)
    {
        lock (_sync)
        {
            bool isTracked = !_items.TryGetValue(key, out var existing) || existing.IsTracked;
            Set(new SensorItem { Key = key, Label = label, Value = value, Unit = unit, ValueText = valueText, IsTracked = isTracked });
        }
    }

    public IReadOnlyList<SensorItem> SnapshotItems()
    {
        lock (_sync)
            return _order.Select(key => _items[key]).ToList();
    }

    private void Set(SensorItem item)
    {
        if (!_items.ContainsKey(item.Key))
            _order.Add(item.Key);
        _items[item.Key] = item;
    }
}
