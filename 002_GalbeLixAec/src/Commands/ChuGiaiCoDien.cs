using System.Globalization;
using GalbeLix.Aec.Catalog;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Bảng chú giải cơ điện: bảng 4 cột "KÝ HIỆU/TÊN GỌI/ĐƠN VỊ/SỐ LƯỢNG", mỗi hàng có một hình mẫu ở cột
/// ký hiệu. Quét vùng chọn: khối ký hiệu có trong catalog cơ điện (đếm theo tên khối), tuyến dây (nhóm
/// theo số ruột) và tuyến ống (nhóm theo hệ). Mọi thực thể của bảng mang khóa <see cref="KhoaDanhDau"/>
/// để tìm lại bảng cũ.
/// </summary>
public static class ChuGiaiCoDien {
    /// <summary>
    /// Every entity the table creates carries this property key, so an old table can be found again
    /// and replaced.
    /// </summary>
    public const string KhoaDanhDau = "MEPLEGEND";
    /// <summary>Cao chữ dùng cho mọi dòng chữ trong bảng.</summary>
    public const double CaoChuMm = 250;
    /// <summary>Chiều cao một hàng.</summary>
    public const double CaoHangMm = 600;
    public const double RongCotKyHieuMm = 1_000;
    public const double RongHinhMm = 800;
    public const double CaoHinhMm = 450;
    public const string TieuDe = "CHÚ GIẢI CƠ ĐIỆN";
    /// <summary>Độ sâu lồng khối tối đa khi bung khối.</summary>
    private const int SauLongToiDa = 8;

    /// <summary>Các lớp cơ điện được đưa vào chú giải, theo thứ tự nhóm.</summary>
    public static readonly string[] NhomCoDien = ["ELEC", "PLUMB", "FIRE", "HVAC"];

    public static List<DongChuGiai> QuetDong(ProjectDocument doc, IEnumerable<Entity> vung,
        IEnumerable<SymbolBlockDto> danhMuc) {
        // Materialise the selection once, since it is enumerated for blocks, wire runs and pipe
        // runs.
        var tap = vung as IReadOnlyCollection<Entity> ?? vung.ToList();
        var lop = doc.Layers.ToDictionary(l => l.Id);
        // An entity whose layer is not in the document still counts as visible; only a known,
        // hidden layer excludes it.
        bool VisibleEnt(Entity e) => !lop.TryGetValue(e.LayerId, out var l) || l.IsVisible;

        // Only named catalog blocks on one of the MEP groups qualify. The lookup ignores case and
        // surrounding spaces, so "Den" and " DEN" count as the same symbol.
        var bd = danhMuc.Where(b => !string.IsNullOrWhiteSpace(b.Name)
            && Array.IndexOf(NhomCoDien, b.Layer) >= 0)
            .GroupBy(b => b.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase); // tên trùng → giữ khối đầu tiên

        var dong = new List<DongChuGiai>();
        var kyHieu = new List<(int nhom, DongChuGiai dong)>();
        foreach (var b in DemKhoi.ThayDuoc(doc, tap).Bang) {
            // Blocks with no count, or with names not in the filtered catalog, produce no row.
            if (b.So <= 0 || !bd.TryGetValue(b.Ten, out var khoi)) continue;
            var ten = string.IsNullOrWhiteSpace(khoi.Caption) ? b.Ten : khoi.Caption.Trim();
            kyHieu.Add((Array.IndexOf(NhomCoDien, khoi.Layer), new DongChuGiai(
                LoaiDongChuGiai.KyHieu, ten, "cái", b.So.ToString(CultureInfo.InvariantCulture), b.Ten)));
        }
        // Symbol rows are ordered by group position in NhomCoDien, then by display name. Wire rows
        // and then pipe rows follow.
        dong.AddRange(kyHieu.OrderBy(k => k.nhom).ThenBy(k => k.dong.Ten, DemKhoi.SapTen).Select(k => k.dong));

        // A run needs at least two path points to be counted.
        foreach (var g in tap.OfType<AecWireRun>().Where(t => t.Path.Count >= 2 && VisibleEnt(t))
            .GroupBy(t => Math.Max(0, t.ConductorCount)).OrderBy(g => g.Key)) {
            var ten = g.Key > 0 ? $"Tuyến dây {g.Key} ruột" : "Tuyến dây (chưa ghi số ruột)";
            dong.Add(new DongChuGiai(LoaiDongChuGiai.TuyenDay, ten, "m",
                Met(g.Sum(t => t.TotalRunLengthMm)), TenKhoi: null, SoRuot: g.Key));
        }
        foreach (var g in tap.OfType<AecPipeRun>().Where(t => t.Path.Count >= 2 && VisibleEnt(t))
            .GroupBy(t => t.SystemKind).OrderBy(g => g.Key)) {
            // The label comes from the first run in the group, and all runs in the group share a
            // SystemKind.
            var ten = "Ống " + g.First().SystemLabel;
            dong.Add(new DongChuGiai(LoaiDongChuGiai.TuyenOng, ten, "m",
                Met(g.Sum(t => t.TrueLengthMm)), null, He: g.Key));
        }
        return dong;

        // Non-finite or non-positive totals print as "0.00". For example, 12 500 mm prints as
        // "12.50".
        static string Met(double mm) => (double.IsFinite(mm) && mm > 0 ? mm / RongCotKyHieuMm : 0)
            .ToString("0.00", CultureInfo.InvariantCulture);
    }

