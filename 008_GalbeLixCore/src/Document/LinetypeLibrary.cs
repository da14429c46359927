using System.Linq;

namespace GalbeLix.Core.Document;

// Từ điển định nghĩa kiểu nét + kiểu hiện hành.
// Mặc định có Continuous/Dashed/Center.
public sealed class LinetypeLibrary
{
    public const string ContinuousName = "Continuous";
    public const string DashedName = "Dashed";
    public const string CenterName = "Center";
    public const string ByLayerName = "ByLayer";

    public static bool LaByLayer(string? ten)
        => string.Equals((ten ?? "").Trim(), ByLayerName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Case-insensitive keys, so "dashed" and "Dashed" refer to the same entry.
    /// </summary>
    public Dictionary<string, LinetypeDefinition> Types { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public string? CurrentLinetypeName { get; set; }

    public LinetypeDefinition? CurrentType
        => CurrentLinetypeName is not null && Types.TryGetValue(CurrentLinetypeName, out var def)
            ? def : null;

    public void EnsureDefaults()
    {
        if (Types.Count == 0)
        {
            // These seeds carry only names with empty patterns, so each one acts as a name
            // placeholder until upgraded from the catalogue.
            Types[ContinuousName] = new LinetypeDefinition { Name = ContinuousName };
            Types[DashedName] = new LinetypeDefinition { Name = DashedName };
            Types[CenterName] = new LinetypeDefinition { Name = CenterName };
            CurrentLinetypeName = ContinuousName;
            return;
        }
        // If the current name was removed, falls back to the alphabetically first key so the
        // current type always resolves.
        if (string.IsNullOrEmpty(CurrentLinetypeName) || !Types.ContainsKey(CurrentLinetypeName))
            CurrentLinetypeName = Types.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).First();
    }

    public bool Contains(string name) => Types.ContainsKey(name);

    // Kiểu CHỈ CÓ TÊN (chu kỳ nhịp = 0) trong khi kho có nhịp cho cùng tên.
    public bool LaChoGiuTen(string name)
        => Types.TryGetValue(name, out var t) && t.ChuKy() <= 0
           && LinetypeCatalog.TryGet(name, out var tu) && tu.ChuKy() > 0;

    /// <summary>
    /// Thay kiểu CHỈ CÓ TÊN bằng định nghĩa từ kho, giữ nguyên khóa sẵn có.
    /// false = không phải kiểu chỉ có tên.
    /// </summary>
    public bool NangChoGiuTenLenTuKho(string name, out string khoa)
    {
        // Set before the check so the caller gets the requested name even when false is returned.
        khoa = name;
        if (!LaChoGiuTen(name)) return false;
        // Keeps the stored key's casing; replacing under a differently cased name would still hit
        // the same entry.
        khoa = Types.Keys.First(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));
        LinetypeCatalog.TryGet(name, out var tu);
        // Catalogue names such as "DASHED" replace the pattern while the key stays "Dashed".
        Types[khoa] = tu;
        return true;
    }

    public bool SetCurrent(string name)
    {
        // Defaults come first so a name can be set as current in an empty library.
        EnsureDefaults();
        if (!Types.ContainsKey(name)) return false;
        CurrentLinetypeName = name;
        return true;
    }

    // Kiểu hiện hành sau khi bảo đảm có mặc định.
    public string GetEffectiveCurrentName()
    {
        EnsureDefaults();
        // After EnsureDefaults the name is always set; the fallback only satisfies the nullable
        // type.
        return CurrentLinetypeName ?? ContinuousName;
    }

    public IEnumerable<string> Names() => Types.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
}
