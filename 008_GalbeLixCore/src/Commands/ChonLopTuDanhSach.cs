namespace GalbeLix.Core.Commands;

using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

/// <summary>
/// Chọn một lớp có tên: hoặc đặt làm lớp hiện hành, hoặc — nếu đang có đối tượng được chọn —
/// đổi toàn bộ đối tượng đó sang lớp ấy.
/// </summary>
public static class ChonLopTuDanhSach
{
    /// <summary>
    /// Đặt lớp có tên <paramref name="tenLop"/> làm hiện hành, hoặc — khi đang có đối tượng được
    /// chọn — đổi toàn bộ đối tượng chọn sang lớp đó.
    ///
    /// Nếu tập chọn dính lớp đang khoá thì những đối tượng trên lớp ấy <b>giữ nguyên lớp cũ</b> —
    /// báo số lượng để nhà thiết kế hay.
    ///
    /// Từ chối lớp phụ thuộc bản vẽ tham chiếu (<see cref="LopThamChieu.LaLopPhuThuoc"/>).
    /// </summary>
    public static KetQuaChonLop Chon(CommandContext ctx, string tenLop)
    {
        var doc = ctx.Document;
        var lop = TimLop(doc, tenLop);

        if (lop == null)
        {
            var moTa = (tenLop ?? "").Trim();
            ctx.Msg(moTa.Length == 0 ? "Chọn lớp: chưa có tên lớp." : $"Chọn lớp: không có lớp '{moTa}'.");
            return KetQuaChonLop.TuChoi;
        }
        if (LopThamChieu.LaLopPhuThuoc(lop))
        {
            ctx.Msg(LopThamChieu.CauTuChoi(lop.Name));
            return KetQuaChonLop.TuChoi;
        }

        var sel = doc.SelectedEntitiesIncludingLocked().ToList();
        // The selection here includes entities on locked layers. A selection lying wholly on
        // locked layers therefore takes the move path and is reported as skipped; it does not
        // change the current layer.
        return sel.Count == 0 ? DatHienHanh(ctx, lop) : ChuyenSangLop(ctx, sel, lop);
    }

    /// <summary>
    /// Lớp mà <u>toàn bộ</u> tập chọn đang nằm trên — <c>null</c> khi chưa có đối tượng nào được
    /// chọn hoặc đối tượng trải trên nhiều lớp.
    /// </summary>
    public static string? LopChungCuaTapChon(ProjectDocument doc, IReadOnlyList<Entity> sel)
    {
        if (sel.Count == 0) return null;
        var dau = sel[0].LayerId;
        // Returns null when the selection spans several layers. It also returns null when the
        // shared layer id matches no layer in the document.
        if (sel.Any(e => e.LayerId != dau)) return null;
        return doc.Layers.FirstOrDefault(l => l.Id == dau)?.Name;
    }

    /// <summary>
    /// Tra lớp theo tên. Khớp <u>phân biệt hoa thường</u> trước — hai lớp "Xanh"/"xanh" chỉ khác
    /// nhau ở chữ cái là chuyện có thể xảy ra trong một tệp — rồi thử lại không phân biệt hoa
    /// thường. Trả <c>null</c> nếu không có lớp nào.
    /// </summary>
    private static Layer? TimLop(ProjectDocument doc, string tenLop)
    {
        var ten = (tenLop ?? "").Trim();
        if (ten.Length == 0) return null;
        // The exact, case-sensitive match is tried first, so when "Xanh" and "xanh" both exist,
        // typing "xanh" picks "xanh". Otherwise the first case-insensitive match wins.
        return doc.Layers.FirstOrDefault(l => string.Equals(l.Name, ten, StringComparison.Ordinal))
               ?? doc.Layers.FirstOrDefault(l => string.Equals(l.Name, ten, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Không chọn đối tượng nào — lấy lớp đó làm hiện hành.</summary>
    private static KetQuaChonLop DatHienHanh(CommandContext ctx, Layer lop)
    {
        var doc = ctx.Document;
        // Choosing the layer that is already current is a silent no-op. This check runs before the
        // frozen check, so a current layer that is frozen is not rejected.
        if (lop.Id == doc.CurrentLayerId)
            return KetQuaChonLop.KhongDoi;

        // Lớp đang đóng băng thì không đặt làm hiện hành được.
        if (lop.IsFrozen)
        {
            ctx.Msg($"Lớp '{lop.Name}' đang đóng băng — không đặt làm lớp hiện hành được. Làm tan băng lớp trước.");
            return KetQuaChonLop.TuChoi;
        }

        doc.CurrentLayerId = lop.Id;
        // An off layer can become current, unlike a frozen one; the user is only warned.
        ctx.Msg(lop.IsOn
            ? $"Lớp hiện hành: {lop.Name}"
            : $"Lớp hiện hành: {lop.Name} (lớp đang tắt — nét vẽ mới sẽ không hiện cho tới khi bật lại).");
        return KetQuaChonLop.DatLopHienHanh;
    }

    /// <summary>Có đối tượng được chọn — đổi chúng sang lớp ấy, có Undo, bỏ những cái đang ở lớp khoá.</summary>
    private static KetQuaChonLop ChuyenSangLop(CommandContext ctx, IReadOnlyList<Entity> sel, Layer lop)
    {
        var doc = ctx.Document;

        var lopKhoa = doc.Layers.Where(l => l.IsLocked).Select(l => l.Id).ToHashSet();
        // Skipping goes by layer id. An entity on a locked layer is counted even if that layer is
        // the target.
        var boQua = sel.Count(e => lopKhoa.Contains(e.LayerId));
        if (boQua > 0)
            ctx.Msg($"{boQua} đối tượng nằm trên lớp đang khoá — giữ nguyên lớp cũ.");

        // Entities already on the target layer are left out. When nothing remains, the method
        // returns KhongDoi and no undo entry is pushed.
        var cantDoi = sel.Where(e => !lopKhoa.Contains(e.LayerId) && e.LayerId != lop.Id).ToList();
        if (cantDoi.Count == 0)
            return KetQuaChonLop.KhongDoi;

        // Each entity's old layer id is captured before anything changes, so undo returns every
        // entity to its own previous layer.
        var truoc = cantDoi.Select(e => (e, e.LayerId)).ToList();
        var anSau = !lop.IsVisible;                // lớp này đang tắt hoặc đóng băng
        foreach (var e in cantDoi)
        {
            e.LayerId = lop.Id;
            if (anSau)
                e.IsSelected = false;              // đối tượng không còn hiện, khỏi treo nét rời
        }

        // The target id is copied into a local, so redo does not depend on the Layer object.
        var idMoi = lop.Id;
        ctx.Undo.Push(new LambdaUndo("Đổi lớp",
            undo: () => { foreach (var (e, id) in truoc) e.LayerId = id; ctx.Redraw(); },
            redo: () => { foreach (var (e, _) in truoc) e.LayerId = idMoi; ctx.Redraw(); }));

        ctx.Msg(anSau
            ? $"{cantDoi.Count} đối tượng → lớp '{lop.Name}'. Lớp này đang {(lop.IsFrozen ? "đóng băng" : "tắt")} nên đối tượng không hiện nữa và đã được bỏ chọn."
            : $"{cantDoi.Count} đối tượng → lớp '{lop.Name}'.");
        ctx.Redraw();
        return KetQuaChonLop.ChuyenDoiTuong;
    }
}
