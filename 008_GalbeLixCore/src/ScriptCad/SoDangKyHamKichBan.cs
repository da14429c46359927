using System.Collections.Concurrent;

namespace GalbeLix.Core.ScriptCad;

/// <summary>
/// Sổ các hàm CAD mà phần khác khai thêm cho kịch bản (vd. «khoi-luong» của Aec). Mỗi bảng hàm kịch
/// bản dựng về sau đều có các hàm đã khai; khai lại một tên thì hàm sau thay hàm trước.
/// </summary>
public static class SoDangKyHamKichBan
{
    private static readonly ConcurrentDictionary<string, HamCadNgoai> _ham = new(StringComparer.Ordinal);

    public static void DangKy(string ten, HamCadNgoai ham)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ten);
        ArgumentNullException.ThrowIfNull(ham);
        _ham[ten.Trim()] = ham;
    }

    /// <summary>Các tên đã khai, theo thứ tự chữ.</summary>
    public static IReadOnlyList<string> TenDaKhai() => _ham.Keys.Order(StringComparer.Ordinal).ToList();

    public static bool ThuLay(string ten, out HamCadNgoai ham) => _ham.TryGetValue(ten, out ham!);
}
