namespace GalbeLix.Core.Script;

/// <summary>
/// Ngữ cảnh chạy mà hàm dựng sẵn và dạng đặc biệt nhận được: định trị, gọi hàm, đếm bước, ghi ra.
/// <see cref="BoDinhTri"/> là bản cài đặt.
/// </summary>
public interface INgonCanhChay
{
    /// <summary>Bảng hàm đang dùng.</summary>
    BangHam Bang { get; }

    /// <summary>Định trị một biểu thức trong môi trường <paramref name="mt"/>.</summary>
    GiaTri DinhTri(GiaTri bieuThuc, MoiTruong mt);

    /// <summary>Gọi một giá trị hàm với các tham số đã định trị.</summary>
    GiaTri GoiHam(GiaTri ham, IReadOnlyList<GiaTri> thamSo, ViTri vi);

    /// <summary>Tính một bước; vượt hạn mức thì dừng kịch bản.</summary>
    void MotBuoc(ViTri vi);

    /// <summary>Ghi một dòng ra cho người đọc.</summary>
    void GhiRa(string dong);
}
