namespace GalbeLix.Core.Script;

/// <summary>
/// Names of the script's special forms, and aliases written without diacritics
/// that are registered through <see cref="BangHam.DatBiDanh"/>.
/// </summary>
public static class TenDang
{
    // --- Special forms ---

    /// <summary>Quote form.</summary>
    public const string TrichDan = "trích-dẫn";

    /// <summary>If form.</summary>
    public const string Neu = "nếu";

    /// <summary>Conditional choice form.</summary>
    public const string Chon = "chọn";

    /// <summary>Otherwise branch.</summary>
    public const string NguocLai = "ngược-lại";

    /// <summary>Assignment form.</summary>
    public const string Gan = "gán";

    /// <summary>Function definition form.</summary>
    public const string DinhNghia = "định-nghĩa";

    /// <summary>Anonymous function form.</summary>
    public const string Ham = "hàm";

    /// <summary>Sequence form.</summary>
    public const string TuanTu = "tuần-tự";

    /// <summary>While loop form.</summary>
    public const string LapKhi = "lặp-khi";

    /// <summary>Counted loop form.</summary>
    public const string LapDem = "lặp-đếm";

    /// <summary>Logical and.</summary>
    public const string Va = "và";

    /// <summary>Logical or.</summary>
    public const string Hoac = "hoặc";

    // --- Forms named without diacritics ---

    /// <summary>Local bindings form.</summary>
    public const string CucBo = "cuc-bo";

    /// <summary>For-each form.</summary>
    public const string VoiMoi = "voi-moi";

    /// <summary>When form.</summary>
    public const string Khi = "khi";

    /// <summary>Alias pairs (alias, form name).</summary>
    public static readonly (string khongDau, string dung)[] BiDanhKhongDau =
    [
        ("trich-dan", TrichDan),
        ("neu", Neu),
        // Assignment has two aliases.
        ("gan", Gan),
        ("dat", Gan),
        ("dinh-nghia", DinhNghia),
        ("ham", Ham),
        ("tuan-tu", TuanTu),
        ("lap-khi", LapKhi),
        ("lap-dem", LapDem),
        ("va", Va),
        ("hoac", Hoac),
        ("cục-bộ", CucBo),
        ("với-mọi", VoiMoi),
    ];
}
