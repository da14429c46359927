using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

using System.Globalization;
using System.Text.Json.Serialization;

namespace GalbeLix.Aec.Entities;

public sealed class AecCableTray : Entity
{
    public const double BuocThanhNgangMm = 300;
    public const double GachDutMm = 200;
    public const double HoDutMm = 100;
    public const double BuocLuoiMm = 200;
    public const int SoVachToiDaMoiDoan = 4000;

    /// <summary>Đường trục của tuyến (các đỉnh theo thứ tự).</summary>
    public List<Vec2> Path { get; set; } = new();

    /// <summary>Mã định danh tuyến.</summary>
    public string Tag { get; set; } = "";

    /// <summary>
    /// Dạng máng cáp: khay đục lỗ, thang cáp, máng lưới.
    /// </summary>
    public CableTrayKind Kind { get; set; }

    /// <summary>Bề rộng hình chiếu (mm).</summary>
    public double WidthMm { get; set; } = DefaultWidthMm;
    public const double DefaultWidthMm = 300;

    /// <summary>Chiều cao thân (mm).</summary>
    public double HeightMm { get; set; } = DefaultHeightMm;
    public const double DefaultHeightMm = 100;

    /// <summary>Vật liệu / hoàn thiện — chỉ là nhãn, không đổi hình.</summary>
    public CableTrayFinish Finish { get; set; }

    /// <summary>
    /// Cao độ đáy khai báo tại đầu tuyến (mm); null nếu chưa khai báo.
    /// </summary>
    [JsonPropertyName("startInvertMm")]
    public double? DeclaredStartInvertMm { get; set; }

    /// <summary>Cao độ đáy khai báo tại cuối tuyến (mm); null nếu chưa khai báo.</summary>
    [JsonPropertyName("endInvertMm")]
    public double? DeclaredEndInvertMm { get; set; }

    /// <summary>
    /// Bước rải nhãn dọc tuyến (mm). NULL = mặc định.
    /// </summary>
    public double? LabelSpacingMm { get; set; }

    /// <summary>Nửa bề rộng — khoảng offset ra mép ngoài khay.</summary>
    [JsonIgnore]
    public double NuaRongMm => double.IsFinite(WidthMm) && WidthMm > 1 ? WidthMm / 2 : 0.5;

    /// <summary>Tên đầy đủ của dạng máng.</summary>
    [JsonIgnore]
    public string KindLabel => TenLoai(Kind);

    /// <summary>Nhãn ngắn của dạng máng trên bản vẽ.</summary>
    [JsonIgnore]
    public string KindShortLabel => Kind switch
    {
        CableTrayKind.Perforated => "Khay",
        CableTrayKind.Ladder => "Thang",
        CableTrayKind.WireMesh => "Máng lưới",
        _ => "Máng",
    };

    [JsonIgnore]
    public string SizeLabel => SoCo(WidthMm) + "×" + SoCo(HeightMm);

    [JsonIgnore]
    public string FinishLabel => TenHoanThien(Finish);

    public static string TenLoai(CableTrayKind k) => k switch
    {
        CableTrayKind.Perforated => "Khay cáp đục lỗ",
        CableTrayKind.Ladder => "Thang cáp",
        CableTrayKind.WireMesh => "Máng lưới",
        _ => "Máng cáp",
    };

    public static string TenHoanThien(CableTrayFinish f) => f switch
    {
        CableTrayFinish.PreGalvanized => "tôn mạ kẽm",
        CableTrayFinish.HotDipGalvanized => "mạ kẽm nhúng nóng",
        CableTrayFinish.PowderCoated => "sơn tĩnh điện",
        CableTrayFinish.StainlessSteel => "inox",
        _ => "",
    };

    /// <summary>Tiền tố mã định danh theo dạng máng.</summary>
    public static string TagPrefix(CableTrayKind k) => k switch
    {
        CableTrayKind.Perforated => "KC",
        CableTrayKind.Ladder => "TC",
        CableTrayKind.WireMesh => "ML",
        _ => "MC",
    };

    /// <summary>
    /// Invariant culture keeps a dot as the decimal mark whatever the UI locale; non-finite sizes
    /// print as "?".
    /// </summary>
    private static string SoCo(double v) =>
        !double.IsFinite(v) ? "?" : v.ToString("0.#", CultureInfo.InvariantCulture);

