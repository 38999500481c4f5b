using System.Collections;

namespace RalveTo.Nesting;

/// <summary>A read-only list of exactly one item, for calls that take a list of sheets or stock.</summary>
internal sealed class SingleItemList<T>(T item) : IReadOnlyList<T>
{
    public int Count => 1;

    public T this[int index] => index == 0 ? item : throw new ArgumentOutOfRangeException(nameof(index));

    public IEnumerator<T> GetEnumerator()
    {
        yield return item;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
