// Stand-in for CoreAudioLib.PropertyStore (the IPropertyStore of an endpoint).
using CoreAudioLib.Win32;

namespace CoreAudioLib;

public class PropertyStore : IDisposable
{
    private readonly IReadOnlyDictionary<PropertyKey, object> _values;

    internal PropertyStore(IReadOnlyDictionary<PropertyKey, object> values)
    {
        _values = values;
    }

    /// <summary>Returns the value the endpoint holds for <paramref name="key"/>.</summary>
    public object GetValue(PropertyKey key) =>
        _values.TryGetValue(key, out var value) ? value : throw new KeyNotFoundException($"The property store holds no value for {key}.");

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}