    // ===== CHIỀU DÀI ĐƯỜNG TRỤC =====

    /// <summary>Chiều dài đường trục (mm): tổng độ dài các đoạn Path liên tiếp.</summary>
    [JsonIgnore]
    public double PlanLengthMm
    {
        get
        {
            // Uses only finite, de-duplicated vertices, so NaN points or repeated clicks add
            // nothing to the length; fewer than two vertices gives 0.
            var pts = DinhDung();
            double total = 0;
            for (int i = 1; i < pts.Count; i++) total += Vec2.Distance(pts[i - 1], pts[i]);
            // Overflow to infinity reports 0 rather than a non-finite length.
            return double.IsFinite(total) ? total : 0;
        }
    }

    /// <summary>
    /// Độ dài trong không gian (mm) khi có khai báo cao độ đầu và cuối.
    /// Không khai báo đủ thì trả về PlanLengthMm.
    /// Định lý Pitago: L = √(L_mặt_bằng² + chênh_cao²).
    /// </summary>
    [JsonIgnore]
    public double TrueLengthMm =>
        DeclaredStartInvertMm is double a && DeclaredEndInvertMm is double b
            ? (double.IsFinite(Math.Sqrt(PlanLengthMm * PlanLengthMm + (a - b) * (a - b)))
                ? Math.Sqrt(PlanLengthMm * PlanLengthMm + (a - b) * (a - b)) : PlanLengthMm)
            : PlanLengthMm;

    /// <summary>Có khai báo cao độ đầu hoặc cuối hay không.</summary>
    [JsonIgnore] public bool InvertDeclared => DeclaredStartInvertMm is not null || DeclaredEndInvertMm is not null;

    /// <summary>
    /// Các đỉnh hữu hạn của Path sau khi lọc bỏ đỉnh trùng nhau.
    /// </summary>
    private List<Vec2> DinhDung()
    {
        var lst = new List<Vec2>(Path.Count);
        foreach (var p in Path)
            if (double.IsFinite(p.X) && double.IsFinite(p.Y))
                lst.Add(p);
        return TuyenBeRong.LocDinhTrung(lst);
    }

    // ===== HÌNH CHIẾU =====

    /// <summary>
    /// Hai mép song song (trái, phải) offset ±nửa bề rộng.
    /// </summary>
    public (IReadOnlyList<Vec2> Trai, IReadOnlyList<Vec2> Phai) GetEdges()
    {
        var pts = DinhDung();
        double nua = NuaRongMm;
        return (TuyenBeRong.Offset(pts, +nua), TuyenBeRong.Offset(pts, -nua));
    }

    /// <summary>
    /// Khung hình chiếu: hai mép và hai nét bịt đầu/cuối tuyến.
    /// </summary>
    public IEnumerable<(Vec2 A, Vec2 B)> GetPlanOutline()
    {
        var (trai, phai) = GetEdges();
        // A run with fewer than two usable vertices has no outline, so the end caps never index an
        // empty list.
        if (trai.Count < 2 || phai.Count < 2) yield break;
        for (int i = 1; i < trai.Count; i++) yield return (trai[i - 1], trai[i]);
        for (int i = 1; i < phai.Count; i++) yield return (phai[i - 1], phai[i]);
        // The end caps join the first and last offset points of the two edges, closing the
        // outline.
        yield return (trai[0], phai[0]);
        yield return (trai[^1], phai[^1]);
    }

