using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>Lưới «Kiểu nét»: đổi kiểu nét của các đối tượng đang chọn (có hoàn lại) hoặc của một lớp;
/// kiểm tra tên đã có trong kho (ByLayer/ByBlock chỉ dùng cho đối tượng, không dùng cho lớp);
/// và tìm tên kiểu nét chung của nhóm chọn.</summary>
public static class KieuNetTuDanhSach
{
    /// <summary>Độ dài tên tối đa của một kiểu nét.</summary>
    public const int DoDaiTenToiDa = 255;

    /// <summary>Tên sentinel cho ByBlock.</summary>
    public const string ByBlockName = "ByBlock";

    /// <summary>Toàn bộ tên đưa vào lưới: [ByLayer, ByBlock,] Continuous rồi mọi kiểu trong kho rồi mọi kiểu mặc định,
    /// khử trùng không phân biệt hoa/thường. <paramref name="coTheoLop"/>=false khi danh sách gắn vào một lớp.</summary>
    public static IReadOnlyList<string> DanhSach(ProjectDocument doc, bool coTheoLop)
    {
        // Defaults are loaded before reading, so the list also holds entries the drawing table
        // only gets here.
        var thuVien = doc.Linetypes;
        thuVien.EnsureDefaults();

        var ds = new List<string>();
        // Deduplication ignores case and the first spelling added wins, so the order of the Them
        // calls decides which casing the grid shows.
        var daCo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Them(string ten)
        {
            if (daCo.Add(ten)) ds.Add(ten);
        }

        // ByLayer and ByBlock lead the list only for objects; a layer list must not offer them.
        if (coTheoLop)
        {
            Them("ByLayer");
            Them(ByBlockName);
        }
        // Lấy "Continuous" đúng chữ hoa/thường như trong kho (nếu có).
        Them(thuVien.Types.Keys.FirstOrDefault(k => k.Equals("Continuous", StringComparison.OrdinalIgnoreCase)) ?? "Continuous");
        // Drawing-table names come before catalog names, so a catalog entry that differs only in
        // case from a table entry is dropped and the drawing's spelling stays.
        foreach (var ten in thuVien.Names()) Them(ten);
        foreach (var ten in LinetypeCatalog.Names) Them(ten);
        return ds;
    }

    /// <summary>Kiểm tra ô «Kiểu nét»: ByLayer/ByBlock (chỉ trên đối tượng, <paramref name="choPhepTheoLop"/>) hoặc
    /// một tên có trong kho. Tên trong kho được nâng chữ theo kho.</summary>
    public static bool ChuanHoa(ProjectDocument doc, string? ten, bool choPhepTheoLop, out string tenChuan, out string loi)
    {
        tenChuan = "";
        loi = "";
        // Null is handled like an empty entry, and the length limit is checked after trimming.
        var t = (ten ?? "").Trim();
        if (t.Length == 0)
        {
            loi = "Kiểu nét: chưa có tên.";
            return false;
        }
        if (t.Length > DoDaiTenToiDa)
        {
            loi = $"Kiểu nét: tên dài quá {DoDaiTenToiDa} ký tự.";
            return false;
        }

        // ByLayer and ByBlock are recognised before any table lookup, so they are never resolved
        // as table entries, and they come back in their fixed spelling whatever case was typed.
        bool byLayer = LinetypeLibrary.LaByLayer(t);
        if (byLayer || t.Equals(ByBlockName, StringComparison.OrdinalIgnoreCase))
        {
            if (!choPhepTheoLop)
            {
                loi = "Kiểu nét của lớp phải là một kiểu cụ thể — ByLayer/ByBlock chỉ dùng cho đối tượng.";
                return false;
            }
            tenChuan = byLayer ? "ByLayer" : ByBlockName;
            return true;
        }

        var thuVien = doc.Linetypes;
        thuVien.EnsureDefaults();
        // The match ignores case; tenChuan then takes the spelling stored in the drawing, not the
        // spelling typed.
        var coTrongKho = thuVien.Types.Keys.FirstOrDefault(k => k.Equals(t, StringComparison.OrdinalIgnoreCase));
        if (coTrongKho is not null)
        {
            thuVien.NangChoGiuTenLenTuKho(coTrongKho, out var ten2);
            tenChuan = ten2;
            return true;
        }
        // When the name is only in the built-in catalog, validating it also adds it to the
        // drawing's table. Even a call that only checks a name therefore changes the document.
        if (LinetypeCatalog.TryGet(t, out var muc))
        {
            thuVien.Types[muc.Name] = muc; // đưa kiểu xây sẵn vào bảng của bản vẽ
            tenChuan = muc.Name;
            return true;
        }
        loi = "Không có kiểu nét '" + t + "' — nạp bằng lệnh LINETYPE (tuỳ chọn L) hoặc tạo bằng tuỳ chọn C.";
        return false;
    }

