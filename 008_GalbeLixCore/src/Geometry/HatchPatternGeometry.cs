using System.Text;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Geometry;

/// <summary>
/// Dựng nét của mẫu tô: mỗi họ đường (góc, bước, lệch ngang/dọc, trượt mỗi hàng, dãy nét) và họ chấm
/// được cắt theo biên (chẵn–lẻ) thành các đoạn. Giữ danh mục mẫu vật liệu dựng sẵn và các mẫu người dùng
/// nạp từ tệp <see cref="HatchPatternFile"/>.
/// </summary>
public static class HatchPatternGeometry
{
    /// <summary>Số hàng tối đa của một lần dựng; vượt thì nới bước (báo <c>widened</c>).</summary>
    public const int MaxRows = 4000;

    private static HatchPatternLineDef N(double goc, double buoc, double ngang = 0, double doc = 0, double truot = 0, params double[] net)
        => new(goc, buoc, ngang, doc, truot, net.Length > 0 ? net : null);

    private static HatchPatternDotDef C(double goc, double buoc, double nhip, double ngang = 0, double doc = 0, double truot = 0)
        => new(goc, buoc, nhip, ngang, doc, truot);

    private static HatchPatternDef M(string ten, string vatLieu, HatchPatternLineDef[] net, params HatchPatternDotDef[] cham)
        => new(ten, vatLieu, net, cham);

    /// <summary>Mẫu vật liệu dựng sẵn, theo tên chuẩn của <see cref="HatchPatterns"/>.</summary>
    public static readonly IReadOnlyDictionary<string, HatchPatternDef> Definitions =
        new[]
        {
            M(HatchPatterns.Concrete, "Bê tông", [N(45, 60, 0, 0, 20, 6, -30)], C(0, 35, 45), C(60, 50, 70, 12)),
            M(HatchPatterns.ReinforcedConcrete, "Bê tông cốt thép", [N(45, 50), N(45, 60, 25, 0, 20, 6, -30)], C(0, 35, 45)),
            M(HatchPatterns.Masonry, "Gạch xây", [N(45, 25)]),
            M(HatchPatterns.Mortar, "Vữa", [], C(0, 15, 20), C(0, 15, 20, 7.5, 10)),
            M(HatchPatterns.Screed, "Vữa lót / bê tông lót", [N(0, 40, 0, 0, 0, 20, -20)], C(0, 40, 25, 20)),
            M(HatchPatterns.Earth, "Đất tự nhiên", [N(45, 60, 0, 0, 0, 40, -80), N(135, 60, 0, 0, 0, 40, -80)]),
            M(HatchPatterns.Fill, "Đất đắp", [N(45, 50, 0, 0, 0, 30, -20), N(135, 50, 0, 0, 0, 30, -20)]),
            M(HatchPatterns.Sand, "Cát", [], C(0, 12, 18), C(30, 20, 25, 6, 9)),
            M(HatchPatterns.Gravel, "Đá dăm", [N(30, 40, 0, 0, 15, 10, -25), N(150, 40, 0, 0, 15, 10, -25)], C(0, 30, 40)),
            M(HatchPatterns.Rubble, "Đá hộc", [N(0, 80, 0, 0, 40, 60, -20), N(90, 80, 0, 0, 40, 60, -20)]),
            M(HatchPatterns.Stone, "Đá ốp", [N(0, 100), N(90, 200, 0, 0, 100, 100, -100)]),
            M(HatchPatterns.Asphalt, "Bê tông nhựa", [N(0, 30, 0, 0, 10, 15, -15)], C(0, 30, 20, 15)),
            M(HatchPatterns.SteelSection, "Thép hình", [N(45, 12), N(45, 12, 4)]),
            M(HatchPatterns.Mesh, "Lưới thép", [N(45, 40), N(135, 40)]),
            M(HatchPatterns.Metal, "Kim loại tấm / tôn", [N(45, 20), N(45, 60, 10)]),
            M(HatchPatterns.Wood, "Gỗ", [N(0, 30, 0, 0, 0, 120, -15, 40, -15)]),
            M(HatchPatterns.WoodEnd, "Gỗ cắt ngang thớ", [N(45, 40), N(135, 40)]),
            M(HatchPatterns.Insulation, "Vật liệu cách nhiệt", [N(60, 60, 0, 0, 0, 40, -30), N(120, 60, 0, 0, 0, 40, -30)]),
            M(HatchPatterns.Foam, "Xốp", [], C(0, 20, 20), C(0, 20, 20, 10, 10)),
            M(HatchPatterns.Glass, "Kính", [N(45, 120, 0, 0, 0, 40, -80), N(45, 120, 10, 0, 0, 40, -80)]),
            M(HatchPatterns.Gypsum, "Thạch cao", [N(0, 20, 0, 0, 10, 5, -15)]),
            M(HatchPatterns.Tile, "Gạch lát / ốp", [N(0, 100), N(90, 100)]),
            M(HatchPatterns.Hollow, "Gạch rỗng / block rỗng", [N(0, 100), N(90, 200, 0, 0, 100, 100, -100), N(45, 40)]),
            M(HatchPatterns.Waterproof, "Chống thấm / bitum", [N(0, 15), N(0, 45, 7.5, 0, 0, 10, -10)]),
            M(HatchPatterns.Water, "Nước", [N(0, 60, 0, 0, 30, 60, -40), N(0, 60, 12, 0, 50, 40, -60)]),
            M(HatchPatterns.Grass, "Thảm cỏ", [N(75, 60, 0, 0, 30, 12, -90), N(105, 60, 0, 0, 30, 12, -90)]),
        }.ToDictionary(d => d.Name, d => d, StringComparer.Ordinal);