    /// <summary>
    /// Nét phân biệt dạng:
    /// KHAY = vạch 200 mm dọc trục, bước 300 mm, trên toàn đoạn;
    /// THANG = thanh ngang nối hai mép, bước khoảng 300 mm trong phần thẳng của đoạn;
    /// dạng khác = đường zigzag giữa hai mép, bước khoảng 200 mm trong phần thẳng.
    /// Dạng mặc định không có nét.
    /// </summary>
    public IEnumerable<(Vec2 A, Vec2 B)> GetKindMarks()
    {
        // Kind == default draws no marks, so whichever kind has value zero shows only the outline.
        if (Kind == default) yield break;

        var pts = DinhDung();
        if (pts.Count < 2) yield break;
        double nua = NuaRongMm;
        for (int i = 1; i < pts.Count; i++)
        {
            var A = pts[i - 1];
            var B = pts[i];
            double dai = Vec2.Distance(A, B);
            // Zero-length segments would give a division by zero when building the unit direction.
            if (dai <= 1e-6) continue;
            var u = (B - A) * (1.0 / dai);
            var n = u.Perp();
            if (Kind == CableTrayKind.Perforated)
            {
                // KHAY CÁP: vạch 200 mm, bước 300 mm, rải từ đầu đoạn.
                double chu = 300;
                // Perforated marks ignore the corner zones and start at each segment start; a 1000
                // mm segment gives ceil(1000/300) = 4 marks at 0, 300, 600 and 900, the last
                // clipped to 100 mm. The 4000 cap bounds output on very long segments.
                int soGach = (int)Math.Min(4000, Math.Ceiling(dai / chu));
                for (int j = 0; j < soGach; j++)
                {
                    double s0 = j * chu;
                    // s1 is clipped to the segment end so the last mark never runs past B.
                    double s1 = Math.Min(dai, s0 + 200);
                    if (s1 - s0 > 1e-6) yield return (A + u * s0, A + u * s1);
                }
                continue;
            }
            // Each end of a segment that meets another segment gives up a corner zone from
            // TuyenBeRong.VungGoc, so ladder rungs and mesh zigzags stay out of the bend; the
            // first and last ends of the run give up nothing.
            double nen0 = i - 1 > 0 ? TuyenBeRong.VungGoc(pts[i - 1] - pts[i - 2], B - A, nua) : 0;
            double nen1 = i + 1 < pts.Count ? TuyenBeRong.VungGoc(B - A, pts[i + 1] - pts[i], nua) : 0;
            double dung = dai - nen0 - nen1;
            if (Kind == CableTrayKind.Ladder)
            {
                if (dung <= 1e-6) continue;
                // THANG CÁP: thanh ngang chia đều phần thẳng, bước khoảng 300 mm,
                // mỗi thanh dài đúng bề rộng máng.
                int soGach = (int)Math.Min(4000, Math.Max(1, Math.Floor(dung / 300)));
                for (int j = 0; j < soGach; j++)
                {
                    var mo = A + u * (nen0 + (j + 0.5) / soGach * dung);
                    yield return (mo + n * nua, mo - n * nua);
                }
                continue;
            }
            {
                if (dung <= 1e-6) continue;
                // MÁNG LƯỚI: zigzag giữa hai mép, chia đều phần thẳng, bước khoảng 200 mm.
                int soGach = (int)Math.Min(4000, Math.Max(1, Math.Floor(dung / 200)));
                double chu = dung / soGach;
                for (int j = 0; j < soGach; j++)
                {
                    var k = A + u * (nen0 + j * chu);
                    var l = A + u * (nen0 + (j + 1) * chu);
                    // The sign alternates each stroke so consecutive strokes share an edge point
                    // and form a continuous zigzag from edge to edge.
                    double m = j % 2 == 0 ? nua : -nua;
                    yield return (k + n * m, l - n * m);
                }
            }
        }
    }

    /// <summary>Hình chiếu đầy đủ (khung + nét dạng) cho viewport.</summary>
    public IEnumerable<(Vec2 A, Vec2 B)> GetPlanSegments() =>
        GetPlanOutline().Concat(GetKindMarks());

    // ===== NHÃN TUYẾN =====

    /// <summary>
    /// Chuỗi nhãn: có Tag thì "Tag dạng rộng×cao",
    /// không thì chỉ "dạng rộng×cao".
    /// </summary>
    [JsonIgnore]
    public string RunLabelText => (Tag?.Trim() ?? "") is { Length: > 0 } t
        ? $"{t} {KindShortLabel} {SizeLabel}"
        : $"{KindShortLabel} {SizeLabel}";

    /// <summary>
    /// Khoảng hở khi rải nhãn: nửa bề rộng + 100 mm.
    /// </summary>
    [JsonIgnore]
    public double KhoangHoNhanMm => NuaRongMm + 100;

