// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
namespace ACadSharp.Objects;

/// <summary>The objects of one named dictionary under the root (ACAD_LAYOUT, ACAD_SCALELIST ...).</summary>
public sealed class ObjectDictionaryCollection<T> : IEnumerable<T> where T : NonGraphicalObject
{
    private readonly CadDocument _doc;
    private readonly string _key;
    internal ObjectDictionaryCollection(CadDocument doc, string key) { _doc = doc; _key = key; }

    /// <summary>The dictionary, made when first needed.</summary>
    private CadDictionary Dictionary
    {
        get
        {
            if (!_doc.RootDictionary.TryGetEntry<CadDictionary>(_key, out var d))
                _doc.RootDictionary.Add(d = new CadDictionary(_key));
            return d;
        }
    }

    public void Add(T item) => Dictionary.Add(item);

    public IEnumerator<T> GetEnumerator() =>
        (_doc.RootDictionary.TryGetEntry<CadDictionary>(_key, out var d) ? d.OfType<T>() : []).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