    /// <summary>Mẫu thay cho tên không biết: nét 45° như ANSI31.</summary>
    public static readonly HatchPatternDef UnknownPatternFallback =
        M("ANSI31", "Mẫu chưa biết (vẽ thay bằng nét chéo)", [N(45, HatchPatterns.Ansi31SpacingMm)]);

    private static Dictionary<string, HatchPatternDef> _nguoiDung = new(StringComparer.Ordinal);

    /// <summary>Mẫu nạp từ tệp; mỗi lần nạp thay bằng một bảng mới (các bộ nhớ đệm so theo tham chiếu).</summary>
    public static IReadOnlyDictionary<string, HatchPatternDef> UserDefinitions => _nguoiDung;

    /// <summary>Tên mẫu người dùng: viết hoa, bỏ khoảng trắng và phần sau dấu phẩy.</summary>
    public static string NormalizeUserName(string? name)
    {
        var s = (name ?? "").Trim();
        int phay = s.IndexOf(',');
        if (phay > 0) s = s[..phay];
        return s.Trim().ToUpperInvariant();
    }

    public static bool IsUserPattern(string? name) => _nguoiDung.ContainsKey(NormalizeUserName(name));

    /// <summary>Định nghĩa theo tên: mẫu vật liệu dựng sẵn, rồi mẫu người dùng; null nếu không có.</summary>
    public static HatchPatternDef? DefinitionFor(string name)
    {
        if (HatchPatterns.IsMaterialPattern(name) && Definitions.TryGetValue(HatchPatterns.Normalize(name), out var d)) return d;
        return _nguoiDung.TryGetValue(NormalizeUserName(name), out var u) ? u : null;
    }

    /// <summary>Đọc tệp mẫu và gộp vào danh mục người dùng; tên trùng mẫu dựng sẵn bị từ chối.</summary>
    public static HatchPatternFileLoad LoadUserPatterns(string? text)
    {
        var doc = HatchPatternFile.Parse(text);
        var canh = new List<HatchPatternFileWarning>(doc.Warnings);
        var moi = new Dictionary<string, HatchPatternDef>(_nguoiDung, StringComparer.Ordinal);
        var them = new List<string>();
        var thay = new List<string>();
        foreach (var def in doc.Patterns)
        {
            var ten = NormalizeUserName(def.Name);
            if (Definitions.ContainsKey(ten) || HatchPatterns.ClassicPatterns.Contains(ten) || ten == HatchPatterns.Solid)
            {
                canh.Add(new HatchPatternFileWarning(0, $"mẫu '{ten}' trùng tên mẫu dựng sẵn — bỏ qua."));
                continue;
            }
            if (moi.ContainsKey(ten)) { if (!thay.Contains(ten)) thay.Add(ten); }
            else if (!them.Contains(ten)) them.Add(ten);
            moi[ten] = def with { Name = ten };
        }
        if (them.Count + thay.Count > 0) _nguoiDung = moi;
        return new HatchPatternFileLoad(them, thay, canh);
    }

