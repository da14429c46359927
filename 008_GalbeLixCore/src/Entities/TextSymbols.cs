using System.Text;

namespace GalbeLix.Core.Entities;

/// <summary>Nghiệp vụ thuần cho thao tác chữ: chèn ký tự đặc biệt tại con trỏ (thay vùng chọn)
/// và tìm–thay thế không phân biệt hoa thường.</summary>
public static class TextSymbols
{
    /// <summary>Một ký tự đặc biệt: nhãn hiển thị và chữ được chèn.</summary>
    public readonly record struct Symbol(string Label, string Text);

    /// <summary>Các ký tự đặc biệt thường dùng.</summary>
    public static IReadOnlyList<Symbol> All { get; } =
    [
        new Symbol("Ø  đ.kính", "Ø"),
        new Symbol("°  độ", "°"),
        new Symbol("±  dung sai", "±"),
        new Symbol("²  vuông", "²"),
        new Symbol("³  khối", "³"),
        new Symbol("×  nhân", "×"),
        new Symbol("≈  xấp xỉ", "≈"),
        new Symbol("Δ  delta", "Δ"),
    ];

    /// <summary>Chèn <paramref name="symbol"/> vào <paramref name="content"/> tại
    /// <paramref name="caret"/>, thay đoạn chọn dài <paramref name="selectionLength"/> (0 = chỉ con trỏ).
    /// Vị trí và độ dài được kẹp vào trong chuỗi.</summary>
    public static string Insert(string content, int caret, int selectionLength, string symbol)
    {
        var src = content ?? "";
        var at = Math.Clamp(caret, 0, src.Length);
        // The length is capped at what remains after the caret, so Remove never runs past the end.
        var len = Math.Clamp(selectionLength, 0, src.Length - at);
        return src.Remove(at, len).Insert(at, symbol ?? "");
    }

    /// <summary>Thay tất cả <paramref name="find"/> bằng <paramref name="replace"/>
    /// (KHÔNG phân biệt hoa thường). Rỗng <paramref name="find"/> trả nguyên.</summary>
    public static string ReplaceAll(string content, string find, string replace, out int count)
    {
        count = 0;
        var src = content ?? "";
        if (string.IsNullOrEmpty(find)) return src;
        var rep = replace ?? "";
        var sb = new StringBuilder();
        int i = 0;
        while (i < src.Length)
        {
            // Ordinal comparison ignoring case, with no culture rules, so the match length equals
            // find.Length.
            int hit = src.IndexOf(find, i, StringComparison.OrdinalIgnoreCase);
            if (hit < 0) { sb.Append(src, i, src.Length - i); break; }
            sb.Append(src, i, hit - i).Append(rep);
            // The search resumes after the match, so matches never overlap and replacement text is
            // never searched again.
            i = hit + find.Length;
            count++;
        }
        // When nothing matches, the original string is returned, not a copy built by the
        // StringBuilder.
        return count == 0 ? src : sb.ToString();
    }
}
