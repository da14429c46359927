// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
namespace ACadSharp;

/// <summary>Objects held by an owner (a block's entities, an insert's attributes ...).</summary>
public sealed class CadObjectCollection<T> : IEnumerable<T> where T : CadObject
{
    private readonly List<T> _items = new();
    internal CadObjectCollection(CadObject owner) => Owner = owner;

    public CadObject Owner { get; }
    public int Count => _items.Count;
    public T this[int i] => _items[i];

    public void Add(T item)
    {
        item.Owner = Owner;
        item.Document = Owner.Document;
        _items.Add(item);
    }

    public void AddRange(IEnumerable<T> items) { foreach (var i in items) Add(i); }
    public bool Remove(T item) => _items.Remove(item);
    public void Clear() => _items.Clear();
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
