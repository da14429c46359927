namespace GalbeLix.Core.Document;

/// <summary>
/// Mlstyle: mẫu đường nhiều nét song song, lưu độ rộng (đơn vị mm).
/// </summary>
public sealed class MlStyleDefinition
{
    public string Name { get; set; } = "";

    /// <summary>Độ rộng đường (đơn vị mm).</summary>
    public double WidthMm { get; set; } = 100d;
}

public sealed class MlStyleLibrary
{
    public const double DefaultWidthMm = 100d;

    public const string StandardName = "Standard";

    public Dictionary<string, MlStyleDefinition> Styles { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    public string? CurrentStyleName { get; set; }

    public MlStyleDefinition? CurrentStyle =>
        CurrentStyleName != null && Styles.TryGetValue(CurrentStyleName, out var d) ? d : null;

    /// <summary>Đảm bảo style Standard tồn tại (rộng 100 mm).</summary>
    public void EnsureStandard()
    {
        // An empty library gets Standard as current; otherwise an invalid current name falls back
        // to the first name alphabetically.
        if (Styles.Count == 0)
        {
            Styles[StandardName] = new MlStyleDefinition { Name = StandardName };
            CurrentStyleName = StandardName;
            return;
        }
        if (string.IsNullOrEmpty(CurrentStyleName) || !Styles.ContainsKey(CurrentStyleName))
            CurrentStyleName = Styles.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).First();
    }

    /// <summary>Lưu style (tạo mới hoặc thay thế).</summary>
    public void Save(string name, double widthMm)
        => Styles[name] = new MlStyleDefinition { Name = name, WidthMm = widthMm };

    /// <summary>Dời style hiện hành sang style có tên đó. False nếu không có.</summary>
    public bool SetCurrent(string name)
    {
        if (!Styles.ContainsKey(name)) return false;
        CurrentStyleName = name;
        return true;
    }

    public double GetEffectiveWidthMm(double fallbackMm = DefaultWidthMm)
    {
        EnsureStandard();
        // EnsureStandard runs first, so the fallback is unreachable here as well.
        return CurrentStyle?.WidthMm ?? fallbackMm;
    }

    /// <summary>Đổi độ rộng của style hiện hành (tạo Standard nếu chưa có style nào).</summary>
    public void SetCurrentWidth(double widthMm)
    {
        EnsureStandard();
        var ten = CurrentStyleName!;
        // The current name is reused so that the replaced style stays current under the same key.
        Save(ten, widthMm);
    }

    /// <summary>Tên style theo a-b-c (không phân biệt hoa thường).</summary>
    public IEnumerable<string> Names() => Styles.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
}
