using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Bắt điểm gắn vào tên trong công thức CAL (END, MID, NEA, INT, CEN, QUA, PER,
/// TAN, NOR, INS, NOD, CUR, MEE, DEE, VEE, VEE1, RAD). Lõi thuần: điểm đưa vào
/// là điểm người dùng đã bấm; mỗi tên được giải thành một giá trị CAL rồi thay
/// vào biểu thức. MEE/DEE/VEE/VEE1 cần bấm 2 điểm, các tên khác bấm 1 lần.
/// </summary>
public static class CalBatDiem
{
    /// <summary>Các tên bắt điểm được hỗ trợ (phân biệt HOA/thường).</summary>
    private static readonly HashSet<string> CoHoTro = new(System.StringComparer.Ordinal)
    {
        "end", "mid", "nea", "int", "cen", "qua", "ins", "nod",
        "cur", "mee", "dee", "vee", "vee1", "rad", "per", "tan", "nor"
    };

    /// <summary>
    /// Tìm tên bắt điểm trong biểu thức: không dính chữ/số/"_"/"." phía trước,
    /// không dính chữ/số/"_" phía sau, và không phải lời gọi hàm (không theo sau
    /// bởi "(").</summary>
    private static readonly Regex MauTen = new(
        @"(?<![A-Za-z0-9_.])(vee1|vee|end|mid|nea|int|cen|qua|ins|nod|per|tan|nor|cur|mee|dee|rad)(?![A-Za-z0-9_])(?!\s*\()",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public sealed record YeuCau(string Ten, int Dau, int Dai);

    /// <summary>
    /// Names that produce a point on an object, used as reference points for later PER/TAN picks;
    /// MEE, DEE, VEE, VEE1, RAD and NOR are excluded.
    /// </summary>
    public static bool LaDiemThamChieu(string ten) =>
        ten is "end" or "mid" or "nea" or "nod" or "int" or "ins" or "cen" or "cur" or "qua" or "per" or "tan";

    public static List<YeuCau> TimYeuCau(string bieuThuc)
    {
        var ds = new List<YeuCau>();
        // Matches come back in ascending index order and never overlap, which ThayVao relies on;
        // IgnoreCase allows "END", and Ten is lowered so it agrees with the lowercase switches.
        foreach (Match m in MauTen.Matches(bieuThuc))
            ds.Add(new YeuCau(m.Value.ToLowerInvariant(), m.Index, m.Length));
        return ds;
    }

    /// <summary>
    /// TimYeuCau already lowers the name, so this check matches names written in any case.
    /// </summary>
    public static bool DaDung(YeuCau y) => CoHoTro.Contains(y.Ten);

    /// <summary>Số lần bấm cho mỗi tên: mee/dee/vee/vee1 cần 2 điểm, còn lại 1.</summary>
    public static int SoLanBam(string ten) => ten is "mee" or "dee" or "vee" or "vee1" ? 2 : 1;

    public static string CauHoi(string ten, int lan) =>
        ten switch
        {
            "cur" => "Enter a point:",
            "rad" => "Select circle, arc or polyline segment for RAD function:",
            "nor" => "Select circle, arc or polyline for NOR function:",
            "mee" or "dee" or "vee" or "vee1" =>
                (lan == 0 ? $"Select one endpoint for {ten.ToUpperInvariant()}:"
                          : $"Select another endpoint for {ten.ToUpperInvariant()}:"),
            _ => $"Select entity for {ten.ToUpperInvariant()} snap:"
        };

    /// <summary>Giải một tên bắt điểm tại điểm bấm <paramref name="diemBam"/>.
    /// <paramref name="thamChieu"/> là điểm tham chiếu dùng cho PER/TAN.</summary>
    public static bool TryGiai(string ten, Vec2 diemBam, Vec2 thamChieu, CommandContext ctx, out CalValue v)
    {
        v = default;
        switch (ten)
        {
            case "per" or "tan" or "nor":
                return TryPerTanNor(ten, diemBam, thamChieu, ctx, out v);
            // CUR = chính điểm bấm.
            case "cur":
                v = CalValue.Diem(diemBam.X, diemBam.Y);
                return true;
            // mee/dee/vee/vee1: mỗi lần bấm bắt điểm END.
            case "mee" or "dee" or "vee" or "vee1":
                return TryBatKieu(OsnapMode.End, diemBam, ctx, out v);
            case "int":
                return TryBatKieu(OsnapMode.Int, diemBam, ctx, out v);
            default:
                return TryTrenVat(ten, diemBam, ctx, out v);
        }
    }

    /// <summary>
    /// Bắt đúng loại điểm <paramref name="kieu"/> bằng cách đặt tạm
    /// <c>OsnapOverride</c> rồi gọi bộ snap; <c>finally</c> luôn khôi phục giá trị
    /// cũ. Thất bại nếu mode bắt được khác <paramref name="kieu"/>.</summary>
    private static bool TryBatKieu(OsnapMode kieu, Vec2 diemBam, CommandContext ctx, out CalValue v)
    {
        v = default;
        var truoc = ctx.Settings.OsnapOverride;
        ctx.Settings.OsnapOverride = kieu;
        try
        {
            // The override forces the snap engine to try only this mode; a different mode returned
            // means nothing of the wanted kind was under the pick.
            var (dinh, mode) = ctx.Snap.SnapWithMode(diemBam, ctx.Document, ctx.Settings,
                null, null, ctx.Camera.Scale, null, 0);
            if (mode != kieu)
                return false;
            v = CalValue.Diem(dinh.X, dinh.Y);
            return true;
        }
        finally
        {
            // The previous override is restored even when snapping throws, so the user's osnap
            // setting is never left changed.
            ctx.Settings.OsnapOverride = truoc;
        }
    }

    /// <summary>Các tên bắt trên một đối tượng (END/MID/NEA/CEN/RAD/QUA/INS/NOD):
    /// thử các đối tượng quanh điểm bấm theo thứ tự gần đến xa.</summary>
    private static bool TryTrenVat(string ten, Vec2 diemBam, CommandContext ctx, out CalValue v)
    {
        v = default;
        // The pick radius is eight units of camera scale, so it stays the same on screen at any
        // zoom.
        double bankinh = ctx.Camera.Scale * 8.0;
        // Candidates are sorted by their distance to the pick, so the nearest object that can
        // answer the name wins; objects that cannot, such as END on a circle, are skipped.
        var cands = GalbeLix.Core.Drafting.SelectionService.PickEntities(
                ctx.Document, diemBam, bankinh, ctx.Settings, false, false, false)
            .Select(e => (e, khoang: Khoang(e, diemBam))).OrderBy(x => x.khoang).Select(x => x.e);
        foreach (var e in cands)
        {
            if (TryMotVat(ten, e, diemBam, out v))
                return true;
        }
        v = default;
        return false;
    }

    /// <summary>Đổi một điểm 2D thành giá trị điểm CAL.</summary>
    private static CalValue D(Vec2 p) => CalValue.Diem(p.X, p.Y);

    private static bool TryMotVat(string ten, Entity e, Vec2 p, out CalValue v)
    {
            v = default;
            switch (ten)
            {
                case "end":
                {
                    if (e is CadLine line)
                    {
                        v = D(GanHon(p, line.Start, line.End));
                        return true;
                    }
                    if (e is CadArc arc)
                    {
                        v = D(GanHon(p, arc.Start, arc.End));
                        return true;
                    }
                    if (e is CadPolyline pl && DoanGanNhat(pl, p) is { } dn)
                    {
                        v = D(GanHon(p, dn.a, dn.b));
                        return true;
                    }
                    return false;
                }
                case "mid":
                {
                    if (e is CadLine line)
                    {
                        v = D((line.Start + line.End) * 0.5);
                        return true;
                    }
                    if (e is CadArc arc)
                    {
                        v = D(arc.Mid);
                        return true;
                    }
                    if (e is CadPolyline pl && DoanGanNhat(pl, p) is { } dn2)
                    {
                        v = D(BulgeArc.IsStraight(dn2.bulge)
                            ? (dn2.a + dn2.b) * 0.5
                            : GiuaDoanCong(dn2.a, dn2.b, dn2.bulge));
                        return true;
                    }
                    return false;
                }
                case "nea":
                {
                    if (e is CadLine line)
                    {
                        v = D(SnapEngine.ClosestOnSegment(p, line.Start, line.End));
                        return true;
                    }
                    if (e is CadCircle cir)
                    {
                        v = D(TrenDuongTron(cir.Center, cir.Radius, p));
                        return true;
                    }
                    if (e is CadArc arc && arc.TryGetCircle(out var c, out var r))
                    {
                        // If the pick projects outside the arc's sweep, the nearer end point is
                        // used instead of a point off the arc.
                        v = D(TrongCung(c, arc.Start, arc.Mid, arc.End, p)
                            ? TrenDuongTron(c, r, p)
                            : GanHon(p, arc.Start, arc.End));
                        return true;
                    }
                    // NEA on a curved pline segment is not handled and fails for that entity, so
                    // the next nearer candidate is tried.
                    if (e is CadPolyline pl && DoanGanNhat(pl, p) is { } dn3 &&
                        BulgeArc.IsStraight(dn3.bulge))
                    {
                        v = D(SnapEngine.ClosestOnSegment(p, dn3.a, dn3.b));
                        return true;
                    }
                    return false;
                }
                case "cen":
                {
                    if (TamBanKinh(e, p) is { } td)
                    {
                        v = D(td.tam);
                        return true;
                    }
                    return false;
                }
                case "rad":
                {
                    if (TamBanKinh(e, p) is { } td)
                    {
                        v = CalValue.So(td.r);
                        return true;
                    }
                    return false;
                }
                case "qua":
                {
                    if (TamBanKinh(e, p) is not { } qb)
                        return false;
                    var diems = SnapEngine.QuadrantPoints(qb.tam, qb.r)
                        .Where(q => e switch
                        {
                            CadArc arc => TrongCung(qb.tam, arc.Start, arc.Mid, arc.End, q),
                            CadPolyline plq when DimArcCommand.DoanCungCuaPolyline(plq, p) is { } cq =>
                                TrongCung(qb.tam, cq.Start, cq.Mid, cq.End, q),
                            _ => true
                        })
                        .OrderBy(q => Vec2.Distance(q, p))
                        .ToList();
                    if (diems.Count == 0)
                        return false;
                    v = D(diems[0]);
                    return true;
                }
                case "ins":
                {
                    if (e is CadBlockReference br)
                    {
                        v = D(br.Insertion);
                        return true;
                    }
                    if (e is CadText t)
                    {
                        v = D(t.Position);
                        return true;
                    }
                    return false;
                }
                case "nod":
                    if (e is CadPoint pt)
                    {
                        v = D(pt.Position);
                        return true;
                    }
                    return false;
                default:
                    return false;
            }
        }

    private static Entity VatTrenCung(Vec2 diemBam, CommandContext ctx)
    {
        var dung = GalbeLix.Core.Drafting.SelectionService.PickEntities(
                ctx.Document, diemBam, ctx.Camera.Scale * 8.0, ctx.Settings,
                false, false, false);
        // The last entity picked is taken as the topmost one; PER/TAN/NOR use only that entity and
        // do not fall back to others.
        return dung.Count > 0 ? dung[^1] : null;
    }

    /// <summary>per/tan/nor trên đối tượng nằm trên cùng tại điểm bấm. PER trên
    /// đoạn thẳng = chân vuông góc từ điểm tham chiếu; PER/TAN trên đường tròn,
    /// cung, đoạn cung của pline xem <see cref="TrenDuongTron(string, Vec2, double, System.Func{Vec2, bool}, Vec2, Vec2, out Vec2)"/>.
    /// NOR trên circle/arc/pline = vectơ (0,0,1).</summary>
    private static bool TryPerTanNor(string ten, Vec2 diemBam, Vec2 tham, CommandContext ctx, out CalValue v)
    {
        v = default;
        var e = VatTrenCung(diemBam, ctx);
        if (e == null)
            return false;
        if (ten == "nor")
        {
            if (e is not (CadCircle or CadArc or CadPolyline))
                return false;
            // NOR returns the fixed Z axis vector, since every entity here lies in the XY plane.
            v = CalValue.Diem(0, 0, 1);
            return true;
        }
        switch (e)
        {
            case CadLine line when ten == "per":
                v = D(ChanVuongGoc(tham, line.Start, line.End));
                return true;
            case CadCircle cir:
                if (!TrenDuongTron(ten, cir.Center, cir.Radius, null, tham, diemBam, out var kqt))
                    return false;
                v = D(kqt);
                return true;
            case CadArc arc when arc.TryGetCircle(out var a2c, out var a2r):
                if (!TrenDuongTron(ten, a2c, a2r, q => TrongCung(a2c, arc.Start, arc.Mid, arc.End, q),
                        tham, diemBam, out var kqa))
                    return false;
                v = D(kqa);
                return true;
            // A straight pline segment supports only PER; TAN on it fails.
            case CadPolyline pl when DoanGanNhat(pl, diemBam) is { } dn:
                if (BulgeArc.IsStraight(dn.bulge))
                {
                    if (ten != "per")
                        return false;
                    v = D(ChanVuongGoc(tham, dn.a, dn.b));
                    return true;
                }
                var giua = GiuaDoanCong(dn.a, dn.b, dn.bulge);
                // The bulge segment is turned into a three-point arc only to recover its centre
                // and radius.
                if (!new CadArc { Start = dn.a, Mid = giua, End = dn.b }.TryGetCircle(out var t2, out var t2r))
                    return false;
                if (!TrenDuongTron(ten, t2, t2r, q => TrongCung(t2, dn.a, giua, dn.b, q),
                        tham, diemBam, out var kqp))
                    return false;
                v = D(kqp);
                return true;
        }
        return false;
    }

    /// <summary>Chân vuông góc của p lên đường thẳng vô hạn qua a, b.</summary>
    private static Vec2 ChanVuongGoc(Vec2 p, Vec2 a, Vec2 b)
    {
        var d = b - a;
        double den = d.X * d.X + d.Y * d.Y;
        // A degenerate line of zero length has no direction, so the foot is taken as a to avoid
        // dividing by zero.
        if (den < 1e-24)
            return a;
        double t = ((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / den;
        return new Vec2(a.X + d.X * t, a.Y + d.Y * t);
    }

    /// <summary>PER cho đường tròn = 2 điểm tâm ± R theo hướng tới điểm tham
    /// chiếu; TAN = 2 tiếp điểm từ điểm tham chiếu. Chọn điểm gần điểm bấm nhất,
    /// chỉ trong cung nếu có <paramref name="trongCung"/>.</summary>
    private static bool TrenDuongTron(string ten, Vec2 tam, double r, System.Func<Vec2, bool> trongCung,
        Vec2 tham, Vec2 diemBam, out Vec2 kq)
    {
        kq = default;
        var kqList = new List<Vec2>();
        var u = tham - tam;
        double d = u.Length;
        if (ten == "per")
        {
            // tham trùng tâm → lấy hướng trục X.
            var dirTham = d < 1e-12 ? new Vec2(1, 0) : u * (1.0 / d);
            kqList.Add(tam + dirTham * r);
            kqList.Add(tam - dirTham * r);
        }
        else
        {
            // The 1e-9 tolerance treats a reference point just inside the circle as lying on it,
            // so rounding does not make TAN fail.
            if (d < r - 1e-9)
                return false; // tham trong đường tròn: không có tiếp tuyến
            if (d - r <= 1e-9)
                kqList.Add(tham); // trên đường tròn: chính tham
            else
            {
                // The tangent points lie at ±acos(r/d) from the direction to the reference point;
                // for example r=1, d=2 gives an offset of 60°.
                double gocTham = System.Math.Atan2(u.Y, u.X), lech = System.Math.Acos(r / d);
                kqList.Add(new Vec2(tam.X + r * System.Math.Cos(gocTham + lech), tam.Y + r * System.Math.Sin(gocTham + lech)));
                kqList.Add(new Vec2(tam.X + r * System.Math.Cos(gocTham - lech), tam.Y + r * System.Math.Sin(gocTham - lech)));
            }
        }
        bool co = false;
        double dBest = double.MaxValue;
        foreach (var q in kqList)
        {
            // On arcs, candidates outside the sweep are dropped; if none is left, the method
            // returns false.
            if (trongCung != null && !trongCung(q))
                continue;
            double dq = Vec2.Distance(q, diemBam);
            // A candidate replaces the current best only if it is closer by more than 1e-9, so on
            // a tie the first candidate in kqList is kept.
            if (co && dq >= dBest - 1e-9)
                continue;
            co = true;
            dBest = dq;
            kq = q;
        }
        return co;
    }

    /// <summary>Trong hai điểm a, b lấy điểm gần p hơn; ngang nhau thì lấy a.</summary>
    private static Vec2 GanHon(Vec2 p, Vec2 a, Vec2 b) =>
        Vec2.Distance(p, b) < Vec2.Distance(p, a) - 1e-9 ? b : a;

    /// <summary>Đoạn (a,b) gần điểm p nhất của pline có bulge (thẳng hoặc cong).</summary>
    private static (Vec2 a, Vec2 b, double bulge)? DoanGanNhat(CadPolyline pl, Vec2 p)
    {
        (Vec2 a, Vec2 b, double bulge)? best = null;
        double dBest = double.MaxValue;
        foreach (var s in pl.Segments())
        {
            double d = KhoangDoan(s.Dau, s.Cuoi, s.Bulge, p);
            if (d < dBest)
            {
                dBest = d;
                best = s;
            }
        }
        return best;
    }

    private static double KhoangDoan(Vec2 a, Vec2 b, double bulge, Vec2 p)
    {
        if (BulgeArc.IsStraight(bulge))
            return Vec2.Distance(p, SnapEngine.ClosestOnSegment(p, a, b));
        // A curved segment whose chord is zero cannot give a midpoint, so the distance to its
        // start point is used.
        if (Vec2.Distance(a, b) < 1e-12)
            return Vec2.Distance(p, a);
        // A curved segment is measured only at its ends and midpoint, which approximates its true
        // distance.
        return System.Math.Min(System.Math.Min(
            Vec2.Distance(p, a), Vec2.Distance(p, b)),
            Vec2.Distance(p, GiuaDoanCong(a, b, bulge)));
    }

    /// <summary>Điểm giữa của đoạn cung (bulge).</summary>
    private static Vec2 GiuaDoanCong(Vec2 a, Vec2 b, double bulge)
    {
        // d must be non-zero; callers reach this only for curved segments, and KhoangDoan returns
        // earlier when a and b coincide.
        double d = Vec2.Distance(a, b);
        var n = ((b - a) * (1.0 / d)).Perp();
        // The sagitta equals half the chord times the bulge; for example a=(0,0), b=(2,0), bulge 1
        // gives n=(0,1) and a midpoint at (1,-1), a half circle on the side opposite to Perp.
        return (a + b) * 0.5 - n * (d / 2.0 * bulge);
    }

    /// <summary>Điểm trên đường tròn gần p nhất.</summary>
    private static Vec2 TrenDuongTron(Vec2 tam, double r, Vec2 p)
    {
        var u = p - tam;
        return u.Length < 1e-12 ? tam + new Vec2(r, 0) : tam + u.Normalized() * r;
    }

    /// <summary>Tâm + bán kính của circle, arc, hoặc đoạn cung của pline gần p;
    /// đối tượng khác → null.</summary>
    private static (Vec2 tam, double r)? TamBanKinh(Entity e, Vec2 p)
    {
        switch (e)
        {
            case CadCircle c:
                return (c.Center, c.Radius);
            case CadArc arc when arc.TryGetCircle(out var tam, out var r):
                return (tam, r);
            case CadPolyline pl when DimArcCommand.DoanCungCuaPolyline(pl, p) is { } cung &&
                                     cung.TryGetCircle(out var tam2, out var r2):
                return (tam2, r2);
        }
        return null;
    }

    /// <summary>Khoảng cách từ điểm p tới đối tượng.</summary>
    private static double Khoang(Entity e, Vec2 p)
    {
        switch (e)
        {
            case CadLine line:
                return Vec2.Distance(p, SnapEngine.ClosestOnSegment(p, line.Start, line.End));
            case CadCircle c:
                return System.Math.Abs(Vec2.Distance(p, c.Center) - c.Radius);
            case CadArc arc:
                if (!arc.TryGetCircle(out var tam, out var r))
                    return double.MaxValue;
                // Outside the sweep, the distance is measured to the nearer end instead of to the
                // full circle.
                if (!TrongCung(tam, arc.Start, arc.Mid, arc.End, p))
                    return System.Math.Min(Vec2.Distance(p, arc.Start), Vec2.Distance(p, arc.End));
                return System.Math.Abs(Vec2.Distance(p, tam) - r);
            case CadPolyline pl:
                return pl.Segments()
                    .Select(s => KhoangDoan(s.Dau, s.Cuoi, s.Bulge, p)).DefaultIfEmpty(double.MaxValue).Min();
            case CadPoint pt:
                return Vec2.Distance(p, pt.Position);
            case CadBlockReference br:
                return Vec2.Distance(p, br.Insertion);
            case CadText t:
                return Vec2.Distance(p, t.Position);
        }
        return double.MaxValue;
    }

    /// <summary>q có nằm trong cung s→m→e quanh tâm hay không.</summary>
    private static bool TrongCung(Vec2 tam, Vec2 s, Vec2 m, Vec2 e, Vec2 q)
    {
        static double Ccw(double tu, double den)
        {
            // The % operator keeps the sign of the dividend, so a negative remainder is shifted up
            // by 2π to give a sweep in [0, 2π).
            double u = (den - tu) % (2.0 * System.Math.PI);
            return u < 0 ? u + 2.0 * System.Math.PI : u;
        }
        double Ang(Vec2 w) => System.Math.Atan2(w.Y - tam.Y, w.X - tam.X);
        double aS = Ang(s), sweep = Ccw(aS, Ang(m)), sweepE = Ccw(aS, Ang(e));
        double sweepQ = Ccw(aS, Ang(q));
        // With the middle point's sweep at or below the end's sweep, the arc runs
        // counter-clockwise from s and q must fall within that sweep; otherwise the arc runs
        // clockwise, so q must lie at or past e's sweep, or sit on s itself.
        return sweep <= sweepE ? sweepQ <= sweepE + 1e-9 : sweepQ >= sweepE - 1e-9 || sweepQ < 1e-9;
    }

    /// <summary>
    /// ds and giaTri are parallel lists: giaTri[i] must hold the values picked for ds[i], and ds
    /// must be in ascending Dau order, as TimYeuCau returns it.
    /// </summary>
    public static string ThayVao(string bieuThuc, IReadOnlyList<YeuCau> ds, IReadOnlyList<List<CalValue>> giaTri)
    {
        // thay từ cuối về đầu để vị trí không lệch
        string kq = bieuThuc;
        // Replacing from the last match backwards keeps the Dau offsets of earlier matches valid,
        // because only text after them changes length.
        for (int i = ds.Count - 1; i >= 0; i--)
            kq = kq[..ds[i].Dau] + ChuThay(ds[i].Ten, giaTri[i]) + kq[(ds[i].Dau + ds[i].Dai)..];
        return kq;
    }

    /// <summary>
    /// "R" with the invariant culture round-trips the double and always writes a dot decimal
    /// separator, so the calculator parses the same value back.
    /// </summary>
    private static string So(double x) => x.ToString("R", CultureInfo.InvariantCulture);

    private static string Vec(double x, double y, double z) =>
        $"[{So(x)},{So(y)},{So(z)}]";

    /// <summary>Chữ thay cho từng tên: RAD → số bán kính, MEE → trung điểm 2
    /// điểm, DEE → khoảng cách 2 điểm, VEE → vectơ, VEE1 → vectơ đơn vị, các tên
    /// khác → điểm.</summary>
    private static string ChuThay(string ten, List<CalValue> g)
    {
        switch (ten)
        {
            case "rad":
                // The number is wrapped in parentheses so that a formula such as 2*rad^2 keeps its
                // precedence after substitution.
                return $"({So(g[0].Num)})";
            case "mee":
                return Vec((g[0].X + g[1].X) / 2.0, (g[0].Y + g[1].Y) / 2.0, (g[0].Z + g[1].Z) / 2.0);
            case "dee":
            {
                double dx = g[1].X - g[0].X, dy = g[1].Y - g[0].Y;
                // DEE measures only in XY; Z of the two picks is ignored, unlike MEE and VEE,
                // which carry Z through.
                return $"({So(System.Math.Sqrt(dx * dx + dy * dy))})";
            }
            case "vee":
                return Vec(g[1].X - g[0].X, g[1].Y - g[0].Y, g[1].Z - g[0].Z);
            case "vee1":
            {
                // vectơ đơn vị trong mặt phẳng XY; hai điểm trùng nhau → "(1/0)".
                double dx = g[1].X - g[0].X, dy = g[1].Y - g[0].Y;
                double d = System.Math.Sqrt(dx * dx + dy * dy);
                // Two coincident picks give the text "(1/0)" instead of a vector, so the evaluated
                // formula fails rather than silently using a zero direction.
                return d < 1e-12 ? "(1/0)" : Vec(dx / d, dy / d, 0);
            }
            default:
                return Vec(g[0].X, g[0].Y, g[0].Z);
        }
    }
}
