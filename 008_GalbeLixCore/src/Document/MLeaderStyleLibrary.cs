namespace GalbeLix.Core.Document;

/// <summary>
/// Mleader style: độ dài đường hạ cánh, chiều cao chữ ghi chú và kích thước mũi
/// tên. Đơn vị lưu mm.
/// </summary>
public sealed class MLeaderStyleDefinition
{
    public string Name { get; set; } = "";

    /// <summary>Độ dài đường hạ cánh (đường nằm ngang cuối đường dẫn).</summary>
    public double LandingLengthMm { get; set; } = 250d;

    /// <summary>Chiều cao chữ ghi chú.</summary>
    public double TextHeightMm { get; set; } = 250d;

    /// <summary>Kích thước mũi tên đầu đường dẫn.</summary>
    public double ArrowSizeMm { get; set; } = 100d;
}

public sealed class MLeaderStyleLibrary
{
    /// <summary>Giá trị mặc định khi không có style hiện hành.</summary>
    public const double DefaultLandingLengthMm = 250d;
    public const double DefaultTextHeightMm = 250d;
    public const double DefaultArrowSizeMm = 100d;

    public const string StandardName = "Standard";

    public Dictionary<string, MLeaderStyleDefinition> Styles { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    public string? CurrentStyleName { get; set; }

    public MLeaderStyleDefinition? CurrentStyle =>
        CurrentStyleName != null && Styles.TryGetValue(CurrentStyleName, out var d) ? d : null;

    /// <summary>Đảm bảo style Standard tồn tại, với giá trị khởi điểm 250/250/100.</summary>
    public void EnsureStandard()
    {
        // For an empty library, Standard is created and made current. Otherwise a missing or
        // unknown current name falls back to the first name in alphabetical order, not to
        // Standard.
        if (Styles.Count == 0)
        {
            Styles[StandardName] = new MLeaderStyleDefinition { Name = StandardName };
            CurrentStyleName = StandardName;
            return;
        }
        if (string.IsNullOrEmpty(CurrentStyleName) || !Styles.ContainsKey(CurrentStyleName))
            CurrentStyleName = Styles.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).First();
    }

    /// <summary>Lưu ba giá trị vào style, tạo mới nếu chưa có.</summary>
    public void Save(string name, double landingLengthMm, double textHeightMm, double arrowSizeMm)
    {
        // An existing style is changed in place, so references to that object see the new values.
        if (Styles.TryGetValue(name, out var d))
        {
            d.LandingLengthMm = landingLengthMm;
            d.TextHeightMm = textHeightMm;
            d.ArrowSizeMm = arrowSizeMm;
        }
        else
            Styles[name] = new MLeaderStyleDefinition
            {
                Name = name,
                LandingLengthMm = landingLengthMm,
                TextHeightMm = textHeightMm,
                ArrowSizeMm = arrowSizeMm
            };
    }

    /// <summary>Đảm bảo có style hiện hành (Standard nếu chưa có) và trả về nó.</summary>
    public MLeaderStyleDefinition EnsureCurrent()
    {
        EnsureStandard();
        // EnsureStandard guarantees that the current name resolves, so the null-forgiving operator
        // here cannot see null.
        return CurrentStyle!;
    }

    /// <summary>Gọi <paramref name="change"/> trên style hiện hành (tự tạo nếu thiếu), trả về style vừa sửa.</summary>
    public MLeaderStyleDefinition ModifyCurrent(Action<MLeaderStyleDefinition> change)
    {
        var style = EnsureCurrent();
        change(style);
        return style;
    }

    /// <summary>Tạo style mới <paramref name="name"/> chép giá trị từ style hiện hành. False nếu tên đã tồn tại.</summary>
    public bool CreateFromCurrent(string name)
    {
        EnsureStandard();
        if (Styles.ContainsKey(name)) return false;
        // The copy is taken after the duplicate check; the new style does not become current.
        var current = CurrentStyle!;
        Save(name, current.LandingLengthMm, current.TextHeightMm, current.ArrowSizeMm);
        return true;
    }

    /// <summary>Dời style hiện hành sang style có tên đó. False nếu không có.</summary>
    public bool SetCurrent(string name)
    {
        if (!Styles.TryGetValue(name, out var d)) return false;
        // The stored definition's Name is used rather than the argument, so its case is kept as
        // stored.
        CurrentStyleName = d.Name;
        return true;
    }

    public double GetEffectiveLandingLengthMm(double fallbackMm = DefaultLandingLengthMm)
    {
        EnsureStandard();
        // Because EnsureStandard always sets a current style first, the fallback is never reached
        // in the code shown.
        return CurrentStyle?.LandingLengthMm ?? fallbackMm;
    }

    public double GetEffectiveTextHeightMm(double fallbackMm = DefaultTextHeightMm)
    {
        EnsureStandard();
        return CurrentStyle?.TextHeightMm ?? fallbackMm;
    }

    public double GetEffectiveArrowSizeMm(double fallbackMm = DefaultArrowSizeMm)
    {
        EnsureStandard();
        return CurrentStyle?.ArrowSizeMm ?? fallbackMm;
    }

    /// <summary>Tên style theo a-b-c (không phân biệt hoa thường).</summary>
    public IEnumerable<string> Names() => Styles.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
}
