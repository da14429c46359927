using System;
using System.Collections.Generic;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// BLEND — nối hai nét mở bằng một đường cong tiếp tuyến.
/// Hai nét có thể cắt nhau hoặc cách nhau một khe hở, không cần cùng lớp: nét nối xuất hiện ở
/// lớp hiện hành.
/// Chế độ Tangent: spline bậc 3 bốn điểm điều khiển P0..P3, P0 = đầu nét thứ nhất, P3 = đầu nét thứ hai,
/// P1 = P0 + d·Ra₁, P2 = P3 + d·Ra₂ với d = |P0−P3|/3 — P1 nằm trên phương đi ra của nét một, P2 trên
/// phương đi ra của nét hai, nên đường nối tiếp tuyến với cả hai nét.
/// Chế độ Smooth: spline bậc 5 sáu điểm điều khiển; hai điểm kề đầu mút cách đầu mút c = 0,2·|P0−P3| theo
/// phương đi ra, hai điểm giữa được lệch về phía tâm cong của nét một đoạn min(1,25·κ·c²; 0,5·|P0−P3|) và
/// đặt dọc phương đi ra sao cho tích phân bình phương đạo hàm cấp ba của đường nối nhỏ nhất.
/// </summary>
public sealed class BlendCommand : CadCommandBase
{
    public override string Name => "BLEND";

    private const string Prompt1 = "Select first object or [CONtinuity]:";
    private const string Prompt2 = "Select second object:";

    private Buoc _buoc = Buoc.Net1;
    private Entity? _net1;
    private DauNoi _dau1;

    /// <summary>Một đầu của nét mở, để đó mà nối: điểm ấy và phương đi ra khỏi nét qua điểm đó.</summary>
    /// <param name="Diem">Đầu nét — điểm đầu hoặc điểm cuối của đường nối.</param>
    /// <param name="Ra">Phương đi ra khỏi nét, qua đầu ấy — đơn vị.</param>
    /// <param name="DoCong">Độ cong của nét tại đầu ấy — đường thẳng bằng 0.</param>
    /// <param name="VeTam">Hướng từ đầu ấy về tâm đường cong; bằng không nếu độ cong bằng 0.</param>
    internal readonly record struct DauNoi(Vec2 Diem, Vec2 Ra, double DoCong, Vec2 VeTam);