    /// <summary>
    /// Danh sách nhãn dọc tuyến cho renderer; rỗng nếu không rải nhãn.
    /// </summary>
    public IReadOnlyList<NhanTuyen> GetRunLabels()
    {
        // When NhanDocTuyen.CoNhan rejects the spacing, no labels are placed at all.
        if (!NhanDocTuyen.CoNhan(LabelSpacingMm))
            return Array.Empty<NhanTuyen>();
        return NhanDocTuyen.Dat(DinhDung(), RunLabelText, LabelSpacingMm, KhoangHoNhanMm, 200);
    }

    /// <summary>Đỉnh của Path (kéo/snap).</summary>
    public override IEnumerable<Vec2> GetSnapPoints() => Path;

    public override bool TryGetBounds(out Vec2 min, out Vec2 max)
    {
        var pts = DinhDung();
        min = max = default;
        if (pts.Count == 0) return false;
        double minX = pts[0].X, maxX = pts[0].X, minY = pts[0].Y, maxY = pts[0].Y;
        foreach (var p in pts)
        {
            minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
        }
        // The 4× half width plus 100 and 260 mm pads the box past the tray edges and the
        // side-placed run labels, so redraw regions include them; a 300 mm tray pads each side by
        // 960 mm.
        double m = NuaRongMm * 4 + 100 + 260;
        min = new Vec2(minX - m, minY - m);
        max = new Vec2(maxX + m, maxY + m);
        return true;
    }

    public override bool HitTest(Vec2 world, double tol)
    {
        double nua = NuaRongMm;
        // Hit testing walks the raw Path, not the filtered vertices, and widens the tolerance by
        // the half width so a click anywhere on the tray body counts.
        for (int i = 1; i < Path.Count; i++)
            if (CadLine.PointToSegmentDistance(world, Path[i - 1], Path[i]) <= tol + nua)
                return true;
        return false;
    }

    public override void Transform(Func<Vec2, Vec2> map)
    {
        for (int i = 0; i < Path.Count; i++) Path[i] = map(Path[i]);
    }

    /// <summary>
    /// The clone gets a new Id and its own copy of the Path list, so editing vertices of one does
    /// not move the other.
    /// </summary>
    protected override Entity CloneCore() => new AecCableTray
    {
        Id = Guid.NewGuid(),
        LayerId = LayerId,
        LevelId = LevelId,
        Path = new List<Vec2>(Path),
        Kind = Kind,
        WidthMm = WidthMm,
        HeightMm = HeightMm,
        Finish = Finish,
        DeclaredStartInvertMm = DeclaredStartInvertMm,
        DeclaredEndInvertMm = DeclaredEndInvertMm,
        Tag = Tag,
        LabelSpacingMm = LabelSpacingMm,
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        if (source is not AecCableTray src) return;
        base.ApplyGeometryFrom(src);
        // The list is copied so later edits to the source Path do not reach this entity.
        Path = new List<Vec2>(src.Path);
        Kind = src.Kind;
        WidthMm = src.WidthMm;
        HeightMm = src.HeightMm;
        Finish = src.Finish;
        DeclaredStartInvertMm = src.DeclaredStartInvertMm;
        DeclaredEndInvertMm = src.DeclaredEndInvertMm;
        Tag = src.Tag;
        LabelSpacingMm = src.LabelSpacingMm;
    }

    public override IReadOnlyList<Grip> GetGrips()
    {
        var list = new List<Grip>(Path.Count);
        for (int i = 0; i < Path.Count; i++)
            list.Add(new Grip(Id, i, Path[i], GripKind.Vertex));
        return list;
    }

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        // Indexes outside the Path range are ignored rather than throwing.
        if (index >= 0 && index < Path.Count) Path[index] = newWorld;
    }
}

/// <summary>
/// Phụ kiện nối máng cáp giữa tuyến chính và tuyến nhánh: tê (LaTe) hoặc góc,
/// tại điểm Diem với góc GocDo.
/// </summary>
public readonly record struct PhuKienMangCap(
    bool LaTe,
    AecCableTray Chu,
    AecCableTray Nhanh,
    Vec2 Diem,
    double GocDo);