    public static readonly string[] TieuDeCot = ["KÝ HIỆU", "TÊN GỌI", "ĐƠN VỊ", "SỐ LƯỢNG"];

    /// <summary>Đo bề rộng chữ ở cao chữ của bảng.</summary>
    internal static double DoRongChu(string s) => TextMetrics.DoBeRong(s, "", CaoChuMm);

    /// <summary>
    /// Every width includes 500 mm of padding. The symbol column is at least 1 000 mm and the name
    /// column at least 2 500 mm. The unit and quantity columns fit their widest header or value.
    /// </summary>
    public static double[] BeRongCot(IReadOnlyList<DongChuGiai> dong) {
        const double le = 500;
        return [
            Math.Max(RongCotKyHieuMm, DoRongChu(TieuDeCot[0]) + le),
            Math.Max(2_500, dong.Select(d => DoRongChu(d.Ten)).Append(DoRongChu(TieuDeCot[1])).Max() + le),
            Math.Max(DoRongChu(TieuDeCot[2]), dong.Select(d => DoRongChu(d.DonVi)).DefaultIfEmpty(0).Max()) + le,
            Math.Max(DoRongChu(TieuDeCot[3]), dong.Select(d => DoRongChu(d.SoLuong)).DefaultIfEmpty(0).Max()) + le,
        ];
    }