    public override void Start(CommandContext ctx)
    {
        _net1 = null;
        _buoc = Buoc.Net1;
        Prompt = Prompt1;
        ctx.Msg($"Continuity = {(ctx.Settings.BlendSmooth ? "Smooth" : "Tangent")}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string chu = text.Trim().ToUpperInvariant();

        if (_buoc == Buoc.KieuLienTuc)
        {
            // Empty input keeps the current mode and returns to the first prompt; an unknown
            // keyword stays on this prompt.
            if (chu.Length > 0)
            {
                if ("TANGENT".StartsWith(chu, StringComparison.Ordinal))
                    ctx.Settings.BlendSmooth = false;
                else if ("SMOOTH".StartsWith(chu, StringComparison.Ordinal))
                    ctx.Settings.BlendSmooth = true;
                else
                {
                    ctx.Msg("Invalid option keyword.");
                    return CommandResult.Continue;
                }
            }
            _buoc = Buoc.Net1;
            Prompt = Prompt1;
            return CommandResult.Continue;
        }

        // At least three letters are required so short input such as "C" is not taken as the
        // CONtinuity keyword.
        if (_buoc == Buoc.Net1 && chu.Length >= 3
            && "CONTINUITY".StartsWith(chu, StringComparison.Ordinal))
        {
            _buoc = Buoc.KieuLienTuc;
            Prompt = $"Enter continuity [Tangent/Smooth] <{(ctx.Settings.BlendSmooth ? "Smooth" : "Tangent")}>:";
            return CommandResult.Continue;
        }

        ctx.Msg(_buoc == Buoc.Net1 ? "Invalid option keyword." : "Select second object.");
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_buoc == Buoc.KieuLienTuc)
        {
            return CommandResult.Continue;      // BLEND bỏ qua điểm bấm khi đang hỏi CONtinuity
        }
        // BLEND tìm nét ngay chỗ bấm, trong bán kính pick 8 lần tỉ lệ camera.
        double pick = ctx.Camera.Scale * 8.0;
        var net = SelectionService.PickEntity(ctx.Document, point, pick, ctx.Settings,
            false, false, false);
        if (net == null)
        {
            ctx.Msg("BLEND: không trúng nét nào — chỉ lại.");
            return CommandResult.Continue;
        }
        if (!TryDau(net, point, out var dau))
        {
            ctx.Msg("BLEND: chỉ nối được nét hở — đoạn thẳng, cung, đa tuyến hở hoặc spline hở.");
            return CommandResult.Continue;
        }
        if (_net1 == null)
        {
            _net1 = net;
            _dau1 = dau;
            _buoc = Buoc.Net2;
            Prompt = Prompt2;
            return CommandResult.Continue;
        }
        if (ReferenceEquals(net, _net1))
        {
            ctx.Msg("BLEND: cần hai nét khác nhau.");
            return CommandResult.Continue;
        }
        return Chot(ctx, dau);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_buoc == Buoc.KieuLienTuc)
        {
            // Enter khi hỏi CONtinuity — giữ nguyên kiểu liên tục hiện hành.
            return OnText("", ctx);
        }
        ctx.Msg(_net1 == null ? "BLEND: chỉ vào nét thứ nhất." : "BLEND: chỉ vào nét thứ hai.");
        return CommandResult.Continue;
    }

    private CommandResult Chot(CommandContext ctx, DauNoi dau2)
    {
        // Coincident ends would give L = 0 and collapse every control point onto one spot, so the
        // command ends without adding anything.
        if (Vec2.Distance(_dau1.Diem, dau2.Diem) < 1e-9)
        {
            ctx.Msg("BLEND: hai đầu đang trùng nhau, không có gì để nối.");
            return CommandResult.Completed;
        }
        var spline = new CadSpline
        {
            Kieu = KieuSpline.DinhDieuKhien,
            Degree = ctx.Settings.BlendSmooth ? 5 : 3,
            ControlPoints = DinhDieuKhien(_dau1, dau2, ctx.Settings.BlendSmooth),
            LayerId = ctx.Document.CurrentLayerId,
            LevelId = ctx.Document.ActiveLevelId,
        };
        LweightCommand.ApplyCurrentLineweight(spline, ctx);
        ctx.AddWithUndo(spline, Name);
        ctx.Msg("BLEND: đã nối — đường cong tiếp tuyến với cả hai nét.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Điểm điều khiển của đường nối.
    /// <para><paramref name="muot"/> = <see langword="false"/> ⇒ Tangent: P0, P0 + d·Ra₁, P3 + d·Ra₂, P3 với d = L/3.</para>
    /// <para>Smooth: P0, P1 = P0 + c·Ra₁, P0 + t·Ra₁ + δ₁·VeTam₁, P3 + u·Ra₂ + δ₂·VeTam₂, P4 = P3 + c·Ra₂, P3 với
    /// c = 0,2·L và δ = min(1,25·κ·c²; 0,5·L). t và u làm cực tiểu J(t, u) — tích phân bình phương đạo hàm cấp
    /// ba của spline bậc 5; J bậc hai theo (t, u) nên sáu giá trị mẫu đủ xác định nó. Nếu định thức của hệ
    /// suy biến thì t = u = 0,4·L.</para>
    /// </summary>
    internal static List<Vec2> DinhDieuKhien(DauNoi d1, DauNoi d2, bool muot)
    {
        Vec2 p0 = d1.Diem;
        Vec2 p3 = d2.Diem;

        double L = Vec2.Distance(p0, p3);

        if (!muot) // chế độ Tangent
        {
            // With L = 9 each inner control point sits 3 along its outgoing direction, so the
            // cubic leaves each end along that end's tangent.
            double cach = L / 3.0;
            return
            [
                p0,
                p0 + d1.Ra * cach,
                p3 + d2.Ra * cach,
                p3,
            ];
        }

        double c = 0.2 * L;
        Vec2 p1 = p0 + d1.Ra * c;
        Vec2 p2 = p3 + d2.Ra * c;
        // Offset toward the centre of curvature grows with κ·c² but is capped at half the chord;
        // for example L = 10, c = 2, κ = 0.1 gives min(0.5, 5) = 0.5.
        double mut1 = Math.Min(1.25 * d1.DoCong * c * c, 0.5 * L);
        double mut2 = Math.Min(1.25 * d2.DoCong * c * c, 0.5 * L);
        Vec2 lech1 = d1.VeTam * mut1;
        Vec2 lech2 = d2.VeTam * mut2;

        // Ma trận Gram của ba đa thức Bernstein bậc 2: ∫Bᵢ·Bⱼ = C(2,i)·C(2,j) / (C(4,i+j)·5).
        double[] gheYTu = [1.0, 2.0, 1.0];
        double[] gheDat = [1.0, 4.0, 6.0, 4.0, 1.0];
        // Gram(i, j) = C(2,i)·C(2,j) / (C(4,i+j)·5); for example Gram(1,1) = 2·2/(6·5) = 2/15.
        double Gram(int y, int an) => gheYTu[y] * gheYTu[an] / (gheDat[y + an] * 5.0);

        double J(double a, double b)
        {
            Vec2 q1 = p0 + d1.Ra * a + lech1;
            Vec2 q2 = p3 + d2.Ra * b + lech2;
            // Sai phân bậc ba của đa giác điều khiển p0, p1, q1, q2, p2, p3
            Vec2 q3 = q2 - q1 * 3.0 + p1 * 3.0 - p0;
            Vec2 q4 = p2 - q2 * 3.0 + q1 * 3.0 - p1;
            Vec2 q5 = p3 - p2 * 3.0 + q2 * 3.0 - q1;
            Vec2[] q = [q3, q4, q5];
            double t = 0.0;
            for (int y = 0; y < 3; y++)
                for (int z = 0; z < 3; z++)
                    t += Vec2.Dot(q[y], q[z]) * Gram(y, z);
            return t;
        }

        // J(t, u) = aZb·t² + aZ1·u² + rr·t·u + b·t + c1·u + f
        double f = J(0, 0);
        double g = J(1, 0);
        double h = J(-1, 0);
        double i = J(0, 1);
        double j = J(0, -1);
        double x = J(1, 1);
        // J is quadratic in (t, u), so six samples recover it exactly: aZb =
        // (J(1,0)+J(−1,0)−2J(0,0))/2, aZ1 likewise in u, rr from J(1,1), and b, c1 as central
        // differences.
        double aZb = (g + h - 2.0 * f) / 2.0;
        double aZ1 = (i + j - 2.0 * f) / 2.0;
        double rr = x - g - i + f;
        double b = (g - h) / 2.0, c1 = (i - j) / 2.0;

        // Setting both partial derivatives to zero gives 2·aZb·t + rr·u = −b and rr·t + 2·aZ1·u =
        // −c1; this is that 2×2 system's determinant, solved by Cramer's rule below.
        double dinhThuc = 4.0 * aZb * aZ1 - rr * rr;

        double t, u;
        // A near-zero determinant means no unique minimum; the fallback puts both middle points at
        // 0.4·L, for example 4 when L = 10.
        if (Math.Abs(dinhThuc) < 1e-18)
        {
            t = u = 0.4 * L;
        }
        else
        {
            t = (-b * 2.0 * aZ1 + c1 * rr) / dinhThuc;
            u = (-c1 * 2.0 * aZb + b * rr) / dinhThuc;
        }

        return
        [
            p0,
            p1,
            p0 + d1.Ra * t + lech1,
            p3 + d2.Ra * u + lech2,
            p2,
            p3,
        ];
    }

    /// <summary>
    /// Đầu nét gần con trỏ và phương đi ra khỏi nét tại đầu ấy.
    /// </summary>
    public static bool TryDauVaHuong(Entity net, Vec2 conTro, out Vec2 dau, out Vec2 huong)
    {
        bool ok = TryDau(net, conTro, out var dn);
        dau = dn.Diem;
        huong = dn.Ra;
        return ok;
    }

    /// <summary>
    /// Đầu nét gần con trỏ, với phương đi ra, độ cong và hướng về tâm cong tại đầu ấy.
    /// </summary>
    internal static bool TryDau(Entity net, Vec2 conTro, out DauNoi ketQua)
    {
        ketQua = default;

        switch (net)
        {
            case CadLine line:
                {
                    var (dau, kia) = (a: Thang(line.Start, line.End), b: Thang(line.End, line.Start));
                    return ChonDau(conTro, dau, kia, out ketQua);
                }

            case CadArc arc when arc.TryGetCircle(out var tam, out var r) && r >= 1e-12:
                {
                    // Sign of the cross product of Start→Mid and Start→End tells whether the arc
                    // runs counter-clockwise, which fixes the tangent sense at both ends.
                    bool ccw = Vec2.Cross(arc.Mid - arc.Start, arc.End - arc.Start) > 0;
                    return ChonDau(conTro,
                        DauCung(arc.Start, tam, r, ccw, laDauCuoi: false),
                        DauCung(arc.End, tam, r, ccw, laDauCuoi: true),
                        out ketQua);
                }

            case CadPolyline poly when !poly.IsClosed && poly.Vertices.Count >= 2:
                {
                    var dinh = poly.Vertices;
                    int n = dinh.Count;
                    return ChonDau(conTro,
                        DauDoan(dinh[0], dinh[1], poly.BulgeAt(0), laDauCuoi: false),
                        DauDoan(dinh[n - 1], dinh[n - 2], poly.BulgeAt(n - 2), laDauCuoi: true),
                        out ketQua);
                }

            case CadEllipse el when !el.IsFull && el.MajorRadius >= 1e-12
                                     && el.MinorRadius >= 1e-12:
                {
                    double u0 = el.StartParam;
                    double u1 = el.StartParam + el.Sweep;
                    return ChonDau(conTro,
                        DauElip(el, u0, laDauCuoi: false),
                        DauElip(el, u1, laDauCuoi: true),
                        out ketQua);
                }

            // Spline hở có ít nhất hai điểm điều khiển: lấy mẫu rồi tính đầu nét từ ba mẫu ở mỗi đầu.
            case CadSpline spline when !spline.IsClosed && spline.ControlPoints.Count >= 2:
                {
                    const int soMau = 16;
                    var mau = spline.SamplePoints(soMau);
                    // Each end needs three distinct samples to estimate curvature.
                    if (mau.Count < 3)
                    {
                        return false;
                    }
                    return ChonDau(conTro,
                        DauMau(mau, 0, 1, 2),
                        DauMau(mau, mau.Count - 1, mau.Count - 2, mau.Count - 3),
                        out ketQua);
                }

            default:
                return false;
        }
    }

    private static DauNoi Thang(Vec2 dau, Vec2 kia)
    {
        var d = dau - kia;
        double len = d.Length;
        return new DauNoi(dau, len < 1e-12 ? Vec2.Zero : d * (1.0 / len), 0.0, Vec2.Zero);
    }

    /// <summary>Đầu một cung tròn tâm <paramref name="tam"/> bán kính <paramref name="r"/>, chiều ngược kim = <paramref name="ccw"/>.</summary>
    private static DauNoi DauCung(Vec2 diem, Vec2 tam, double r, bool ccw, bool laDauCuoi)
    {
        var kyBan = (diem - tam).Normalized();
        // Tangent is the radius direction rotated a quarter turn, flipped for clockwise arcs; the
        // start end then negates it so Ra always points out of the stroke.
        var tt = ccw ? kyBan.Perp() : -kyBan.Perp();
        return new DauNoi(diem, laDauCuoi ? tt : -tt, 1.0 / r, -kyBan);
    }

    /// <summary>Đầu một đoạn đa tuyến: đoạn thẳng, hoặc cung tròn dựng từ độ phồng <paramref name="bulge"/>.</summary>
    private static DauNoi DauDoan(Vec2 dau, Vec2 kia, double bulge, bool laDauCuoi)
    {
        if (BulgeArc.IsStraight(bulge))
        {
            return Thang(dau, kia);
        }
        var a = laDauCuoi ? kia : dau;      // điểm đầu và điểm cuối theo chiều đa tuyến
        var b = laDauCuoi ? dau : kia;
        // Bulge is the tangent of a quarter of the included angle, so the angle at the centre is
        // 4·atan(bulge); a bulge of 1 gives a half circle.
        double goc = 4.0 * Math.Atan(bulge);        // góc ở tâm của cung
        double lng = Vec2.Distance(a, b);
        if (lng < 1e-12)
        {
            return Thang(dau, kia);
        }
        var ngang = (b - a) * (1.0 / lng);
        var doc = ngang.Perp();
        // Distance from chord midpoint to centre is half the chord divided by tan(angle/2); its
        // sign follows the bulge, putting the centre on the correct side.
        double d = lng / 2.0 / Math.Tan(goc / 2.0);
        var tam = (a + b) * 0.5 + doc * d;
        double r = Vec2.Distance(tam, dau);
        return DauCung(dau, tam, r, bulge > 0, laDauCuoi);
    }

    /// <summary>
    /// Đầu elip tại tham số <paramref name="t"/>: đạo hàm bậc một và bậc hai tính bằng sai phân trung tâm,
    /// từ đó ra phương đi, độ cong và hướng về tâm cong.
    /// </summary>
    private static DauNoi DauElip(CadEllipse el, double t, bool laDauCuoi)
    {
        const double h = 1e-5;

        var p = el.PointAt(t);
        var pTru = el.PointAt(t - h);
        var pCong = el.PointAt(t + h);
        // Central differences with step 1e-5 give the first and second derivative; curvature is
        // |x′ × x″| / |x′|³.
        var tanVct = (pCong - pTru) * (1.0 / (2 * h));
        var accVct = (pCong - p * 2.0 + pTru) * (1.0 / (h * h));
        double lng = tanVct.Length;
        if (lng < 1e-12)
        {
            return new DauNoi(p, Vec2.Zero, 0.0, Vec2.Zero);
        }
        var tt = tanVct * (1.0 / lng);
        double curv = Math.Abs(Vec2.Cross(tanVct, accVct)) / (lng * lng * lng);
        // Thành phần pháp của đạo hàm bậc hai chỉ về phía tâm cong.
        var pha = accVct - tt * Vec2.Dot(accVct, tt);
        var veTam = pha.Length < 1e-12 ? Vec2.Zero : pha.Normalized();
        return new DauNoi(p, laDauCuoi ? tt : -tt, curv, veTam);
    }

    /// <summary>
    /// Đầu nét từ ba điểm mẫu liên tiếp <paramref name="i0"/>, <paramref name="i1"/>, <paramref name="i2"/>:
    /// phương đi theo hai mẫu đầu, độ cong của đường tròn qua ba điểm (4·diện tích / tích ba cạnh).
    /// </summary>
    private static DauNoi DauMau(IReadOnlyList<Vec2> m, int i0, int i1, int i2)
    {
        var b = m[i0] - m[i1];
        double lng = b.Length;
        if (lng < 1e-12)
        {
            return new DauNoi(m[i0], Vec2.Zero, 0.0, Vec2.Zero);
        }

        var c10 = m[i1] - m[i0];
        var c20 = m[i2] - m[i1];
        var c21 = m[i2] - m[i0];
        double acc = Math.Abs(Vec2.Cross(c10, c21)) / 2.0;      // diện tích tam giác ba mẫu
        double tich = c10.Length * c20.Length * c21.Length;
        // Curvature of the circle through three samples is 4·area / product of sides; collinear
        // samples give area 0 and therefore κ = 0.
        double doCong = tich < 1e-18 ? 0.0 : 4.0 * acc / tich;

        var veTam = Vec2.Zero;
        if (doCong > 0.0)
        {
            // Thành phần của điểm giữa vuông góc với dây cung, đảo chiều
            var u = (m[i2] - m[i0]).Normalized();
            var mid = (m[i0] + m[i2]) * 0.5;
            var half = m[i1] - mid;
            // The middle sample bulges away from the centre relative to the chord, so the negated
            // perpendicular part points toward the centre.
            veTam = -(half - u * Vec2.Dot(half, u)).Normalized();
        }

        return new DauNoi(m[i0], b * (1.0 / lng), doCong, veTam);
    }

    /// <summary>
    /// Chọn đầu nét gần con trỏ hơn. Nếu phương đi tại đầu ấy bằng không thì BLEND không nối được — báo
    /// thay vì nối sai.
    /// </summary>
    private static bool ChonDau(Vec2 conTro, DauNoi a, DauNoi b, out DauNoi ketQua)
    {
        ketQua = Vec2.Distance(conTro, a.Diem) <= Vec2.Distance(conTro, b.Diem) ? a : b;
        // Ra is either a unit vector or zero, so a length above 0.5 only rejects a degenerate end;
        // ties in distance pick the first end.
        return ketQua.Ra.Length > 0.5;
    }

    private enum Buoc
    {
        Net1,
        Net2,
        KieuLienTuc,
    }
}
