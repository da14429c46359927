using System.Globalization;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>
/// Bộ áp tham số khối động: từ định nghĩa khối và giá trị tham số của một bản chèn, dựng ruột khối
/// (toạ độ khối) sau khi áp bảng tra, trạng thái hiển thị và các hành động (dời, kéo giãn, co, xoay,
/// lật, mảng, kéo cực); cùng các phép tính tay cầm mà canvas và lệnh dùng.
/// Hình trong định nghĩa ứng với vị trí tay cầm đã khai (HandlePoint); giá trị đang dùng lệch bao nhiêu
/// so với vị trí đó thì hành động dời / co bấy nhiêu. Hành động không chọn vật nào áp cho cả khối.
/// </summary>
public static class KhoiDong
{
    private const double Nho = 1e-9;

    // ── Đọc giá trị ─────────────────────────────────────────────────────────────────────────────

    private static bool DocSo(string? s, out double v)
    {
        s = (s ?? "").Trim();
        v = 0;
        return s.Length > 0
            && (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                || double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
            && double.IsFinite(v);
    }

    private static bool DocHai(string? s, out double a, out double b)
    {
        a = b = 0;
        s = (s ?? "").Trim();
        int i = s.IndexOfAny(new[] { ';', '<' });
        return i > 0 && i < s.Length - 1 && DocSo(s[..i], out a) && DocSo(s[(i + 1)..], out b);
    }

    /// <summary>Đọc điểm dạng "ngang;dọc".</summary>
    public static bool TryDocDiem(string? s, out Vec2 diem)
    {
        diem = default;
        if (!DocHai(s, out var x, out var y)) return false;
        diem = new Vec2(x, y);
        return true;
    }

    private static string Ghi(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    private static BlockParameter? Tim(BlockDefinition def, string? ten)
        => string.IsNullOrWhiteSpace(ten) ? null
            : def.Parameters.FirstOrDefault(p => string.Equals(p.Name?.Normalize(), ten.Normalize(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Giá trị đang dùng: của bản chèn nếu có, không thì mặc định.</summary>
    private static string? GiaTri(CadBlockReference chen, BlockParameter p)
        => chen.ParameterValues.TryGetValue(p.Name, out var v) && !string.IsNullOrWhiteSpace(v) ? v : p.DefaultValue;

    private static bool Lat(string? s) => (s ?? "").Trim().ToUpperInvariant() is "1" or "TRUE" or "CO" or "CÓ" or "C";

    // ── Giá trị hiện tại từng loại tham số ─────────────────────────────────────────────────────

    /// <summary>Khoảng cách đang dùng (đã chặn); không đọc được thì độ dài gốc–tay cầm.</summary>
    public static double KhoangCachHienTai(CadBlockReference chen, BlockParameter ts)
    {
        double goc = Vec2.Distance(ts.BasePoint, ts.HandlePoint);
        return ts.ChanKhoangCach(DocSo(GiaTri(chen, ts), out var v) ? v : goc);
    }

    /// <summary>Giá trị cực đang dùng (khoảng cách, góc độ); không đọc được thì theo gốc–tay cầm.</summary>
    public static (double KhoangCach, double GocDo) CucHienTai(CadBlockReference chen, BlockParameter ts)
    {
        if (DocHai(GiaTri(chen, ts), out var d, out var g)) return ts.ChanCuc(d, g);
        var v = ts.HandlePoint - ts.BasePoint;
        return (v.Length, v.Angle * 180.0 / Math.PI);
    }

    /// <summary>Điểm cách <paramref name="goc"/> một khoảng theo góc (độ).</summary>
    public static Vec2 DiemCuc(Vec2 goc, double khoangCach, double gocDo)
    {
        double r = gocDo * Math.PI / 180.0;
        return goc + new Vec2(Math.Cos(r), Math.Sin(r)) * khoangCach;
    }

    public static double ChanKhoangCach(BlockParameter ts, double v) => ts.ChanKhoangCach(v);

    public static (double KhoangCach, double GocDo) ChanCuc(BlockParameter ts, double khoangCach, double gocDo)
        => ts.ChanCuc(khoangCach, gocDo);

    /// <summary>Góc xoay đang dùng so với mặc định (độ) của tham số xoay.</summary>
    public static double GocXoayDangDung(CadBlockReference chen, BlockParameter ts)
    {
        double macDinh = DocSo(ts.DefaultValue, out var m) ? m : 0;
        return DocSo(GiaTri(chen, ts), out var v) ? v - macDinh : 0;
    }

    /// <summary>Tay cầm của tham số điểm / XY theo giá trị đang dùng (toạ độ khối); null với loại khác.</summary>
    public static Vec2? TayCamHaiChieu(CadBlockReference chen, BlockParameter ts)
    {
        if (ts.Kind == BlockParamKind.Point)
            return TryDocDiem(GiaTri(chen, ts), out var p) ? p : ts.HandlePoint;
        if (ts.Kind != BlockParamKind.Xy) return null;
        var xy = XyHienTai(chen, ts);
        var (sx, sy) = DauXy(ts);
        return ts.BasePoint + new Vec2(sx * xy.X, sy * xy.Y);
    }

    /// <summary>Giá trị ghi từ tay cầm hai chiều kéo tới <paramref name="diem"/> (toạ độ khối, đã bỏ xoay).</summary>
    public static string? GiaTriTuTayCamHaiChieu(BlockParameter ts, Vec2 diem)
    {
        if (!double.IsFinite(diem.X) || !double.IsFinite(diem.Y)) return null;
        if (ts.Kind == BlockParamKind.Point) return Ghi(diem.X) + ";" + Ghi(diem.Y);
        if (ts.Kind != BlockParamKind.Xy) return null;
        var (sx, sy) = DauXy(ts);
        var d = diem - ts.BasePoint;
        double h = ts.ChanKhoangCach(Math.Max(0, d.X * sx));
        double v = Math.Max(0, d.Y * sy);
        return Ghi(h) + ";" + Ghi(v);
    }

    /// <summary>Giá trị XY đang dùng (X = ngang, Y = dọc) — độ lệch tuyệt đối; không đọc được thì theo gốc–tay cầm.</summary>
    public static Vec2 XyHienTai(CadBlockReference chen, BlockParameter ts)
        => DocHai(GiaTri(chen, ts), out var h, out var v)
            ? new Vec2(h, v)
            : new Vec2(Math.Abs(ts.HandlePoint.X - ts.BasePoint.X), Math.Abs(ts.HandlePoint.Y - ts.BasePoint.Y));

    private static (double, double) DauXy(BlockParameter ts)
        => (ts.HandlePoint.X < ts.BasePoint.X ? -1 : 1, ts.HandlePoint.Y < ts.BasePoint.Y ? -1 : 1);

    // ── Bảng tra, xoay cả khối, trục lật ───────────────────────────────────────────────────────

    /// <summary>
    /// Bản chèn hiệu lực: bản sao có giá trị tham số sau khi áp các bảng tra (hàng đang chọn ghi giá trị
    /// của nó cho các tham số nó nêu). Khối không có bảng tra thì trả chính bản chèn.
    /// </summary>
    public static CadBlockReference ChenHieuLuc(this BlockDefinition def, CadBlockReference chen)
    {
        var bangTra = def.Parameters.Where(p => p.Kind == BlockParamKind.Lookup && p.LookupRows is { Count: > 0 }).ToList();
        if (bangTra.Count == 0) return chen;
        var ban = (CadBlockReference)chen.CloneEntity();
        ban.Id = chen.Id;
        foreach (var bt in bangTra)
        {
            var nhan = GiaTri(chen, bt);
            var hang = bt.LookupRows!.FirstOrDefault(h => string.Equals(h.Label, nhan?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (hang?.Values is null) continue;
            foreach (var (ten, v) in hang.Values)
                if (Tim(def, ten) is { } p && p.Kind != BlockParamKind.Lookup) ban.ParameterValues[p.Name] = v;
        }
        return ban;
    }

    /// <summary>Các phép xoay cả khối (hành động xoay không chọn vật): (tâm, góc rad).</summary>
    private static IEnumerable<(Vec2 Tam, double Goc)> XoayCaKhoi(BlockDefinition def, CadBlockReference chen)
    {
        foreach (var a in def.Actions)
            if (a.Kind == BlockActionKind.Rotate && (a.TargetIds?.Count ?? 0) == 0
                && Tim(def, a.ParameterName) is { Kind: BlockParamKind.Rotation } p)
                yield return (p.BasePoint, GocXoayDangDung(chen, p) * Math.PI / 180.0);
    }

    /// <summary>Đưa điểm (toạ độ khối) theo các phép xoay cả khối.</summary>
    public static Vec2 QuaXoay(BlockDefinition def, CadBlockReference chen, Vec2 p)
    {
        foreach (var (tam, goc) in XoayCaKhoi(def, chen)) p = tam + (p - tam).Rotate(goc);
        return p;
    }

    /// <summary>Ngược của <see cref="QuaXoay"/>.</summary>
    public static Vec2 BoXoay(BlockDefinition def, CadBlockReference chen, Vec2 p)
    {
        foreach (var (tam, goc) in XoayCaKhoi(def, chen).Reverse()) p = tam + (p - tam).Rotate(-goc);
        return p;
    }

    /// <summary>Gốc trục lật của tham số lật sau khi các hành động khai "dời trục lật" của nó đã dời.</summary>
    public static Vec2 TrucLatDaDoi(BlockDefinition def, CadBlockReference chen, BlockParameter ts)
    {
        var goc = ts.BasePoint;
        foreach (var a in def.Actions)
            if (string.Equals(a.MovesFlipAxisOf, ts.Name, StringComparison.OrdinalIgnoreCase) && Tim(def, a.ParameterName) is { } p)
                goc += DoDoi(chen, p, a);
        return goc;
    }

    /// <summary>Độ dời của hành động theo giá trị đang dùng của tham số (so với vị trí tay cầm đã khai).</summary>
    private static Vec2 DoDoi(CadBlockReference chen, BlockParameter p, BlockAction a)
    {
        switch (p.Kind)
        {
            case BlockParamKind.Point:
            {
                var d = (TayCamHaiChieu(chen, p) ?? p.HandlePoint) - p.HandlePoint;
                var m = a.XyMultiplier ?? new Vec2(1, 1);
                return new Vec2(d.X * m.X, d.Y * m.Y);
            }
            case BlockParamKind.Xy:
            {
                var xy = XyHienTai(chen, p);
                var (sx, sy) = DauXy(p);
                var m = a.XyMultiplier ?? new Vec2(1, 1);
                return new Vec2(sx * (xy.X - Math.Abs(p.HandlePoint.X - p.BasePoint.X)) * m.X,
                                sy * (xy.Y - Math.Abs(p.HandlePoint.Y - p.BasePoint.Y)) * m.Y);
            }
            case BlockParamKind.Polar:
            {
                var (d, g) = CucHienTai(chen, p);
                return (DiemCuc(p.BasePoint, d, g) - p.HandlePoint) * a.DistanceMultiplier;
            }
            case BlockParamKind.Distance:
            {
                double thay = KhoangCachHienTai(chen, p) - Vec2.Distance(p.BasePoint, p.HandlePoint);
                var huong = a.Direction.Length > Nho ? a.Direction.Normalized() : (p.HandlePoint - p.BasePoint).Normalized();
                if (Math.Abs(a.AngleOffset) > 0 && double.IsFinite(a.AngleOffset)) huong = huong.Rotate(a.AngleOffset * Math.PI / 180.0);
                return huong * (thay * a.DistanceMultiplier);
            }
            default:
                return Vec2.Zero;
        }
    }

    // ── Dựng ruột khối ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Ruột khối (toạ độ khối) của bản chèn. Khối tĩnh: chính các vật của định nghĩa (người gọi tự sao);
    /// khối động: bản sao giữ Id, đã áp trạng thái hiển thị và hành động.
    /// </summary>
    public static IEnumerable<Entity> ApThamSo(BlockDefinition def, CadBlockReference chen)
    {
        if (!def.LaKhoiDong) return def.Entities;
        chen = def.ChenHieuLuc(chen);
        var goc = def.Entities.ToDictionary(e => e.Id, e => e);
        var ket = Entity.CloneSet(def.Entities, e => e.Id);

        // Trạng thái hiển thị: vật có tên trong một trạng thái nào đó chỉ hiện ở trạng thái đó.
        if (def.VisibilityStates.Count > 0 && def.Parameters.FirstOrDefault(p => p.Kind == BlockParamKind.Visibility) is { } ht)
        {
            var ten = GiaTri(chen, ht);
            var trang = def.VisibilityStates.FirstOrDefault(s => string.Equals(s.Name, ten, StringComparison.OrdinalIgnoreCase))
                        ?? def.VisibilityStates[0];
            var coTen = def.VisibilityStates.SelectMany(s => s.VisibleIds ?? new()).ToHashSet();
            var hien = (trang.VisibleIds ?? new()).ToHashSet();
            ket.RemoveAll(e => coTen.Contains(e.Id) && !hien.Contains(e.Id));
        }

        foreach (var a in def.Actions)
        {
            if (Tim(def, a.ParameterName) is not { } p) continue;
            var ids = a.TargetIds?.Count > 0 ? a.TargetIds.ToHashSet() : null;
            var chon = ket.Where(e => ids is null || ids.Contains(e.Id)).ToList();
            if (chon.Count == 0) continue;
            switch (a.Kind)
            {
                case BlockActionKind.Move:
                {
                    var d = DoDoi(chen, p, a);
                    if (d.Length > Nho) foreach (var e in chon) e.Transform(q => q + d);
                    break;
                }
                case BlockActionKind.Stretch:
                {
                    var d = DoDoi(chen, p, a);
                    KhoiDongKeoGian.Keo(ket, chon, a.FrameMin, a.FrameMax, d, goc, false);
                    break;
                }
                case BlockActionKind.Scale:
                {
                    double d0 = Vec2.Distance(p.BasePoint, p.HandlePoint);
                    if (d0 < Nho) break;
                    double f = p.Kind == BlockParamKind.Xy ? XyHienTai(chen, p).X / Math.Max(Nho, Math.Abs(p.HandlePoint.X - p.BasePoint.X))
                        : KhoangCachHienTai(chen, p) / d0;
                    if (!(f > Nho) || Math.Abs(f - 1) < Nho) break;
                    // Tham số đo từ giữa (hệ số gốc −0,5) co quanh điểm giữa.
                    var tam = a.ScaleBase - (p.HandlePoint - p.BasePoint) * a.ScaleBaseMultiplier;
                    foreach (var e in chon) e.Transform(q => tam + (q - tam) * f);
                    break;
                }
                case BlockActionKind.Rotate:
                {
                    double g = p.Kind == BlockParamKind.Rotation ? GocXoayDangDung(chen, p) * Math.PI / 180.0 : 0;
                    if (Math.Abs(g) < Nho) break;
                    foreach (var e in chon) e.Transform(q => p.BasePoint + (q - p.BasePoint).Rotate(g));
                    break;
                }
                case BlockActionKind.Flip:
                {
                    if (p.Kind != BlockParamKind.Flip || !Lat(GiaTri(chen, p))) break;
                    var dich = TrucLatDaDoi(def, chen, p) - p.BasePoint;
                    Vec2 t0 = p.BasePoint + dich, t1 = p.HandlePoint + dich;
                    var u = (t1 - t0).Normalized();
                    if (u.Length < Nho) break;
                    foreach (var e in chon) e.Transform(q => { var r = q - t0; return t0 + u * (2 * r.Dot(u)) - r; });
                    break;
                }
                case BlockActionKind.Array:
                    NhanMang(def, chen, p, a, chon, ket);
                    break;
                case BlockActionKind.PolarStretch:
                {
                    if (p.Kind != BlockParamKind.Polar) break;
                    var (d, g) = CucHienTai(chen, p);
                    var v0 = p.HandlePoint - p.BasePoint;
                    if (v0.Length < Nho) break;
                    // Kéo dài theo hướng cũ, rồi xoay cả phần kéo lẫn phần chỉ xoay quanh gốc.
                    var keo = v0.Normalized() * ((d - v0.Length) * a.DistanceMultiplier);
                    KhoiDongKeoGian.Keo(ket, chon, a.FrameMin, a.FrameMax, keo, goc, false);
                    double xoay = g * Math.PI / 180.0 - v0.Angle;
                    if (Math.Abs(xoay) < Nho) break;
                    var quay = new HashSet<Guid>(a.RotateIds ?? new());
                    foreach (var e in chon.Concat(ket.Where(e => quay.Contains(e.Id))).Distinct())
                        e.Transform(q => p.BasePoint + (q - p.BasePoint).Rotate(xoay));
                    break;
                }
            }
        }
        return ket;
    }

    /// <summary>Mảng theo tham số: số cột = giá trị / khoảng cột (theo hướng tham số), số hàng theo tham số hàng.</summary>
    private static void NhanMang(BlockDefinition def, CadBlockReference chen, BlockParameter p, BlockAction a,
        List<Entity> chon, List<Entity> ket)
    {
        if (a.BanNhanSan is { Count: > 0 } san) ket.RemoveAll(e => san.Contains(e.Id));
        chon = chon.Where(e => ket.Contains(e)).ToList();
        if (!(a.ColumnSize > Nho)) return;
        Vec2 huongCot;
        double dai;
        Vec2 huongHang = Vec2.Zero;
        double daiHang = 0;
        if (p.Kind == BlockParamKind.Xy)
        {
            var xy = XyHienTai(chen, p);
            var (sx, sy) = DauXy(p);
            (huongCot, dai, huongHang, daiHang) = (new Vec2(sx, 0), xy.X, new Vec2(0, sy), xy.Y);
        }
        else
        {
            huongCot = (p.HandlePoint - p.BasePoint).Normalized();
            dai = KhoangCachHienTai(chen, p);
            if (Tim(def, a.RowParameterName) is { } ph)
                (huongHang, daiHang) = ((ph.HandlePoint - ph.BasePoint).Normalized(), KhoangCachHienTai(chen, ph));
        }
        if (huongCot.Length < Nho) return;
        int cot = Math.Max(1, (int)Math.Floor(dai / a.ColumnSize + 1e-9));
        int hang = a.RowSize > Nho && huongHang.Length > Nho ? Math.Max(1, (int)Math.Floor(daiHang / a.RowSize + 1e-9)) : 1;
        for (int r = 0; r < hang; r++)
            for (int c = 0; c < cot; c++)
            {
                if (r == 0 && c == 0) continue;
                var d = huongCot * (c * a.ColumnSize) + huongHang * (r * a.RowSize);
                foreach (var e in chon)
                {
                    var ban = e.CloneEntity();
                    ban.Transform(q => q + d);
                    ket.Add(ban);
                }
            }
    }

    // ── Soát định nghĩa ────────────────────────────────────────────────────────────────────────

    /// <summary>Các chỗ khai sai của khối động (mỗi chỗ một câu); khối tĩnh không có gì.</summary>
    public static IEnumerable<string> SoatKhoiDong(BlockDefinition def)
    {
        var coMa = def.Entities.Select(e => e.Id).ToHashSet();
        foreach (var g in def.Parameters.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            yield return $"khối '{def.Name}' có {g.Count()} tham số cùng tên '{g.Key}'.";
        foreach (var a in def.Actions)
        {
            var p = Tim(def, a.ParameterName);
            if (p is null) { yield return $"khối '{def.Name}': hành động {a.Kind} trỏ tham số '{a.ParameterName}' không có."; continue; }
            if (a.Kind == BlockActionKind.Flip && p.Kind != BlockParamKind.Flip
                || a.Kind == BlockActionKind.Rotate && p.Kind != BlockParamKind.Rotation
                || a.Kind == BlockActionKind.PolarStretch && p.Kind != BlockParamKind.Polar)
                yield return $"khối '{def.Name}': hành động {a.Kind} không đi với tham số '{p.Name}' loại {p.Kind}.";
            int hut = (a.TargetIds ?? new()).Count(id => !coMa.Contains(id));
            if (hut > 0) yield return $"khối '{def.Name}': hành động {a.Kind} theo '{p.Name}' trỏ {hut} vật không còn trong khối.";
            if (a.Kind is BlockActionKind.Stretch or BlockActionKind.PolarStretch
                && (a.FrameMax.X - a.FrameMin.X < Nho || a.FrameMax.Y - a.FrameMin.Y < Nho))
                yield return $"khối '{def.Name}': hành động {a.Kind} theo '{p.Name}' có khung kéo rỗng.";
            if (a.Kind == BlockActionKind.Array && !(a.ColumnSize > Nho))
                yield return $"khối '{def.Name}': mảng theo '{p.Name}' có khoảng cột không dương.";
        }
        foreach (var s in def.VisibilityStates)
        {
            int hut = (s.VisibleIds ?? new()).Count(id => !coMa.Contains(id));
            if (hut > 0) yield return $"khối '{def.Name}': trạng thái '{s.Name}' trỏ {hut} vật không còn trong khối.";
        }
        foreach (var bt in def.Parameters.Where(p => p.Kind == BlockParamKind.Lookup))
            foreach (var ten in (bt.LookupRows ?? new()).SelectMany(h => h.Values?.Keys ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
                if (Tim(def, ten) is null)
                    yield return $"khối '{def.Name}': bảng tra '{bt.Name}' có cột '{ten}' không ứng tham số nào.";
    }
}