    /// <summary>Văn bản tệp danh mục: các mẫu người dùng, kèm mẫu dựng sẵn khi <paramref name="gomDungSan"/>.</summary>
    public static string ExportCatalogText(bool gomDungSan)
    {
        var sb = new StringBuilder(HatchPatternFile.Header);
        if (gomDungSan)
            foreach (var d in Definitions.Values.OrderBy(d => d.Name, StringComparer.Ordinal))
                HatchPatternFile.WritePattern(sb, d, true);
        foreach (var d in _nguoiDung.Values.OrderBy(d => d.Name, StringComparer.Ordinal))
            HatchPatternFile.WritePattern(sb, d, false);
        return sb.ToString();
    }

    /// <summary>Nét của mẫu theo tên (mẫu dựng sẵn, mẫu cổ điển hoặc mẫu người dùng), ở gốc (0,0).</summary>
    public static IReadOnlyList<(Vec2, Vec2)> GenerateSegments(string name, IReadOnlyList<Vec2> boundary, double scale, double angleDeg)
        => GenerateSegments(name, boundary, scale, angleDeg, Vec2.Zero, out _, 2.0);

    public static IReadOnlyList<(Vec2, Vec2)> GenerateSegments(string name, IReadOnlyList<Vec2> boundary, double scale,
        double angleDeg, Vec2 origin, out bool widened, double dotTick)
    {
        var def = DefinitionFor(name);
        if (def is null)
        {
            var co = HatchPatterns.LinesFor(name);
            if (co.Count == 0) { widened = false; return Array.Empty<(Vec2, Vec2)>(); }
            def = new HatchPatternDef(HatchPatterns.Normalize(name), "",
                co.Select(l => N(l.AngleDeg, l.SpacingMm, 0, 0, 0, l.DashMm > 0 && l.GapMm > 0 ? [l.DashMm, -l.GapMm] : [])).ToList(),
                Array.Empty<HatchPatternDotDef>());
        }
        return GenerateSegmentsFrom(def, boundary, scale, angleDeg, origin, out widened, dotTick);
    }

