/*
 * Lookup and text helpers shared by the unit and duct commands, built over the document's active
 * entities. They find runs and units by tag or by selection, pick the next free tag, and find the
 * run nearest to a point or the runs whose ends lie near it. They also give the airflow direction
 * at a run end and build one-line summaries. No state is kept: each call queries ActiveEntities
 * again.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Phần dùng chung giữa ACUNIT (vẽ dàn) và DUCT (vẽ tuyến ống gió) — Lát HVAC.1.
/// </summary>
internal static class HvacShared
{
    /// <summary>Dung sai bắt tuyến ống gió vào dàn: 2 m.</summary>
    public const double SnapToRunMm = 2000;

    /// <summary>
    /// Both lists are materialized on each call, so callers can enumerate them while the document
    /// changes.
    /// </summary>
    public static List<AecDuctRun> Runs(CommandContext ctx) =>
        ctx.Document.ActiveEntities.OfType<AecDuctRun>().ToList();

    public static List<AecAcUnit> Units(CommandContext ctx) =>
        ctx.Document.ActiveEntities.OfType<AecAcUnit>().ToList();

    /// <summary>
    /// A blank tag returns null instead of matching untagged units; comparison ignores case, and if
    /// two units share a tag the first one wins.
    /// </summary>
    public static AecAcUnit? FindUnitByTag(CommandContext ctx, string tag)
    {
        string t = (tag ?? "").Trim();
        return t.Length == 0
            ? null
            : Units(ctx).FirstOrDefault(u => string.Equals(u.Tag, t, StringComparison.OrdinalIgnoreCase));
    }

    public static AecDuctRun? FindRunByTag(CommandContext ctx, string tag)
    {
        string t = (tag ?? "").Trim();
        return t.Length == 0
            ? null
            : Runs(ctx).FirstOrDefault(r => string.Equals(r.Tag, t, StringComparison.OrdinalIgnoreCase));
    }

    public static AecAcUnit? SelectedUnit(CommandContext ctx)
    {
        // Returns a unit only when exactly one unit is selected; any other count gives null.
        var sel = ctx.Document.SelectedEntities().OfType<AecAcUnit>().ToList();
        return sel.Count == 1 ? sel[0] : null;
    }

    public static AecDuctRun? SelectedRun(CommandContext ctx)
    {
        var sel = ctx.Document.SelectedEntities().OfType<AecDuctRun>().ToList();
        return sel.Count == 1 ? sel[0] : null;
    }

    /// <summary>Nhãn dàn kế tiếp theo loại dàn.</summary>
    public static string NextUnitTag(CommandContext ctx, AcUnitKind kind)
    {
        // Takes the first prefix-n not already used, counting from 1 and filling gaps: with X-1
        // and X-3 present it returns X-2. Case is ignored, so "x-2" also counts as taken.
        HashSet<string> hien = new(
            Units(ctx).Select(u => u.Tag), StringComparer.OrdinalIgnoreCase);
        string goc = AecAcUnit.TagPrefix(kind);
        for (int i = 1; ; i++)
        {
            string ung = $"{goc}-{i}";
            if (hien.Add(ung)) return ung;
        }
    }

    /// <summary>Nhãn tuyến kế tiếp: OG-1, OG-2…</summary>
    public static string NextRunTag(CommandContext ctx)
    {
        // Same gap-filling search as NextUnitTag, with the fixed prefix OG.
        HashSet<string> hien = new(Runs(ctx).Select(r => r.Tag), StringComparer.OrdinalIgnoreCase);
        for (int i = 1; ; i++)
        {
            string ung = $"OG-{i}";
            if (hien.Add(ung)) return ung;
        }
    }

    /// <summary>Tuyến gần nhất với điểm, trong phạm vi mm.</summary>
    public static AecDuctRun? NearestRun(CommandContext ctx, Vec2 p, double phamViMm)
    {
        AecDuctRun? tot = null;
        // The best distance starts at the range, so only segments within range can win; with <=, a
        // later segment at an equal distance replaces an earlier one. Runs with fewer than two
        // points contribute no segments.
        double mucTot = phamViMm;
        foreach (var r in Runs(ctx))
        {
            for (int i = 1; i < r.Path.Count; i++)
            {
                double d = CadLine.PointToSegmentDistance(p, r.Path[i - 1], r.Path[i]);
                if (d <= mucTot) { mucTot = d; tot = r; }
            }
        }
        return tot;
    }

    /// <summary>
    /// Ranks runs by the distance from p to the nearer of their two ends, nearest first; a run with
    /// no points gets MaxValue and is always filtered out.
    /// </summary>
    public static List<AecDuctRun> RunsEndingNear(CommandContext ctx, Vec2 p, double phamViMm) =>
        Runs(ctx)
            .Select(r => (r, d: KhoangCachDauMut(r, p)))
            .Where(x => x.d <= phamViMm)
            .OrderBy(x => x.d)
            .Select(x => x.r)
            .ToList();

    private static double KhoangCachDauMut(AecDuctRun r, Vec2 p) =>
        r.Path.Count == 0 ? double.MaxValue
            : Math.Min(Vec2.Distance(r.Path[0], p), Vec2.Distance(r.Path[^1], p));

    /// <summary>Hướng gió đi VÀO một đầu tuyến — dùng cho cút góc tự động theo tuyến.</summary>
    public static Vec2? DirectionInto(AecDuctRun r, Vec2 p, double phamViMm)
    {
        // The end point is tested before the start, so if both ends are in range the end wins. The
        // direction points outward past that end: for the path (0,0)→(1000,0) with p at (1000,0),
        // the result is (1,0).
        if (r.Path.Count < 2) return null;
        if (Vec2.Distance(r.Path[^1], p) <= phamViMm) return KhacKhong(r.Path[^1] - r.Path[^2]);
        if (Vec2.Distance(r.Path[0], p) <= phamViMm) return KhacKhong(r.Path[0] - r.Path[1]);
        return null;
    }

    /// <summary>Hướng gió đi RA khỏi một đầu tuyến.</summary>
    public static Vec2? DirectionOutOf(AecDuctRun r, Vec2 p, double phamViMm)
    {
        if (r.Path.Count < 2) return null;
        // The start is tested first and the direction points into the run: for the same path with
        // p at (0,0), the result is (1,0).
        if (Vec2.Distance(r.Path[0], p) <= phamViMm) return KhacKhong(r.Path[1] - r.Path[0]);
        if (Vec2.Distance(r.Path[^1], p) <= phamViMm) return KhacKhong(r.Path[^2] - r.Path[^1]);
        return null;
    }

    /// <summary>
    /// Returns the normalized vector only when its length is at least 0.5, so a caller gets either
    /// a unit direction or null.
    /// </summary>
    private static Vec2? KhacKhong(Vec2 v)
    {
        Vec2 h = v.Normalized();
        return h.Length < 0.5 ? null : h;
    }

    /// <summary>Câu tóm tắt một tuyến cho người xem.</summary>
    public static string Describe(AecDuctRun r, DuctRunTally s) =>
        $"{(string.IsNullOrWhiteSpace(r.Tag) ? "(chưa đặt nhãn)" : r.Tag)} — {r.ShapeLabel} {r.SizeLabel} ({r.RoleLabel}), " +
        $"Ø tương đương {s.EquivalentDiameterMm:0} mm, dài {s.PlanLengthMm / 1000:0.0} m, " +
        $"{s.TerminalCount} miệng gió {s.CarriedAirflowM3H:0} m³/h, {s.VelocityMs:0.0} m/s";

    public static string DescribeUnit(AecAcUnit u, AcUnitTally s) =>
        $"{u.PlanLabel} — {u.KindLabel}, {u.CoolingCapacityW:0} W " +
        $"(≈{u.CoolingCapacityBtuH:0} BTU/h), gió dàn {s.UnitAirflowM3H:0} m³/h, " +
        $"{s.RunCount} tuyến, cấp {s.SupplyAirflowM3H:0} / hồi {s.ReturnAirflowM3H:0} m³/h";

    /// <summary>Rút gọn danh sách tên thành một dòng: tối đa 6 tên đầu.</summary>
    public static string VaiCai(IEnumerable<string> ten)
    {
        // Blank names are skipped and at most six are kept; the ellipsis is appended whenever any
        // name is kept, even when fewer than six exist.
        var list = ten.Where(x => !string.IsNullOrWhiteSpace(x)).Take(6).ToList();
        return list.Count == 0 ? "(chưa đặt nhãn)" : string.Join(", ", list) + "…";
    }
}
