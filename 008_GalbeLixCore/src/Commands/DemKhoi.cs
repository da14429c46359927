using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>Đếm khối theo tên gốc (TenKhoiGoc), dùng chung cho các lệnh thống kê khối.</summary>
public static class DemKhoi
{
    /// <summary>So sánh tên lớp / khối / mã kiểu không phân biệt hoa thường.</summary>
    public static readonly StringComparer SapTen =
        StringComparer.Create(CultureInfo.InvariantCulture, CompareOptions.IgnoreCase);

    /// <summary>Tên gộp của khối: tên gốc (TenKhoiGoc) nếu có; ngược lại là tên hiển thị.</summary>
    public static string TenGop(ProjectDocument doc, string blockName)
    {
        // Computed before the lookup so that a null or unknown block name still yields a display
        // name; a non-blank TenKhoiGoc always wins and is trimmed.
        var tenNen = BCountCommand.DisplayBlockName(blockName);
        if (blockName != null && doc.Blocks.TryGetValue(blockName, out var def) &&
            !string.IsNullOrWhiteSpace(def.TenKhoiGoc))
            return def.TenKhoiGoc!.Trim();
        return tenNen;
    }

    /// <summary>Đếm các khối ở CẤP NGOÀI (không chui vào ruột khối).</summary>
    public static IReadOnlyList<DongDemKhoi> CapNgoai(ProjectDocument doc, IEnumerable<Entity> vat)
    {
        var layerTen = TenLopTheoId(doc);
        var gom = new Dictionary<string, (int So, SortedSet<string> Lops)>(StringComparer.OrdinalIgnoreCase);
        // Only top-level references are counted here, with no descent into block contents or
        // arrays, and each counts once.
        foreach (var b in BanChenCapNgoai(vat))
        {
            var ten = TenGop(doc, b.BlockName);
            // Names starting with '*' are left out of the table entirely.
            if (LaAnDanh(ten)) continue;
            Cong(gom, ten, 1, TenLop(layerTen, b.LayerId));
        }
        return RaBang(gom);
    }

    /// <summary>Các bản chèn khối ở cấp ngoài, kể cả bản chèn của hình tạo từ khối.</summary>
    private static IEnumerable<CadBlockReference> BanChenCapNgoai(IEnumerable<Entity> vat)
    {
        foreach (Entity e in vat)
        {
            if (e is CadBlockReference b) yield return b;
            else if (e is IHinhTuKhoi h && h.BanChenHinh() is { } hinh) yield return hinh;
        }
    }

    /// <summary>Phần thấy được trong Model space.</summary>
    public static KetQuaDemThay ThayDuocTrongMoHinh(ProjectDocument doc)
        => ThayDuoc(doc, doc.ModelEntities);

    /// <summary>Đếm GỘP phần thấy được của <paramref name="vat"/>, lồng vào ruột khối và mảng;
    /// khối trên lớp tắt đếm vào <see cref="KetQuaDemThay.BoViAn"/>.</summary>
    public static KetQuaDemThay ThayDuoc(ProjectDocument doc, IEnumerable<Entity> vat)
    {
        var lopThay = doc.Layers.ToDictionary(l => l.Id);
        var gom = new Dictionary<string, (int So, SortedSet<string> Lops)>(StringComparer.OrdinalIgnoreCase);
        var boViAn = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        DuyetThayDuoc(doc, vat,
            cong: (ten, boi, lopId) =>
            {
                // A layer id not found in the document gives an empty layer name, which Cong does
                // not add to the layer set.
                lopThay.TryGetValue(lopId, out var lop);
                Cong(gom, ten, boi, lop?.Name ?? "");
            },
            boAn: (ten, boi) => boViAn[ten] = boViAn.TryGetValue(ten, out var k) ? k + boi : boi);
        return new KetQuaDemThay(RaBang(gom), boViAn);
    }

