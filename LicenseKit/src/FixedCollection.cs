using System.Collections;

namespace LicenseKit;

/// <summary>A read-only collection of the items given to its constructor.</summary>
public sealed class FixedCollection<T>(params T[] items) : IReadOnlyCollection<T>
{
    private readonly T[] _items = (T[])items.Clone();

    public int Count => _items.Length;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
