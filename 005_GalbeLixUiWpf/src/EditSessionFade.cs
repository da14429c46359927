using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Ui.Wpf;

/// <summary>
/// Phiên sửa tại chỗ trên màn hình: REFEDIT làm mờ (XFADECTL) mọi vật ngoài tập làm việc; BEDIT và ARRAYEDIT
/// vẽ không gian riêng của phiên nên không có gì phải làm mờ. Dòng báo trên canvas cho phiên đang mở.
/// </summary>
public static class EditSessionFade
{
    public static bool ShouldFade(ProjectDocument doc, Entity ent) =>
        doc.RefEditActive && doc.PhienSuaThamChieu is { } phien && !phien.TrongTapLamViec(doc, ent.Id);

    /// <summary>Chữ của dòng báo phiên sửa đang mở; null khi không có phiên nào.</summary>
    public static string? BannerText(ProjectDocument doc) =>
        doc.BlockEditActive ? $"Đang soạn khối: {doc.BlockEditTargetName}"
        : doc.RefEditActive ? $"Đang sửa tham chiếu: {doc.PhienSuaThamChieu?.BanChen.BlockName}"
        : doc.ArrayEditActive ? "Đang sửa nguồn mảng"
        : null;
}