    /// <summary>Đếm phần thấy được, phân tầng Lớp→Khối. Khối ẩn danh không vào bảng;
    /// khối trên lớp tắt được cộng vào <see cref="KetQuaDemTheoLop.BoViAn"/>.</summary>
    public static KetQuaDemTheoLop ThayDuocTheoLop(ProjectDocument doc, IEnumerable<Entity> vat)
    {
        var lopThay = doc.Layers.ToDictionary(l => l.Id);
        var gom = new Dictionary<string, (string Lop, string Khoi, int SoPhan)>(StringComparer.OrdinalIgnoreCase);
        int boViAn = 0;
        DuyetThayDuoc(doc, vat,
            cong: (ten, boi, lopId) =>
            {
                var tenLopHieu = lopThay.TryGetValue(lopId, out var p) ? p.Name : "";
                // The \x01 separator keeps layer and block names from running together into the
                // same key.
                var khoa = tenLopHieu + "\x01" + ten;
                gom[khoa] = gom.TryGetValue(khoa, out var d)
                    ? (d.Lop, d.Khoi, d.SoPhan + boi)
                    : (tenLopHieu, ten, boi);
            },
            boAn: (_, boi) => boViAn += boi);
        // Rows are ordered by layer and then by block name, both ignoring case; an empty layer
        // name sorts first.
        var rows = gom.Values.OrderBy(d => d.Lop, SapTen).ThenBy(d => d.Khoi, SapTen).ToList();
        return new KetQuaDemTheoLop(
            rows.Select(d => new DongDemTheoLop(d.Lop, d.Khoi, d.SoPhan)).ToList(), boViAn);
    }

    /// <summary>Duyệt các khối THẤY ĐƯỢC, lồng vào ruột khối và mảng (số lượng nhân theo hàng × cột).
    /// Đối tượng trong ruột khối trỏ lớp 0 hoặc không có lớp thì nhận lớp của khối cha.
    /// Khối trên lớp tắt không được duyệt tiếp; nếu không ẩn danh thì báo qua <paramref name="boAn"/>.
    /// Khối ẩn danh không được báo qua <paramref name="cong"/>.</summary>
    private static void DuyetThayDuoc(ProjectDocument doc, IEnumerable<Entity> vat,
        Action<string, int, Guid> cong, Action<string, int> boAn)
    {
        var lopThay = doc.Layers.ToDictionary(l => l.Id);
        // If the document has no layer named exactly "0", lop0 is null and only Guid.Empty is
        // inherited from the parent.
        var lop0 = doc.Layers.FirstOrDefault(l => l.Name == "0")?.Id;
        var dangMo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Lớp HIỆU LỰC của đối tượng trong ruột khối: nhận lớp cha khi trỏ lớp 0.
        Guid LopHieuLuc(Entity e, Guid? lopCha)
            => lopCha is { } p && (e.LayerId == Guid.Empty || e.LayerId == lop0) ? p : e.LayerId;
        // An unknown layer id counts as visible, so objects pointing at a missing layer are still
        // counted.
        bool Hien(Guid id) => !lopThay.TryGetValue(id, out var l) || l.IsVisible;

        void Duyet(IEnumerable<Entity> ds, int boi, Guid? lopCha)
        {
            foreach (Entity e in ds)
            {
                // A shape built from a block is treated as its block reference; anything else
                // falls through the switch and is not counted.
                Entity? x = (e as IHinhTuKhoi)?.BanChenHinh() ?? e;
                switch (x)
                {
                    case CadBlockReference b:
                    {
                        var l = LopHieuLuc(b, lopCha);
                        var ten = TenGop(doc, b.BlockName);
                        bool an = LaAnDanh(ten);
                        // A block on a hidden layer stops the descent here, so nothing inside it
                        // is counted either; anonymous names are dropped rather than reported as
                        // skipped.
                        if (!Hien(l)) { if (!an) boAn(ten, boi); break; }
                        if (!an) cong(ten, boi, l);
                        // dangMo holds the block names on the current descent path; a block that
                        // contains itself, directly or through others, is entered once and then
                        // ignored, which prevents endless recursion.
                        if (doc.Blocks.TryGetValue(b.BlockName ?? "", out var def)
                            && dangMo.Add(b.BlockName!))
                        {
                            Duyet(def.Entities ?? new List<Entity>(), boi, l);
                            // Removed on the way out so that the same block used again in a
                            // sibling branch is still expanded.
                            dangMo.Remove(b.BlockName!);
                        }
                        break;
                    }
                    case CadArray arr:
                    {
                        var l = LopHieuLuc(arr, lopCha);
                        if (Hien(l))
                        {
                            // Negative row or column counts clamp to zero. For example, 3 rows × 4
                            // columns inside a parent multiplier of 2 counts each source block 24
                            // times.
                            int n = Math.Max(0, arr.Rows) * Math.Max(0, arr.Cols);
                            if (n > 0) Duyet(arr.SourceEntities ?? new List<Entity>(), boi * n, l);
                        }
                        break;
                    }
                }
            }
        }

        Duyet(vat, 1, null);
    }