    /// <summary>
    /// Nét của <paramref name="def"/> trong biên: phóng <paramref name="scale"/>, xoay <paramref name="angleDeg"/>
    /// quanh <paramref name="origin"/>; chấm và nét dài 0 vẽ thành vạch dài <paramref name="dotTick"/>.
    /// </summary>
    public static IReadOnlyList<(Vec2, Vec2)> GenerateSegmentsFrom(HatchPatternDef def, IReadOnlyList<Vec2> boundary,
        double scale, double angleDeg, Vec2 origin, out bool widened, double dotTick)
    {
        widened = false;
        var ra = new List<(Vec2, Vec2)>();
        if (boundary is null || boundary.Count < 3) return ra;
        if (!(scale > 0) || !double.IsFinite(scale)) scale = 1;
        if (!double.IsFinite(angleDeg)) angleDeg = 0;

        var ho = def.Lines.Select(l => (l.AngleDeg, l.SpacingMm, l.AcrossOffsetMm, l.AlongOffsetMm, l.RowShiftMm, l.Dashes, Nhip: 0.0))
            .Concat(def.Dots.Select(d => (d.AngleDeg, d.SpacingMm, d.AcrossOffsetMm, d.AlongOffsetMm, d.RowShiftMm,
                Dashes: (IReadOnlyList<double>?)null, Nhip: d.StepMm)))
            .Where(h => h.SpacingMm > 1e-9 && double.IsFinite(h.SpacingMm)).ToList();

        // Nới bước khi số hàng vượt trần (mẫu quá dày so với biên).
        double cheo = Vec2.Distance(new Vec2(boundary.Min(p => p.X), boundary.Min(p => p.Y)),
                                    new Vec2(boundary.Max(p => p.X), boundary.Max(p => p.Y)));
        double soHang = ho.Sum(h => cheo / (Math.Abs(h.SpacingMm) * scale));
        if (soHang > MaxRows) { scale *= soHang / MaxRows; widened = true; }

        double xoay = angleDeg * Math.PI / 180.0;
        foreach (var h in ho)
        {
            double goc = h.AngleDeg * Math.PI / 180.0 + xoay;
            var u = new Vec2(Math.Cos(goc), Math.Sin(goc));
            var n = u.Perp();
            // Gốc họ: điểm gốc mẫu dời theo lệch ngang/dọc (đã xoay, phóng).
            var goc0 = origin + (new Vec2(h.AlongOffsetMm, h.AcrossOffsetMm) * scale).Rotate(goc);
            double buoc = h.SpacingMm * scale, truot = h.RowShiftMm * scale;
            // Biên trong hệ (dọc u, ngang n) tính từ gốc họ.
            var pts = boundary.Select(p => { var d = p - goc0; return (A: d.Dot(u), C: d.Dot(n)); }).ToList();
            double cMin = pts.Min(p => p.C), cMax = pts.Max(p => p.C);
            long k0 = (long)Math.Ceiling(cMin / buoc), k1 = (long)Math.Floor(cMax / buoc);
            var net = h.Dashes?.Select(x => x * scale).ToList();
            double chuKy = net?.Sum(Math.Abs) ?? 0;
            for (long k = k0; k <= k1; k++)
            {
                double c = k * buoc;
                foreach (var (a0, a1) in CatHang(pts, c))
                {
                    double pha = k * truot;
                    if (h.Nhip > 1e-9)
                    {
                        double nhip = h.Nhip * scale;
                        for (double a = pha + Math.Ceiling((a0 - pha) / nhip) * nhip; a <= a1; a += nhip)
                            Them(ra, goc0, u, n, a, a + dotTick, c);
                        continue;
                    }
                    if (net is null || net.Count == 0 || chuKy < 1e-9) { Them(ra, goc0, u, n, a0, a1, c); continue; }
                    // Bắt đầu từ chu kỳ chứa a0.
                    double dau = pha + Math.Floor((a0 - pha) / chuKy) * chuKy;
                    for (int i = 0; dau < a1; i = (i + 1) % net.Count)
                    {
                        double dai = Math.Abs(net[i]);
                        if (net[i] > 0) { double x0 = Math.Max(dau, a0), x1 = Math.Min(dau + dai, a1); if (x1 > x0) Them(ra, goc0, u, n, x0, x1, c); }
                        else if (net[i] == 0 && dau >= a0) Them(ra, goc0, u, n, dau, Math.Min(dau + dotTick, a1), c);
                        dau += dai;
                    }
                }
            }
        }
        return ra;
    }

    private static void Them(List<(Vec2, Vec2)> ra, Vec2 goc0, Vec2 u, Vec2 n, double a0, double a1, double c)
        => ra.Add((goc0 + u * a0 + n * c, goc0 + u * a1 + n * c));

    /// <summary>Các khoảng (dọc) của đường ngang = <paramref name="c"/> nằm trong biên, quy tắc chẵn–lẻ.</summary>
    private static IEnumerable<(double, double)> CatHang(List<(double A, double C)> pts, double c)
    {
        var giao = new List<double>();
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            var q = pts[(i + 1) % pts.Count];
            // Nửa khoảng [min, max) để đỉnh nằm đúng trên đường không bị đếm hai lần.
            if ((p.C <= c) == (q.C <= c)) continue;
            giao.Add(p.A + (c - p.C) / (q.C - p.C) * (q.A - p.A));
        }
        giao.Sort();
        for (int i = 0; i + 1 < giao.Count; i += 2)
            if (giao[i + 1] > giao[i]) yield return (giao[i], giao[i + 1]);
    }
}
