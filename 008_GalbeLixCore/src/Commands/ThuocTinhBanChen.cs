using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Một thuộc tính của bản chèn như người dùng thấy trên bản vẽ: cao chữ đã nhân tỉ lệ, góc đã cộng góc xoay bản chèn.
/// </summary>
public sealed record DongThuocTinh(string Tag, string Prompt, string GiaTri, bool Hang, bool An, bool NhieuDong,
    double CaoChu, double GocDo, string KieuChu, TextJustify CanLe);

/// <summary>
/// Một thay đổi cho một thuộc tính. Trường nào <c>null</c> = giữ nguyên.
/// </summary>
public sealed class SuaMotThuocTinh
{
    public required string Tag { get; init; }
    public string? GiaTri { get; init; }
    public double? CaoChu { get; init; }
    /// <summary>Độ, theo góc hiển thị trên bản vẽ (đã cộng góc xoay bản chèn).</summary>
    public double? GocDo { get; init; }
    public string? KieuChu { get; init; }
    public TextJustify? CanLe { get; init; }
}

public static class ThuocTinhBanChen
{
    private const double SaiSo = 1e-9;

    /// <summary>Bản chèn có giá trị thuộc tính, hoặc khối của nó có thuộc tính không phải hằng.</summary>
    public static bool CoThuocTinhSuaDuoc(ProjectDocument doc, CadBlockReference br)
    {
        if (br.AttributeValues.Count > 0) return true;
        return doc != null
            && doc.Blocks.TryGetValue(br.BlockName, out var blk)
            && blk.Entities.OfType<CadAttributeDef>().Any(a => !a.Constant && !string.IsNullOrWhiteSpace(a.Tag));
    }

    /// <summary>
    /// Danh sách thuộc tính của một bản chèn. Cao chữ và góc xoay trả về như người dùng thấy trên bản vẽ
    /// (nhân tỉ lệ bản chèn, cộng góc xoay bản chèn).
    /// </summary>
    public static IReadOnlyList<DongThuocTinh> DocDanhSach(ProjectDocument? doc, CadBlockReference br)
    {
        var ketQua = new List<DongThuocTinh>();
        var daCo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        double tiLe = TiLe(br);
        double xoayBanChen = br.RotationRad * 180.0 / Math.PI;
        if (doc != null && doc.Blocks.TryGetValue(br.BlockName, out var blk))
            foreach (var ad in blk.Entities.OfType<CadAttributeDef>())
            {
                // Blank tags are skipped. If two definitions share a tag, ignoring case, only the
                // first is kept.
                if (string.IsNullOrWhiteSpace(ad.Tag) || !daCo.Add(ad.Tag)) continue;
                var hien = ad.Constant ? ad : br.ThuocTinhTheoBanChen(ad);
                ketQua.Add(new DongThuocTinh(ad.Tag, ad.Prompt ?? "",
                    ad.Constant ? (ad.DefaultValue ?? "")
                                : (br.AttributeValues.TryGetValue(ad.Tag, out var v) ? v : (ad.DefaultValue ?? "")),
                    ad.Constant, hien.Invisible, ad.MultipleLines,
                    hien.Height * tiLe, ChuanGoc(hien.RotationDeg + xoayBanChen),
                    hien.StyleName ?? "", hien.Justify));
            }
        // giá trị không còn định nghĩa trong khối vẫn được liệt kê
        foreach (var (Tag, v) in br.AttributeValues)
        {
            if (!daCo.Add(Tag)) continue;
            br.AttributeOverrides.TryGetValue(Tag, out var ghiDe);
            // Without an override, the height defaults to 250 and the angle to the insert rotation
            // alone.
            ketQua.Add(new DongThuocTinh(Tag, "", v, false, ghiDe?.Invisible ?? false, v.Contains('\n'),
                (ghiDe?.Height ?? 250) * tiLe, ChuanGoc((ghiDe?.RotationDeg ?? 0) + xoayBanChen),
                ghiDe?.StyleName ?? "", ghiDe?.Justify ?? default));
        }
        return ketQua;
    }

    /// <summary>
    /// Đối tượng nằm trên lớp đang khoá; <paramref name="tenLop"/> nhận tên lớp (rỗng nếu không tìm thấy lớp).
    /// </summary>
    public static bool NamTrenLopKhoa(ProjectDocument doc, Entity e, out string tenLop)
    {
        var l = doc.Layers.FirstOrDefault(l => l.Id == e.LayerId);
        tenLop = l?.Name ?? "";
        return l != null && l.IsLocked;
    }

