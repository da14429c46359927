using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using ACadSharp.XData;
using CSMath;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Text;
using Ac = ACadSharp.Entities;
using Entity = GalbeLix.Core.Entities.Entity;

namespace GalbeLix.IO.Dwg;

// Phần thân chung khi đổi thực thể: hình đơn giản, chữ, vùng tô, kích thước, chỉ dẫn, bảng, thuộc tính.
public sealed partial class ACadSharpDwgExchange
{
    /// <summary>Biến kiểu kích thước ghi đè được ghi vào XData ACAD (DSTYLE): khóa, mã nhóm DXF, giá trị thực hay nguyên.</summary>
    private static readonly (string Key, short Code, bool Distance)[] BienDeKieu =
    [
        ("DIMSCALE", MaDimscale, true), ("DIMASZ", MaDimasz, true), ("DIMEXO", 42, true), ("DIMEXE", 44, true),
        ("DIMDLE", 46, true), ("DIMRND", 45, true), ("DIMTXT", 140, true), ("DIMTSZ", 142, true),
        ("DIMLFAC", 144, true), ("DIMGAP", 147, true), ("DIMTIH", 73, false), ("DIMTOH", 74, false),
        ("DIMDEC", 271, false), ("DIMTMOVE", 279, false), ("DIMJUST", 280, false),
    ];

    /// <summary>Tùy chọn JSON của dữ liệu bảng và kho kiểu bảng: giữ nguyên chữ Việt, không thoát \uXXXX.</summary>
    private static readonly JsonSerializerOptions JsonBang = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Các bậc nét chuẩn của AutoCAD (1/100 mm), tăng dần.</summary>
    private static readonly int[] AcLineweightSteps =
        [0, 5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211];

    /// <summary>"-0" đứng riêng (không theo sau bởi chữ số hay dấu chấm) trong vân tay.</summary>
    private static readonly Regex AmKhong = new(@"-0(?![\d.])", RegexOptions.Compiled);

    /// <summary>Tên lớp đã đổi khi ghi (tên ra tệp → tên gốc), theo từng tài liệu ACadSharp đang ghi.</summary>
    private static readonly ConditionalWeakTable<ACadSharp.CadDocument, Dictionary<string, string>> SoTenLopGocRaTep = new();

    /// <summary>Nạp nội dung tham chiếu ngoài sau khi nhập; bộ nạp xref tự giải tham chiếu lồng thì tắt.</summary>
    public bool NapThamChieuNgoai { get; init; } = true;

