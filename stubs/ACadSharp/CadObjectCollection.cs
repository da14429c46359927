// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
namespace ACadSharp;

/// <summary>Objects held by an owner (a block's entities, an insert's attributes ...).</summary>
public sealed class CadObjectCollection<T> : IEnumerable<T> where T : CadObject
{
    private readonly List<T> _items = new();
    internal CadObjectCollection(CadObject owner) => Owner = owner;

    public CadObject Owner { get; }
    public int Count => _items.Count;

    public void Add(T item)
    {
        item.Owner = Owner;
        Owner.Document?.Register(item);
        _items.Add(item);
    }

    public bool Remove(T item) => _items.Remove(item);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
