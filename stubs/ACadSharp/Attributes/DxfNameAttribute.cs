// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
namespace ACadSharp.Attributes;

/// <summary>The DXF type name (group 0) of a class; the reader creates objects by it.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class DxfNameAttribute(string name) : Attribute
{
    public string Name { get; } = name;

    private static readonly Dictionary<Type, string> _names = new();
    private static Dictionary<string, Type>? _types;

    internal static string Of(Type t)
    {
        lock (_names)
        {
            if (!_names.TryGetValue(t, out var n))
                _names[t] = n = (GetCustomAttribute(t, typeof(DxfNameAttribute)) as DxfNameAttribute)?.Name ?? t.Name.ToUpperInvariant();
            return n;
        }
    }

    /// <summary>The class for a DXF type name, or null for a type the stand-in does not know.</summary>
    internal static Type? TypeOf(string name)
    {
        _types ??= typeof(DxfNameAttribute).Assembly.GetTypes()
            .Where(t => !t.IsAbstract && GetCustomAttribute(t, typeof(DxfNameAttribute)) != null)
            .ToDictionary(t => ((DxfNameAttribute)GetCustomAttribute(t, typeof(DxfNameAttribute))!).Name, StringComparer.OrdinalIgnoreCase);
        return _types.TryGetValue(name, out var t) ? t : null;
    }
}