    /// <summary>Dựng bảng: lưới kẻ, tiêu đề, tiêu đề cột, mỗi hàng một hình mẫu và ba ô chữ; gắn lớp, tầng và khóa đánh dấu.</summary>
    public static List<Entity> Dung(ProjectDocument doc, IReadOnlyList<DongChuGiai> dong, Vec2 goc, Guid lopId, Guid tangId) {
        var cot = BeRongCot(dong);
        double X(int p) => goc.X + cot.Take(p).Sum();
        double Y(int q) => goc.Y - q * CaoHangMm;
        double bang = cot.Sum();
        // Data rows plus the title row and the header row. For example, 3 rows give 5 bands, 6
        // horizontal lines and a height of 3 000 mm.
        int sodim = dong.Count + 2;
        double cao = sodim * CaoHangMm;
        var ents = new List<Entity>();
        for (var q = 0; q <= sodim; q++) ents.Add(Net(new(goc.X, Y(q)), new(goc.X + bang, Y(q))));
        ents.Add(Net(new(goc.X, goc.Y), new(goc.X, goc.Y - cao)));
        ents.Add(Net(new(goc.X + bang, goc.Y), new(goc.X + bang, goc.Y - cao)));
        // Inner vertical lines start at the header row, so the title spans the full width without
        // dividers.
        for (var p = 1; p < cot.Length; p++) ents.Add(Net(new(X(p), Y(1)), new(X(p), Y(sodim))));
        ents.Add(Chu(new(goc.X + bang / 2, Y(0) - 300), TieuDe, TextJustify.Center, 300));
        for (var p = 0; p < cot.Length; p++)
            ents.Add(Chu(new(X(p) + cot[p] / 2, Y(1) - 300), TieuDeCot[p], TextJustify.Center));
        for (var i = 0; i < dong.Count; i++) {
            var d = dong[i];
            // 300 mm is half the row height, so the text sits at mid-row.
            double y = Y(i + 2) - 300;
            var tam = new Vec2(X(0) + cot[0] / 2, y);
            ents.AddRange(HinhMau(doc, d, tam));
            ents.Add(Chu(new(X(1) + CaoChuMm, y), d.Ten, TextJustify.Left));
            ents.Add(Chu(new(X(2) + cot[2] / 2, y), d.DonVi, TextJustify.Center));
            // Quantities are right-aligned against the table's right edge, inset by one text
            // height.
            ents.Add(Chu(new(X(4) - CaoChuMm, y), d.SoLuong, TextJustify.Right));
        }
        foreach (var e in ents) {
            e.LayerId = lopId;
            e.LevelId = tangId;
            // Only entities still at colour 0 are set to 256; colours already assigned are kept.
            if (e.ColorIndex == 0) e.ColorIndex = 256;
            e.Properties[KhoaDanhDau] = "1";
        }
        return ents;
    }

    static CadLine Net(Vec2 a, Vec2 b) => new() { Start = a, End = b };
    static CadText Chu(Vec2 p, string s, TextJustify canh, double cao = CaoChuMm) =>
        new() { Position = p, Content = s, Height = cao, Justify = canh, VerticalJustify = TextVerticalJustify.Middle };

    /// <summary>Hình mẫu của một hàng: đoạn tuyến dây/ống nằm ngang qua tâm, hoặc khối ký hiệu
    /// cùng tên thu vào ô.</summary>
    public static List<Entity> HinhMau(ProjectDocument doc, DongChuGiai d, Vec2 tam) {
        const double nua = RongHinhMm / 2;
        var trai = tam - new Vec2(nua, 0);
        var phai = tam + new Vec2(nua, 0);
        switch (d.Loai) {
            case LoaiDongChuGiai.TuyenDay: {
                var e = new AecWireRun { Path = [trai, phai], ConductorCount = d.SoRuot };
                return e.GetPlanSegments().Concat(e.GetConductorTicks(300)).Select(s => (Entity)Net(s.Item1, s.Item2)).ToList();
            }
            case LoaiDongChuGiai.TuyenOng: {
                var e = new AecPipeRun {
                    Path = [trai, phai], SystemKind = d.He,
                    DeclaredStartInvertMm = 0, DeclaredEndInvertMm = -10
                };
                return e.GetPlanSegments().Concat(e.GetFlowArrows(300)).Select(s => (Entity)Net(s.Item1, s.Item2)).ToList();
            }
            default:
                // Ký hiệu: dựng lại từ khối thiết kế cùng tên.
                return HinhKhoi(doc, d.TenKhoi, tam);
        }
    }

