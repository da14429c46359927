namespace GalbeLix.Core.Entities;

/// <summary>
/// Các run hàng ghép của một <see cref="CadTable"/>: những hàng cùng mã run được sửa cùng nhau. Mã run của
/// từng hàng lưu trong <see cref="Entity.Properties"/> dưới khoá <see cref="Khoa"/>, cách nhau bằng ';'
/// (mã rỗng = hàng không thuộc run nào).
/// </summary>
public static class BangGhepRuns
{
    public const string Khoa = "BangGhepRuns";

    /// <summary>Mã run của từng hàng (chỉ số từ 0); null khi bảng không có run nào.</summary>
    public static IReadOnlyList<string>? IdTung(CadTable bang)
    {
        if (!bang.Properties.TryGetValue(Khoa, out var chu) || string.IsNullOrWhiteSpace(chu)) return null;
        var ids = chu.Split(';').Select(s => s.Trim()).ToList();
        return ids.Any(s => s.Length > 0) ? ids : null;
    }

    /// <summary>Các hàng (chỉ số từ 0) thuộc run <paramref name="id"/>; mã rỗng không là run nào.</summary>
    public static IEnumerable<int> SoDongRun(CadTable bang, string id)
    {
        if (string.IsNullOrEmpty(id) || IdTung(bang) is not { } ids) yield break;
        for (int i = 0; i < ids.Count; i++)
            if (string.Equals(ids[i], id, StringComparison.Ordinal)) yield return i;
    }
}
