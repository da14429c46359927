using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Standards;

/// <summary>Cấu hình so sánh bản vẽ, đọc từ các biến COMPARE*.</summary>
public sealed class CaiDatSoSanh
{
    /// <summary>Dung sai hình học: 10^-COMPARETOLERANCE.</summary>
    public double DungSai { get; init; } = 1e-6;
    /// <summary>COMPAREHATCH: có so mảng tô không.</summary>
    public bool SoMangTo { get; init; }
    /// <summary>COMPAREPROPS: bit 1 so thuộc tính hiển thị, bit 2 so lớp.</summary>
    public int SoThuocTinh { get; init; }
    /// <summary>COMPARETEXT: có so nội dung chữ không.</summary>
    public bool SoChu { get; init; } = true;
    /// <summary>COMPARERCMARGIN: lề mây, phần nghìn đường chéo vùng khác.</summary>
    public double LeMay { get; init; } = 5;
    /// <summary>COMPARERCSHAPE: 0 hình chữ nhật, 1 bao lồi.</summary>
    public int HinhMay { get; init; }

    public static CaiDatSoSanh Tu(DraftingSettings s) => new()
    {
        DungSai = Math.Pow(10, -s.CompareTolerance),
        SoMangTo = s.CompareHatch,
        SoThuocTinh = s.CompareProps,
        SoChu = s.CompareText,
        LeMay = s.CompareRcMargin,
        HinhMay = s.CompareRcShape,
    };
}