    // ── Vân tay ──────────────────────────────────────────────────────────
    private static string So3Le(double v) => Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);

    private static string Goc4Le(double goc) => NormalizePositive(goc).ToString("0.####", CultureInfo.InvariantCulture);

    // ── Hình đơn giản của đối tượng AEC ──────────────────────────────────
    private static Ac.Line NetAc(Vec2 a, Vec2 b) => new(new XYZ(a.X, a.Y, 0), new XYZ(b.X, b.Y, 0));

    private static Ac.Circle VongAc(Vec2 tam, double banKinh) => new() { Center = new XYZ(tam.X, tam.Y, 0), Radius = banKinh };

    /// <summary>Cung ngược chiều kim đồng hồ từ góc đầu tới góc cuối (radian).</summary>
    private static Ac.Arc CungAc(Vec2 tam, double banKinh, double gocDau, double gocCuoi) =>
        new() { Center = new XYZ(tam.X, tam.Y, 0), Radius = banKinh, StartAngle = gocDau, EndAngle = gocCuoi };

    private static Ac.TextEntity ChuAc(Vec2 viTri, string? noiDung, double caoChu) =>
        new() { InsertPoint = new XYZ(viTri.X, viTri.Y, 0), Value = noiDung ?? "", Height = caoChu };

    /// <summary>Nhãn dọc tuyến: chữ canh giữa tại vị trí nhãn, xoay theo tuyến.</summary>
    private static Ac.TextEntity ChuDocTuyenAc(NhanTuyen nhan)
    {
        var diem = new XYZ(nhan.Position.X, nhan.Position.Y, 0);
        return new Ac.TextEntity
        {
            InsertPoint = diem,
            AlignmentPoint = diem,
            Value = nhan.Text ?? "",
            Height = nhan.HeightMm > 0 ? nhan.HeightMm : CaoChuCoDien,
            Rotation = nhan.RotationDeg * Math.PI / 180.0,
            // Middle: canh giữa cả ngang lẫn dọc quanh điểm canh.
            HorizontalAlignment = Ac.TextHorizontalAlignment.Middle,
        };
    }

    /// <summary>Thân tuyến ống/dây: đoạn thẳng nối đỉnh, hoặc hình nhảy vượt (đoạn + cung) khi tuyến có chỗ nhảy.</summary>
    private static IEnumerable<Ac.Entity> ThanTuyenAc(AecPlanIndex? plan, Guid id, IReadOnlyList<Vec2> path)
    {
        BanDoNhayVuot nhay = plan?.NhayVuot ?? BanDoNhayVuot.Rong;
        if (!nhay.CoNhay(id))
        {
            for (int i = 1; i < path.Count; i++)
                yield return NetAc(path[i - 1], path[i]);
            yield break;
        }
        HinhTuyenNhay hinh = nhay.HinhCua(id, path);
        foreach (var (a, b) in hinh.Doan)
            yield return NetAc(a, b);
        foreach (var (tam, banKinh, gocDau, gocQuet) in hinh.Cung)
        {
            // Quét âm là cung thuận chiều kim đồng hồ: ghi lại thành cung ngược chiều từ điểm cuối.
            double dau = gocQuet >= 0 ? gocDau : gocDau + gocQuet;
            yield return CungAc(tam, banKinh, NormalizePositive(dau), NormalizePositive(dau + Math.Abs(gocQuet)));
        }
    }

    /// <summary>
    /// Biểu trưng cơ điện ra tệp thành một khối "RENNOBEX_…" (hình mặt bằng quanh điểm đặt) cùng bản chèn
    /// mang nhãn của đối tượng làm thuộc tính NHAN; null khi đối tượng không có hình nào để đưa vào khối.
    /// </summary>
    private static Ac.Insert? KhoiCoDienRa(Entity vat, ProjectDocument doc, ACadSharp.CadDocument cad, AecPlanIndex? plan)
    {
        IEnumerable<(Vec2, Vec2)> doan;
        IEnumerable<(Vec2 Center, double Radius)> vong = [];
        IEnumerable<(Vec2 Center, double Radius, double StartAngle, double EndAngle)> cung = [];
        Vec2 goc, neo;
        string nhan;
        switch (vat)
        {
            case AecElectricalDevice d:
                doan = d.GetPlanSegments(); vong = d.GetPlanCircles(); cung = d.GetPlanArcs(); goc = d.Position; neo = d.LabelAnchor;
                // Cùng nhãn như khi ghi hình rời (xem ToAcEntities).
                nhan = d.MountReference != ElectricalMountReference.Floor ? d.Tag
                    : !string.IsNullOrWhiteSpace(d.Tag) ? d.Tag + " " + d.MountLabel : d.MountLabel;
                break;
            case AecPlumbingFixture f:
                doan = f.GetPlanSegments(); vong = f.GetPlanCircles(); cung = f.GetPlanArcs(); goc = f.Position; neo = f.LabelAnchor;
                nhan = !string.IsNullOrWhiteSpace(f.Tag) ? f.Tag + " " + f.MountLabel : f.MountLabel;
                break;
            case AecAcUnit u:
                doan = u.GetPlanSegments(); goc = u.Position; neo = u.LabelAnchor; nhan = u.PlanLabel; break;
            default:
                return null;
        }
        var hinh = new List<Ac.Entity>();
        foreach (var (a, b) in doan) hinh.Add(NetAc(a - goc, b - goc));
        foreach (var (tam, r) in vong) hinh.Add(VongAc(tam - goc, r));
        foreach (var (tam, r, g0, g1) in cung) hinh.Add(CungAc(tam - goc, r, g0, g1));
        if (hinh.Count == 0) return null;
        // Cùng loại, cùng hình thì cùng khối: tên theo loại và vân tay hình học.
        string khoa = string.Join(";", hinh.Select(h => Fingerprint(h) ?? ""));
        var bam = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(khoa));
        string ten = TienToKhoiCoDien + vat.GetType().Name + "_" + Convert.ToHexString(bam, 0, 4);
        var cho = new XYZ(neo.X - goc.X, neo.Y - goc.Y, 0);
        if (!cad.BlockRecords.Contains(ten))
        {
            var ghi = new ACadSharp.Tables.BlockRecord(ten);
            foreach (var h in hinh) ghi.Entities.Add(h);
            ghi.Entities.Add(new Ac.AttributeDefinition { Tag = "NHAN", Prompt = "Nhãn", InsertPoint = cho, Height = CaoChuCoDien });
            cad.BlockRecords.Add(ghi);
        }
        var chen = new Ac.Insert(cad.BlockRecords[ten]) { InsertPoint = new XYZ(goc.X, goc.Y, 0) };
        if (!string.IsNullOrWhiteSpace(nhan))
            chen.Attributes.Add(new Ac.AttributeEntity { Tag = "NHAN", Value = nhan, InsertPoint = new XYZ(neo.X, neo.Y, 0), Height = CaoChuCoDien });
        return chen;
    }

    // ── Vùng tô ─────────────────────────────────────────────────────────
    /// <summary>Vùng tô → HATCH: một vòng biên đa tuyến kín, mẫu (đặc, chuyển sắc, mẫu nhúng hay mẫu có sẵn), kiểu đảo, điểm hạt giống, màu nền.</summary>
    private static Ac.Hatch? ToAcHatch(CadHatch hatch, ACadSharp.CadDocument cad)
    {
        if (hatch.Boundary.Count < 3) return null;
        var ac = new Ac.Hatch();
        var duong = new Ac.Hatch.BoundaryPath.Polyline { IsClosed = true };
        duong.Vertices.AddRange(hatch.Boundary.Select(p => new XYZ(p.X, p.Y, 0)));
        var bien = new Ac.Hatch.BoundaryPath();
        bien.Edges.Add(duong);
        ac.Paths.Add(bien);
        ac.Style = (Ac.HatchStyleType)Math.Clamp(hatch.IslandStyle, 0, 2);
        if (hatch.HasSeedPoint) ac.SeedPoints.Add(new XY(hatch.SeedPoint.X, hatch.SeedPoint.Y));

        if (hatch.IsGradientFill)
        {
            ac.IsSolid = true;
            var cs = new Ac.HatchGradientPattern
            {
                Enabled = true,
                Name = string.IsNullOrWhiteSpace(hatch.GradientName) ? "LINEAR" : hatch.GradientName!,
                Angle = hatch.GradientAngleDeg * Math.PI / 180.0,
                Shift = hatch.GradientCentered ? 0 : 1,
                IsSingleColorGradient = hatch.GradientOneColor,
                ColorTint = hatch.GradientTint,
            };
            cs.Colors.Add(new Ac.GradientColor { Value = 0, Color = ToAcColor(hatch.GradientColorStart) });
            cs.Colors.Add(new Ac.GradientColor { Value = 1, Color = ToAcColor(hatch.GradientColorEnd) });
            ac.GradientColor = cs;
        }
        else if (hatch.IsSolidFill)
        {
            ac.IsSolid = true;
            ac.Pattern = new Ac.HatchPattern(HatchPatterns.Solid);
        }
        else
        {
            ac.IsSolid = false;
            var mau = new Ac.HatchPattern(hatch.Pattern);
            ac.PatternScale = hatch.PatternScale > 0 ? hatch.PatternScale : 1;
            ac.PatternAngle = hatch.PatternAngleDeg * Math.PI / 180.0;
            ac.IsDouble = hatch.PatternDouble;
            if (hatch.EmbeddedPattern is { } nhung)
            {
                // Mẫu nhúng đọc từ tệp: đường nét đã ở toạ độ bản vẽ theo tỉ lệ/góc hiện tại.
                foreach (var d in nhung.Baked(ac.PatternScale, hatch.PatternAngleDeg, hatch.PatternOrigin))
                {
                    var dong = new Ac.HatchPattern.Line
                    {
                        Angle = d.AngleDeg * Math.PI / 180.0,
                        BasePoint = new XY(d.BaseX, d.BaseY),
                        Offset = new XY(d.OffsetX, d.OffsetY),
                    };
                    dong.DashLengths.AddRange(d.Dashes);
                    mau.Lines.Add(dong);
                }
                ac.PatternType = nhung.FileKind is int k ? (ACadSharp.Entities.HatchPatternType)k : KieuMauTuyChinh;
            }
            else
            {
                var a = new CtxMau { tiLe = ac.PatternScale, xoay = ac.PatternAngle, hatch = hatch, mau = mau };
                double buocNguoiDung = hatch.PatternSpacingMm > 0 ? hatch.PatternSpacingMm : HatchPatterns.Ansi31SpacingMm;
                bool nguoiDung = HatchPatterns.IsUserDefined(hatch.Pattern);
                foreach (var d in HatchPatterns.LinesFor(hatch.Pattern))
                {
                    double buoc = nguoiDung ? buocNguoiDung : d.SpacingMm;
                    IReadOnlyList<double>? net = d.DashMm > 0 ? [d.DashMm, -Math.Abs(d.GapMm)] : null;
                    ThemDongMau(d.AngleDeg, buoc, 0, 0, 0, net, ref a);
                    if (hatch.PatternDouble) ThemDongMau(d.AngleDeg + 90, buoc, 0, 0, 0, net, ref a);
                }
                ac.PatternType = nguoiDung ? KieuMauNguoiDung : KieuMauDungSan;
            }
            ac.Pattern = mau;
        }

        if (hatch.BackgroundColorIndex is >= 1 and <= 255)
        {
            DamBaoApp(cad, AppMauNenVungTo);
            ac.ExtendedData.Add(cad.AppIds[AppMauNenVungTo], new ExtendedData(new ExtendedDataRecord[]
            {
                new ExtendedDataInteger32(unchecked((int)(CoPhuongThucACI | (uint)hatch.BackgroundColorIndex))),
            }));
        }
        return ac;
    }

    /// <summary>Màu nền vùng tô từ XData HATCHBACKGROUNDCOLOR (phương thức ACI); null nếu không có.</summary>
    private static int? DocMauNenVungTo(Ac.Hatch hatch)
    {
        if (hatch.ExtendedData is null || !hatch.ExtendedData.TryGet(AppMauNenVungTo, out var x)) return null;
        foreach (var r in x.Records)
        {
            if (r is not ExtendedDataInteger32 so) continue;
            uint v = unchecked((uint)so.Value);
            int aci = (int)(v & 0xFF);
            if ((v & 0xFF000000u) == CoPhuongThucACI && aci is >= 1 and <= 255) return aci;
        }
        return null;
    }

    /// <summary>Chuyển sắc đọc từ tệp: tên, góc, lệch tâm, một màu, sắc độ và hai màu đầu/cuối.</summary>
    private static void DocChuyenSacTuTep(Ac.HatchGradientPattern cs, CadHatch ve)
    {
        ve.GradientName = string.IsNullOrWhiteSpace(cs.Name) ? ve.GradientName : cs.Name;
        ve.GradientAngleDeg = cs.Angle * 180.0 / Math.PI;
        ve.GradientCentered = Math.Abs(cs.Shift) < 1e-9;
        ve.GradientOneColor = cs.IsSingleColorGradient;
        ve.GradientTint = cs.ColorTint;
        if (cs.Colors.Count > 0) ve.GradientColorStart = FromAcColor(cs.Colors[0].Color);
        if (cs.Colors.Count > 1) ve.GradientColorEnd = FromAcColor(cs.Colors[^1].Color);
    }

    // ── Kích thước ──────────────────────────────────────────────────────
    private static IEnumerable<Ac.Entity> ToAcDimension(CadDimension dim, DimStyleLibrary dimStyles) => Lap(dim, dimStyles);

    /// <summary>Điểm trên cung kích thước góc: trên tia phân giác của góc đo, cách đỉnh bằng bán kính tới điểm chữ.</summary>
    private static XYZ DiemCungTrongGoc(CadDimension dim)
    {
        double r = Vec2.Distance(dim.Start, dim.TextPoint);
        if (!(r > 1e-9)) r = Math.Max(Vec2.Distance(dim.Start, dim.End), 1);
        double goc = Math.Atan2(dim.End.Y - dim.Start.Y, dim.End.X - dim.Start.X) + dim.AngularSweepRad() / 2;
        return new XYZ(dim.Start.X + r * Math.Cos(goc), dim.Start.Y + r * Math.Sin(goc), 0);
    }

    /// <summary>
    /// Hai đầu cung theo chiều ngược kim đồng hồ đi qua điểm giữa; cờ thứ ba cho biết Start→End vốn
    /// đi thuận chiều kim đồng hồ (đã đảo).
    /// </summary>
    private static (Vec2, Vec2, bool) HaiDauNguocKim(Vec2 tam, Vec2 dau, Vec2 giua, Vec2 cuoi)
    {
        double g0 = Math.Atan2(dau.Y - tam.Y, dau.X - tam.X);
        double quet = NormalizePositive(Math.Atan2(cuoi.Y - tam.Y, cuoi.X - tam.X) - g0);
        double toiGiua = NormalizePositive(Math.Atan2(giua.Y - tam.Y, giua.X - tam.X) - g0);
        bool nguoc = toiGiua > quet;
        return nguoc ? (cuoi, dau, true) : (dau, cuoi, false);
    }

    /// <summary>Kích thước độ dài cung gốc (ARC_DIMENSION); null khi ba điểm không xác định được đường tròn.</summary>
    private static Ac.DimensionArc? TaoKichThuocCung(CadDimension dim, DimStyleLibrary dimStyles)
    {
        if (!CadDimension.TryArcCircle(dim.Start, dim.ArcMid, dim.End, out Vec2 tam, out double r) || r < 1e-9)
            return null;
        var (dau, cuoi, _) = HaiDauNguocKim(tam, dim.Start, dim.ArcMid, dim.End);
        return new Ac.DimensionArc
        {
            CenterPoint = new XYZ(tam.X, tam.Y, 0),
            FirstPoint = new XYZ(dau.X, dau.Y, 0),
            SecondPoint = new XYZ(cuoi.X, cuoi.Y, 0),
            DefinitionPoint = new XYZ(dim.DimLinePoint.X, dim.DimLinePoint.Y, 0),
            StartAngle = Math.Atan2(dau.Y - tam.Y, dau.X - tam.X),
            EndAngle = Math.Atan2(cuoi.Y - tam.Y, cuoi.X - tam.X),
            IsPartial = dim.IsArcPartial,
            HasLeader = dim.HasArcLeader,
        };
    }

    /// <summary>ARC_DIMENSION → kích thước độ dài cung: hai đầu, điểm giữa cung (trên đường tròn, giữa hai đầu) và điểm đường kích thước.</summary>
    private static CadDimension MapArcDimension(Ac.DimensionArc dim, Guid layerId, Guid levelId)
    {
        var tam = new Vec2(dim.CenterPoint.X, dim.CenterPoint.Y);
        var dau = new Vec2(dim.FirstPoint.X, dim.FirstPoint.Y);
        var cuoi = new Vec2(dim.SecondPoint.X, dim.SecondPoint.Y);
        double r = Vec2.Distance(tam, dau);
        double g0 = Math.Atan2(dau.Y - tam.Y, dau.X - tam.X);
        double quet = NormalizePositive(Math.Atan2(cuoi.Y - tam.Y, cuoi.X - tam.X) - g0);
        var giua = tam + new Vec2(r * Math.Cos(g0 + quet / 2), r * Math.Sin(g0 + quet / 2));
        return new CadDimension
        {
            Start = dau,
            End = cuoi,
            ArcMid = giua,
            DimLinePoint = new Vec2(dim.DefinitionPoint.X, dim.DefinitionPoint.Y),
            IsArcLength = true,
            IsArcPartial = dim.IsPartial,
            HasArcLeader = dim.HasLeader,
            StyleName = ReadDimStyleName(dim),
            TextOverride = ReadChuGoDe(dim),
            LayerId = layerId,
            LevelId = levelId,
        };
    }

    // ── Chỉ dẫn ─────────────────────────────────────────────────────────
    /// <summary>Khối mũi tên chuẩn theo kiểu đầu mũi tên (rỗng = mũi tên kín đặc mặc định).</summary>
    private static readonly (DimArrowheadKind Kind, string Khoi)[] KhoiMuiTen =
    [
        (DimArrowheadKind.ClosedFilled, ""), (DimArrowheadKind.Standard, ""),
        (DimArrowheadKind.ClosedBlank, "_ClosedBlank"), (DimArrowheadKind.Closed, "_Closed"),
        (DimArrowheadKind.Dot, "_Dot"), (DimArrowheadKind.ChamTron, "_Dot"),
        (DimArrowheadKind.ArchitecturalTick, "_ArchTick"), (DimArrowheadKind.Tick, "_ArchTick"),
        (DimArrowheadKind.Oblique, "_Oblique"), (DimArrowheadKind.GachCheo, "_Oblique"),
        (DimArrowheadKind.Open, "_Open"), (DimArrowheadKind.OriginIndicator, "_Origin"),
        (DimArrowheadKind.RightAngle, "_Open90"), (DimArrowheadKind.DotSmall, "_DotSmall"),
        (DimArrowheadKind.DotBlank, "_DotBlank"), (DimArrowheadKind.DotSmallBlank, "_Small"),
        (DimArrowheadKind.BoxBlank, "_BoxBlank"), (DimArrowheadKind.BoxFilled, "_BoxFilled"),
        (DimArrowheadKind.DatumTriangle, "_DatumBlank"), (DimArrowheadKind.DatumTriangleFilled, "_DatumFilled"),
        (DimArrowheadKind.Integral, "_Integral"), (DimArrowheadKind.None, "_None"),
    ];

    /// <summary>Đầu mũi tên của chỉ dẫn ghi vào XData ACAD DSTYLE: DIMLDRBLK (khối mũi tên) và DIMASZ (cỡ).</summary>
    private static void GhiDauMutDuongDan(ACadSharp.CadDocument cad, Ac.Leader acLeader, CadLeader leader)
    {
        if (leader.ArrowKind == DimArrowheadKind.None) acLeader.ArrowHeadEnabled = false;
        string khoi = KhoiMuiTen.FirstOrDefault(k => k.Kind == leader.ArrowKind).Khoi ?? "";
        var ban = new List<ExtendedDataRecord> { new ExtendedDataString(DStyle), new ExtendedDataControlString(false) };
        if (leader.ArrowSizeMm > 0)
        {
            ban.Add(new ExtendedDataInteger16(MaDimasz));
            ban.Add(new ExtendedDataReal(leader.ArrowSizeMm));
        }
        if (khoi.Length > 0)
        {
            if (!cad.BlockRecords.Contains(khoi)) cad.BlockRecords.Add(new ACadSharp.Tables.BlockRecord(khoi));
            ban.Add(new ExtendedDataInteger16(MaDimldrblk));
            ban.Add(new ExtendedDataHandle(cad.BlockRecords[khoi].Handle));
        }
        if (ban.Count == 2) return;
        ban.Add(new ExtendedDataControlString(true));
        DamBaoApp(cad, AppAcad);
        if (!acLeader.ExtendedData.ContainsKey(cad.AppIds[AppAcad]))
            acLeader.ExtendedData.Add(cad.AppIds[AppAcad], new ExtendedData(ban));
    }

    /// <summary>Đầu mũi tên và cỡ của chỉ dẫn đọc từ XData ACAD DSTYLE; thiếu thì mũi tên kín đặc, cỡ 0 (mặc định).</summary>
    private static (DimArrowheadKind, double) DocDauMutDuongDan(Ac.Leader leader)
    {
        var kieu = leader.ArrowHeadEnabled ? DimArrowheadKind.ClosedFilled : DimArrowheadKind.None;
        double co = 0;
        if (leader.ExtendedData is null || !leader.ExtendedData.TryGet(AppAcad, out var x)) return (kieu, co);
        var rs = x.Records;
        for (int i = 0; i + 1 < rs.Count; i++)
        {
            if (rs[i] is not ExtendedDataInteger16 ma) continue;
            if (ma.Value == MaDimasz && rs[i + 1] is ExtendedDataReal r && r.Value > 0 && double.IsFinite(r.Value)) { co = r.Value; i++; }
            else if (ma.Value == MaDimldrblk && rs[i + 1] is ExtendedDataHandle h)
            {
                string? ten = leader.Document?.BlockRecords.FirstOrDefault(b => b.Handle == h.Value)?.Name;
                var hop = KhoiMuiTen.FirstOrDefault(k => k.Khoi.Length > 0 && string.Equals(k.Khoi, ten, StringComparison.OrdinalIgnoreCase));
                if (hop.Khoi != null) kieu = hop.Kind;
                i++;
            }
        }
        return (kieu, co);
    }

    /// <summary>Dựng lại chỉ dẫn từ XData ZALLETIA_MLEADER dạng "ML1" (xem GhiMLeader); null nếu không đúng dạng.</summary>
    private static CadMLeader? TuXDataMLeader(List<ExtendedDataRecord> rs, Guid layerId, Guid levelId)
    {
        if (rs.Count < 8 || rs[0] is not ExtendedDataString { Value: "ML1" }) return null;
        int i = 1;
        bool Thuc(out double v) { v = 0; if (i < rs.Count && rs[i] is ExtendedDataReal r) { v = r.Value; i++; return true; } return false; }
        bool Nguyen(out int v) { v = 0; if (i < rs.Count && rs[i] is ExtendedDataInteger16 n) { v = n.Value; i++; return true; } return false; }
        if (!Thuc(out double ax) || !Thuc(out double ay) || !Thuc(out double lx) || !Thuc(out double ly)
            || !Thuc(out double dai) || !Thuc(out double cao) || !Nguyen(out int soPhu)) return null;
        var ml = new CadMLeader
        {
            ArrowPoint = new Vec2(ax, ay),
            LandingPoint = new Vec2(lx, ly),
            LandingLength = dai,
            TextHeight = cao > 0 ? cao : CadMLeader.DefaultTextHeightMm,
            LayerId = layerId,
            LevelId = levelId,
        };
        for (int k = 0; k < soPhu; k++)
        {
            if (!Thuc(out double px) || !Thuc(out double py)) return null;
            ml.ExtraArrowPoints.Add(new Vec2(px, py));
        }
        var chu = new System.Text.StringBuilder();
        if (Nguyen(out int soMang))
            for (int k = 0; k < soMang && i < rs.Count; k++, i++)
                if (rs[i] is ExtendedDataString s) chu.Append(s.Value);
        ml.Text = chu.ToString();
        return ml;
    }

    // ── Bảng ────────────────────────────────────────────────────────────
    /// <summary>
    /// Bảng → dữ liệu JSON trong từ điển ZALLETIA_TABLES (khóa theo mã bảng) cùng hình: bảng gốc ACAD_TABLE
    /// khi lượt ghi DXF nhận được; không thì khung ngoài mang khóa (X-Data ZALLETIA_TABLE) và nét/chữ phụ đánh dấu.
    /// </summary>
    private static IEnumerable<Ac.Entity> ToAcBang(CadTable table, ProjectDocument doc, ACadSharp.CadDocument cad)
    {
        string ma = "T" + table.Id.ToString("N");
        var du = new DuLieuBang
        {
            X = table.Insertion.X, Y = table.Insertion.Y, Rows = table.Rows, Cols = table.Cols,
            CellWidth = table.CellWidth, CellHeight = table.CellHeight, TextHeightMm = table.TextHeightMm,
            HasTitleRow = table.HasTitleRow, HasHeaderRow = table.HasHeaderRow,
            RowCellStyles = table.RowCellStyles, StyleName = table.StyleName ?? "", Cells = table.Cells,
        };
        LuuChuoiVaoTuDien(cad, ma, JsonSerializer.Serialize(du, JsonBang));
        if (CoTheGhiBangGoc(table))
        {
            yield return TaoBangGoc(table, doc, cad, ma);
            yield break;
        }
        TableLayout cuc = TableLayout.Build(table, doc.TableStyles);
        var diem = cuc.Lines.SelectMany(l => new[] { l.A, l.B }).ToList();
        Vec2 lo, hi;
        if (diem.Count > 0)
        {
            lo = new Vec2(diem.Min(p => p.X), diem.Min(p => p.Y));
            hi = new Vec2(diem.Max(p => p.X), diem.Max(p => p.Y));
        }
        else
        {
            lo = new Vec2(table.Insertion.X, table.Insertion.Y - table.Rows * table.CellHeight);
            hi = new Vec2(table.Insertion.X + table.Cols * table.CellWidth, table.Insertion.Y);
        }
        var khung = new Ac.LwPolyline([new XY(lo.X, lo.Y), new XY(hi.X, lo.Y), new XY(hi.X, hi.Y), new XY(lo.X, hi.Y)]) { IsClosed = true };
        GanXData(cad, khung, AppBang, new ExtendedDataInteger32(1), new ExtendedDataString(ma));
        yield return khung;
        foreach (TableLayoutLine ex in cuc.Lines)
            yield return DanhDauPhu(cad, new Ac.Line(new XYZ(ex.A.X, ex.A.Y, 0), new XYZ(ex.B.X, ex.B.Y, 0)) { Color = ToAcColor(ex.ColorIndex) });
        foreach (TableLayoutText itm in cuc.Texts)
        {
            var te = new Ac.TextEntity
            {
                Value = ChuHinhPhu(itm.Content),
                Height = itm.HeightMm > 0 ? itm.HeightMm : CaoChuKetCau,
                Rotation = itm.RotationDeg * Math.PI / 180d,
                Color = ToAcColor(itm.ColorIndex),
            };
            GhiCanhLe(te, itm.Justify, TextVerticalJustify.Baseline, itm.Position, itm.Position);
            yield return DanhDauPhu(cad, te);
        }
    }

    // ── Thuộc tính khối ─────────────────────────────────────────────────
    /// <summary>Ghi nhận bản chèn có thuộc tính để NhapThuocTinh chép thẻ sau khi đọc xong khối.</summary>
    private static void GhiNhanThuocTinh(CadBlockReference chen, Ac.Insert insert)
    {
        if (insert.Attributes.Count > 0) _banChenCoThuocTinh?.Add((chen, insert));
    }

    private static string GiaTriThuocTinh(Ac.AttributeEntity att) =>
        DichMaCuNeuCanThiet(MaUnicodeChu.GiaiChu(att.Value ?? ""), att.Style);

    private static string GiaTriThuocTinh(Ac.AttributeDefinition att) =>
        DichMaCuNeuCanThiet(MaUnicodeChu.GiaiChu(att.Value ?? ""), att.Style);

    /// <summary>Thẻ ghi ra tệp: bỏ hậu tố "#n" của thẻ trùng (xem NhapThuocTinh).</summary>
    private static string TheTrongTep(CadBlockReference chen, string tag)
    {
        int i = tag.LastIndexOf('#');
        return i > 0 && int.TryParse(tag.AsSpan(i + 1), NumberStyles.None, CultureInfo.InvariantCulture, out _) ? tag[..i] : tag;
    }

    /// <summary>Góc (độ) về khoảng (-180, 180].</summary>
    private static double ChuanHoaGocDo(double gocDo)
    {
        double g = gocDo % 360.0;
        if (g <= -180.0) g += 360.0;
        else if (g > 180.0) g -= 360.0;
        return g;
    }
}