    /// <summary>Đổi kiểu nét của <paramref name="sel"/> thành <paramref name="ten"/> (hoàn lại).
    /// Đối tượng đã đúng kiểu thì bỏ qua; trả true nếu có đổi.</summary>
    public static bool DoiChoDoiTuong(CommandContext ctx, IReadOnlyList<Entity> sel, string? ten)
    {
        if (sel.Count == 0)
        {
            ctx.Msg("Kiểu nét: chưa chọn đối tượng nào.");
            return false;
        }
        if (!ChuanHoa(ctx.Document, ten, choPhepTheoLop: true, out var chuan, out var loi))
        {
            ctx.Msg(loi);
            return false;
        }

        // The comparison ignores case, so an object whose name differs only in case counts as
        // already set and is left untouched.
        var lamBien = sel.Where(e => !StringComparer.OrdinalIgnoreCase.Equals(e.LinetypeName, chuan)).ToList();
        if (lamBien.Count == 0) return false;

        // Old names are captured per object before any assignment; undo restores each object's own
        // previous value, not one shared value.
        var truoc = lamBien.Select(e => (e, e.LinetypeName)).ToList();
        // The change is applied first and then pushed; redo writes the same normalised name.
        foreach (var e in lamBien) e.LinetypeName = chuan;
        ctx.Undo.Push(new LambdaUndo("Kiểu nét",
            () => { foreach (var (e, cu) in truoc) e.LinetypeName = cu; ctx.Redraw(); },
            () => { foreach (var (e, _) in truoc) e.LinetypeName = chuan; ctx.Redraw(); }));
        ctx.Msg($"Kiểu nét: {lamBien.Count} đối tượng → {chuan}.");
        ctx.Redraw();
        return true;
    }

    /// <summary>Đổi kiểu nét của một lớp thành <paramref name="ten"/> (hoàn lại). Trả true nếu có đổi.</summary>
    public static bool DoiChoLop(ProjectDocument doc, UndoStack? undo, Layer lop, string? ten, Action<string>? baoTin = null)
    {
        if (!ChuanHoa(doc, ten, choPhepTheoLop: false, out var chuan, out var loi))
        {
            baoTin?.Invoke(loi);
            return false;
        }
        // A difference only in case is not a change, so no undo entry is pushed.
        if (string.Equals(lop.Linetype, chuan, StringComparison.OrdinalIgnoreCase)) return false;

        var cu = lop.Linetype;
        lop.Linetype = chuan;
        // undo may be null. The layer still changes, but nothing can be undone.
        undo?.Push(new LambdaUndo("Kiểu nét lớp",
            () => lop.Linetype = cu,
            () => lop.Linetype = chuan));
        baoTin?.Invoke($"Lớp '{lop.Name}': kiểu nét {chuan}.");
        return true;
    }

    public static string? KieuNetChung(IReadOnlyList<Entity> sel) => KieuNetChungTheoTen(sel.Select(e => e.LinetypeName));

    /// <summary>Tên kiểu nét chung (OrdinalIgnoreCase) của dãy; null nếu chọn trống hoặc có nhiều kiểu.
    /// ByLayer/ByBlock trả về tên chuẩn của nó.</summary>
    public static string? KieuNetChungTheoTen(IEnumerable<string> tenKieu)
    {
        // Null names count as empty strings. The sequence is materialised so it is enumerated only
        // once.
        var theoLop = tenKieu.Select(t => t ?? "").ToList();
        if (theoLop.Count == 0) return null;
        var dau = theoLop[0];
        // If all names agree ignoring case, the first element's spelling is returned, except that
        // ByLayer and ByBlock are returned in their fixed form.
        if (theoLop.Any(t => !string.Equals(t, dau, StringComparison.OrdinalIgnoreCase))) return null;
        if (LinetypeLibrary.LaByLayer(dau)) return "ByLayer";
        if (string.Equals(dau, ByBlockName, StringComparison.OrdinalIgnoreCase)) return ByBlockName;
        return dau;
    }
}