    /// <returns>Số thuộc tính đổi thực tế; 0 = không ghi undo; -1 = bản chèn nằm trên lớp khoá.</returns>
    public static int ApDung(CommandContext ctx, CadBlockReference br, IReadOnlyList<SuaMotThuocTinh> thayDoi, string tenLenh = "EATTEDIT")
    {
        var doc = ctx.Document;
        // Checked before any edit, so a locked layer returns -1 with nothing touched.
        if (NamTrenLopKhoa(doc, br, out var tenLop))
        {
            ctx.Msg($"{tenLenh}: bản chèn '{br.BlockName}' nằm trên lớp '{tenLop}' đang khoá — mở khoá lớp rồi sửa lại.");
            return -1;
        }
        // Tags from DocDanhSach are unique ignoring case, so ToDictionary cannot hit a duplicate
        // key.
        var hien = DocDanhSach(doc, br).ToDictionary(d => d.Tag, StringComparer.OrdinalIgnoreCase);
        double tiLe = TiLe(br);
        double xoayBanChen = br.RotationRad * 180.0 / Math.PI;
        var truoc = br.CloneEntity();
        int n = 0;
        foreach (var sua in thayDoi)
        {
            // Tags not in the listing are silently ignored.
            if (!hien.TryGetValue(sua.Tag, out var dong) || dong.Hang) continue; // thuộc tính hằng không sửa
            bool co = false;
            if (sua.GiaTri is string g && !string.Equals(g, dong.GiaTri, StringComparison.Ordinal))
            {
                br.AttributeValues[dong.Tag] = g;
                co = true;
            }
            else if (sua.GiaTri != null && !br.AttributeValues.ContainsKey(dong.Tag))
                // giá trị trùng mặc định nhưng chưa có trên bản chèn: ghi vào, không tính là đổi
                br.AttributeValues[dong.Tag] = sua.GiaTri;
            // The override is created only when some property really changes, so unchanged
            // attributes gain no empty entry.
            var ghiDe = () =>
            {
                if (!br.AttributeOverrides.TryGetValue(dong.Tag, out var gd))
                    br.AttributeOverrides[dong.Tag] = gd = new AttributeOverride();
                return gd;
            };
            // The tolerance grows with the value; for a height of 1000 it is 1e-6. Zero, negative
            // and non-finite heights are ignored.
            if (sua.CaoChu is double cc && double.IsFinite(cc) && cc > 0 && Math.Abs(cc - dong.CaoChu) > SaiSo * Math.Max(1, cc))
            {
                // The stored height is in insert units because reading multiplies by the scale; at
                // scale 2, entering 500 stores 250 and reads back as 500.
                ghiDe().Height = cc / tiLe;
                co = true;
            }
            // The difference is wrapped into (-180,180], so 359.9999999° against 0° counts as no
            // change.
            if (sua.GocDo is double go && double.IsFinite(go) && Math.Abs(ChuanGocLech(go - dong.GocDo)) > 1e-7)
            {
                // With the insert rotated 30°, entering 10° stores 340°.
                ghiDe().RotationDeg = ChuanGoc(go - xoayBanChen); // ghi theo hệ bản chèn — khi đọc sẽ cộng lại góc xoay bản chèn
                co = true;
            }
            if (sua.KieuChu is string ks && !string.Equals(ks, dong.KieuChu, StringComparison.OrdinalIgnoreCase))
            {
                ghiDe().StyleName = ks; // kể cả chuỗi rỗng
                co = true;
            }
            if (sua.CanLe is TextJustify cl && cl != dong.CanLe)
            {
                ghiDe().Justify = cl;
                co = true;
            }
            if (co) n++;
        }
        if (n == 0)
        {
            br.ApplyGeometryFrom(truoc); // khôi phục các giá trị đã ghi mà không tính là đổi
            ctx.Msg(tenLenh + ": không có thuộc tính nào đổi.");
            return 0;
        }
        var sau = br.CloneEntity();
        ctx.Undo.BeginGroup();
        try { ctx.PushGeometryUndo(br, truoc, sau, tenLenh); } finally { ctx.Undo.EndGroup(tenLenh); }
        ctx.Redraw();
        ctx.Msg($"{tenLenh}: đã sửa {n} thuộc tính của bản chèn '{br.BlockName}'.");
        return n;
    }

    private static double TiLe(CadBlockReference br) { double s = Math.Abs(br.Scale); return s < 1e-12 ? 1 : s; }
    /// <summary>
    /// Maps any angle into [0,360), so -30 becomes 330. A result a hair below 360 snaps to 0.
    /// </summary>
    private static double ChuanGoc(double deg) { deg %= 360; if (deg < 0) deg += 360; return Math.Abs(deg - 360) < SaiSo ? 0 : deg; }
    private static double ChuanGocLech(double deg) { deg = ChuanGoc(deg); return deg > 180 ? deg - 360 : deg; } // đưa độ lệch về (-180,180]
}