    /// <summary>Bung khối cùng tên (lồng tối đa <see cref="SauLongToiDa"/> cấp, bỏ chữ ATT của định nghĩa),
    /// rồi co giãn vào khung <see cref="RongHinhMm"/> × <see cref="CaoHinhMm"/> quanh tâm.</summary>
    public static List<Entity> HinhKhoi(ProjectDocument doc, string? tenKhoi, Vec2 tam) {
        var ra = new List<Entity>();
        if (tenKhoi is not null) Go(doc, tenKhoi, p => p, ra, 0, new(StringComparer.OrdinalIgnoreCase));
        // An unknown or empty block gives an empty figure.
        if (ra.Count == 0) return ra;
        double xa = double.MaxValue, ya = double.MaxValue, xb = double.MinValue, yb = double.MinValue;
        foreach (var e in ra)
            if (e.TryGetBounds(out var min, out var max) && double.IsFinite(min.X) && double.IsFinite(min.Y)
                && double.IsFinite(max.X) && double.IsFinite(max.Y)) {
                xa = Math.Min(xa, min.X);
                ya = Math.Min(ya, min.Y);
                xb = Math.Max(xb, max.X);
                yb = Math.Max(yb, max.Y);
            }
        // No entity has finite bounds, so nothing is drawn.
        if (xa > xb) return [];
        double w = xb - xa, h = yb - ya;
        // Use the smaller ratio so the figure keeps its proportions inside the 800 × 450 box. For
        // example, 2 000 × 500 gives min(0.4, 0.9) = 0.4.
        double scale = Math.Min(w > 1e-9 ? RongHinhMm / w : double.MaxValue,
                                h > 1e-9 ? CaoHinhMm / h : double.MaxValue);
        if (!double.IsFinite(scale) || scale <= 0) scale = 1;
        var tamCu = new Vec2((xa + xb) / 2, (ya + yb) / 2);
        // Recentre on the cell centre after scaling about the old bounding-box centre.
        foreach (var e in ra) e.Transform(p => tam + (p - tamCu) * scale);
        return ra;
    }

    static void Go(ProjectDocument doc, string ten, Func<Vec2, Vec2> raNgoai, List<Entity> ra, int sau,
        HashSet<string> dangMo) {
        // Stop past the depth limit, on an unknown block, or on a name already open higher in this
        // chain, which would otherwise recurse without end.
        if (sau > SauLongToiDa || !doc.Blocks.TryGetValue(ten, out var def) || !dangMo.Add(ten)) return;
        foreach (var e in def.Entities ?? []) {
            if (e is CadAttributeDef) continue; // ATT là nhãn, không phải hình
            if (e is CadBlockReference br) {
                // Compose transforms: map into the parent's space first, then apply all outer
                // transforms.
                Vec2 Chuyen(Vec2 p) {
                    var l = br.RaToaDoBanVe(p);
                    return raNgoai(l);
                }
                Go(doc, br.BlockName ?? "", Chuyen, ra, sau + 1, dangMo);
            } else {
                // Clone the entity so the block definition itself is never moved.
                var c = e.CloneEntity();
                c.Transform(raNgoai);
                ra.Add(c);
            }
        }
        // Release the name so sibling branches can still insert the same block.
        dangMo.Remove(ten);
    }

    /// <summary>Mọi thực thể model mang khóa đánh dấu của bảng.</summary>
    public static List<Entity> TimBangCu(ProjectDocument doc) =>
        doc.ModelEntities.Where(e => e.Properties.ContainsKey(KhoaDanhDau)).ToList();

    /// <summary>Góc trái trên của bảng cũ, lấy từ các đường kẻ (X nhỏ nhất, Y lớn nhất);
    /// null khi không có đường hợp lệ.</summary>
    public static Vec2? GocBangCu(IEnumerable<Entity> cu) {
        // Keep the smallest X and the largest Y separately; they may come from different lines.
        double x = double.MaxValue, y = double.MinValue;
        foreach (var l in cu.OfType<CadLine>())
        foreach (var p in new[] { l.Start, l.End })
            if (double.IsFinite(p.X) && double.IsFinite(p.Y)) {
                x = Math.Min(x, p.X);
                y = Math.Max(y, p.Y);
            }
        // x stays at MaxValue only when no finite line endpoint was found.
        return x == double.MaxValue ? null : new(x, y);
    }
}
