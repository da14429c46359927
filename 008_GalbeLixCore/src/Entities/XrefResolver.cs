using GalbeLix.Core.Document;

namespace GalbeLix.Core.Entities;

/// <summary>
/// Điểm cắm bộ nạp nội dung XREF: lõi không đọc tệp; phần IO cài hàm nạp lúc khởi động
/// (<c>XrefLoader</c>), lệnh và kho dự án gọi qua đây.
/// </summary>
public static class XrefResolver
{
    private static Func<ProjectDocument, CadXref, bool>? _nap;

    public static bool IsInstalled => _nap is not null;

    public static void Install(Func<ProjectDocument, CadXref, bool> nap) => _nap = nap;

    /// <summary>Nạp nội dung một xref; false khi chưa cài bộ nạp hoặc nạp không được.</summary>
    public static bool Load(ProjectDocument doc, CadXref xref) => _nap is { } nap && nap(doc, xref);

    /// <summary>Nạp mọi xref trong dự án; trả số xref nạp được.</summary>
    public static int LoadAll(ProjectDocument doc)
    {
        if (_nap is null) return 0;
        int n = 0;
        foreach (var x in DocumentBlocks.AllEntities(doc).OfType<CadXref>().ToList())
            if (Load(doc, x)) n++;
        return n;
    }
}