    /// <summary>
    /// Throws if ten is null; TenGop returns a trimmed TenKhoiGoc or whatever DisplayBlockName
    /// gives.
    /// </summary>
    public static bool LaAnDanh(string ten) => ten.StartsWith('*');

    public static IReadOnlyList<string> TenTrongTapChon(ProjectDocument doc, IEnumerable<Entity> vat)
        => BanChenCapNgoai(vat).Select(b => TenGop(doc, b.BlockName))
                               .Where(t => !LaAnDanh(t))
                               .Distinct(StringComparer.OrdinalIgnoreCase)
                               .OrderBy(t => t, SapTen).ToList();

    public static void InBang(CommandContext ctx, IEnumerable<DongDemKhoi> bang)
    {
        foreach (var d in bang)
            ctx.Msg($"  {d.Ten}: {d.So.ToString(CultureInfo.InvariantCulture)}");
    }

    private static Dictionary<Guid, string> TenLopTheoId(ProjectDocument doc)
    {
        var map = new Dictionary<Guid, string>();
        foreach (Layer l in doc.Layers) map[l.Id] = l.Name;
        return map;
    }

    private static string TenLop(Dictionary<Guid, string> map, Guid id)
        => map.TryGetValue(id, out var t) ? t : "";

    private static void Cong(Dictionary<string, (int So, SortedSet<string> Lops)> gom,
                             string ten, int so, string lop)
    {
        // A new name starts at zero with a case-insensitive sorted layer set; the set is shared by
        // reference, so only the count needs writing back.
        if (!gom.TryGetValue(ten, out var d)) d = (0, new SortedSet<string>(SapTen));
        if (!string.IsNullOrEmpty(lop)) d.Lops.Add(lop);
        gom[ten] = (d.So + so, d.Lops);
    }

    private static IReadOnlyList<DongDemKhoi> RaBang(
        Dictionary<string, (int So, SortedSet<string> Lops)> gom)
        => gom.OrderBy(kv => kv.Key, SapTen)
              .Select(kv => new DongDemKhoi(kv.Key, kv.Value.So, kv.Value.Lops.ToList()))
              .ToList();

    /// <summary>Kết quả đếm gộp: bảng theo tên khối và số khối bỏ qua vì nằm trên lớp tắt.</summary>
    public sealed record KetQuaDemThay(
        IReadOnlyList<DongDemKhoi> Bang,
        IReadOnlyDictionary<string, int> BoViAn);

    /// <summary>Kết quả đếm theo lớp: bảng Lớp→Khối và tổng số khối bỏ qua vì nằm trên lớp tắt.</summary>
    public sealed record KetQuaDemTheoLop(
        IReadOnlyList<DongDemTheoLop> Bang,
        int BoViAn);
}
