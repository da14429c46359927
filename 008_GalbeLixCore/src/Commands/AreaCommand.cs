/*
 * The AREA command measures area and perimeter in one of three ways: from picked vertices (using
 * the shoelace formula), from a picked entity, or from a number the user types. It stores the
 * result in DraftingSettings. OnPoint either collects vertices or, once object mode is on, passes
 * the point to MeasureObject. OnEnter and OnText decide when the command finishes, and every
 * measurement goes through Report. Report writes AreaValue, PerimeterValue, AreaLastRun and the
 * message into settings. After A or S, Report keeps a running total in _tong across several
 * measurements and keeps the command open until Enter.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

public sealed class AreaCommand : CadCommandBase
{
    /// <summary>
    /// Fallback used by ResolveValue and EnsureDefaults when the stored AreaValue is NaN or
    /// infinite.
    /// </summary>
    public const double DefaultValue = 0.0;

    /// <summary>
    /// Manually picked vertices, in click order; Enter needs at least three of them to compute an
    /// area.
    /// </summary>
    private readonly List<Vec2> _pts = new();

    /// <summary>
    /// Sets how Report treats a measurement: Thuong finishes after one result, while Cong adds each
    /// valid area to _tong and Tru subtracts it, both keeping the command alive.
    /// </summary>
    private enum CheDo
    {
        Thuong = 0,
        Cong = 1,
        Tru = 2,
    }

    /// <summary>
    /// When true, the next point picks an entity instead of adding a vertex; it is only turned on
    /// while no vertex has been picked.
    /// </summary>
    private bool _objectMode;
    private CheDo _cheDo = CheDo.Thuong;
    /// <summary>
    /// Running total for Cong/Tru; it is reset only in Start, so switching between A and S between
    /// measurements keeps it.
    /// </summary>
    private double _tong;

    public override bool BoTapChonSanKhiBatDau => true;

    public override string Name => "AREA";

    /// <summary>
    /// Resets all per-run state so a reused instance starts clean; the prompt default shows the
    /// stored area, e.g. 12.5 as "12.5" and NaN as "0".
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _pts.Clear();
        _objectMode = false;
        _cheDo = CheDo.Thuong;
        _tong = 0;
        var v = ResolveValue(ctx.Settings);
        Prompt = $"AREA — chỉ đỉnh đầu, O=object, A=cộng, S=trừ, Enter để tính area <{FormatNumber(v)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Clears the rubber band and shows the Cong or Tru prompt; anything other than Cong gets the
    /// Tru text, so it is only called after a non-Thuong mode is set.
    /// </summary>
    private void DatPromptCheDo()
    {
        RubberBandFrom = null;
        Prompt = _cheDo == CheDo.Cong
            ? "AREA (cộng) — chỉ đỉnh đầu, O=object, S=trừ, Enter để thoát:"
            : "AREA (trừ) — chỉ đỉnh đầu, O=object, A=cộng, Enter để thoát:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_objectMode)
            return MeasureObject(point, ctx);

        // Each vertex becomes the rubber band anchor, so the next segment previews from the last
        // pick.
        _pts.Add(point);
        RubberBandFrom = point;
        Prompt = _pts.Count < 3 ? "Chỉ đỉnh tiếp:" : "Chỉ đỉnh tiếp (Enter để tính):";
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Ở chế độ cộng/trừ Enter tại prompt chọn hình sẽ quay về prompt chế độ (không phát
        // sinh lần đo rỗng). Nếu đang gõ đỉnh polygon thì Enter vẫn kết thúc đo tay.
        if (_objectMode && _cheDo != CheDo.Thuong)
        {
            _objectMode = false;
            DatPromptCheDo();
            return CommandResult.Continue;
        }

        // Three or more vertices are treated as a closed polygon, so the perimeter includes the
        // edge from the last vertex back to the first.
        if (_pts.Count >= 3)
            return Report(PolygonArea(_pts), Perimeter(_pts, true), ctx);
        // One or two vertices cannot enclose an area, so the run is cancelled rather than
        // reporting zero.
        if (_pts.Count > 0)
        {
            ctx.Msg("AREA: cần ít nhất 3 đỉnh để có diện tích.");
            return CommandResult.Cancelled;
        }
        // Enter with nothing picked in Cong/Tru mode ends the accumulation; any total is already
        // in AreaValue from earlier Report calls.
        if (_cheDo != CheDo.Thuong)
            return CommandResult.Completed;
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated like an empty line, so a blank entry behaves exactly like Enter.
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // A/ADD and S/SUBTRACT are only recognised before any vertex and outside object mode;
        // other text falls through to the O and number checks.
        if (_pts.Count == 0 && !_objectMode)
        {
            // Chế độ A để Cộng, S để Trừ.
            var mode = (raw.Equals("A", StringComparison.OrdinalIgnoreCase)
                        || raw.Equals("ADD", StringComparison.OrdinalIgnoreCase))
                ? CheDo.Cong
                : (raw.Equals("S", StringComparison.OrdinalIgnoreCase)
                   || raw.Equals("SUBTRACT", StringComparison.OrdinalIgnoreCase))
                    ? CheDo.Tru
                    : CheDo.Thuong;
            if (mode != CheDo.Thuong)
            {
                _cheDo = mode;
                DatPromptCheDo();
                return CommandResult.Continue;
            }
        }

        // Any word starting with O, such as OBJECT, turns on object mode, but only before the
        // first vertex.
        if (_pts.Count == 0 && raw.StartsWith("O", StringComparison.OrdinalIgnoreCase))
        {
            _objectMode = true;
            Prompt = "Chọn hình kín để đo:";
            ctx.Msg("AREA — chọn một hình kín.");
            return CommandResult.Continue;
        }

        if (_pts.Count > 0 || _objectMode)
        {
            ctx.Msg("AREA: chỉ một điểm, hoặc Enter để tính.");
            return CommandResult.Continue;
        }
        // A number typed at the first prompt is stored as the area and ends the command, even in
        // Cong/Tru mode; e.g. "12.5" sets AreaValue to 12.5.
        if (!TryParseValue(raw, out var area))
        {
            ctx.Msg("AREA: diện tích phải là số.");
            return CommandResult.Continue;
        }
        return SetArea(area, ctx);
    }

    /// <summary>
    /// Clears vertices and modes but leaves _tong and the stored settings untouched.
    /// </summary>
    public override void OnCancel(CommandContext ctx)
    {
        _pts.Clear();
        _objectMode = false;
        _cheDo = CheDo.Thuong;
        ctx.Msg("AREA: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// The pick tolerance scales with the camera: Camera.Scale 0.5 gives a radius of 4.0. The first
    /// matching case reports, while a miss only prints a message and keeps waiting.
    /// </summary>
    private CommandResult MeasureObject(Vec2 point, CommandContext ctx)
    {
        var picked = SelectionService.PickEntity(
            ctx.Document, point, ctx.Camera.Scale * 8.0, ctx.Settings);
        // Circle: area πr² and perimeter 2πr; for r = 2 both come to about 12.566.
        if (picked is CadCircle c && c.Radius > 0)
        {
            return Report(Math.PI * c.Radius * c.Radius, 2 * Math.PI * c.Radius, ctx);
        }
        // A closed polyline with only two vertices is accepted only when it has arcs, since two
        // straight segments enclose nothing.
        if (picked is CadPolyline pl && pl.IsClosed
            && (pl.Vertices.Count >= 3 || (pl.Vertices.Count == 2 && pl.HasArcs)))
        {
            var area = Geometry.PolylinePathGeometry.ComputeArea(pl);
            var perimeter = Geometry.PolylinePathGeometry.ComputeLength(pl);
            return Report(area, perimeter, ctx);
        }
        if (picked is CadPolyline open && open.Vertices.Count >= 3)
        {
            return Report(Geometry.PolylinePathGeometry.ComputeArea(open),
                Geometry.PolylinePathGeometry.ComputeLength(open), ctx);
        }
        if (picked is CadHatch h && h.Boundary.Count >= 3)
            return Report(PolygonArea(h.Boundary), HatchPerimeter(h.Boundary), ctx);
        if (picked is CadSpline sp)
        {
            // A closed spline is approximated by the polygon through SamplePoints(16); one with
            // fewer than three control points falls through to the miss message.
            if (sp.IsClosed && sp.ControlPoints.Count >= 3)
            {
                var samples = sp.SamplePoints(16);
                return Report(PolygonArea(samples), Perimeter(samples, true), ctx);
            }
            if (!sp.IsClosed)
            {
                // An open spline has no enclosed area — never invent one from its chord.
                ctx.Msg("AREA: spline này chưa khép kín — dùng SPLINEDIT/Close trước khi đo diện tích.");
                return CommandResult.Continue;
            }
        }

        ctx.Msg("AREA: chưa trúng hình kín nào (polyline đóng, đường tròn, hatch, spline kín).");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Every measurement ends here. In Cong/Tru mode AreaValue holds the running total, otherwise
    /// the single area; NaN or infinite areas are stored as 0 and leave _tong unchanged. Example:
    /// add 10, then switch to S and measure 4, and AreaValue ends at 6.
    /// </summary>
    private CommandResult Report(double area, double perimeter, CommandContext ctx)
    {
        // Cộng/Trừ dồn tổng diện tích qua nhiều hình; diện tích không hợp lệ thì bỏ qua,
        // giữ tổng hiện có.
        if (_cheDo != CheDo.Thuong && IsValidValue(area))
            _tong += _cheDo == CheDo.Cong ? area : -area;

        ctx.Settings.AreaValue = _cheDo != CheDo.Thuong ? _tong : IsValidValue(area) ? area : 0.0;   // lưu kết quả mới nhất
        ctx.Settings.AreaLastRun = true;
        ctx.Settings.PerimeterValue = IsValidValue(perimeter) ? perimeter : 0.0;
        var msg = $"Diện tích = {UnitFormatter.FormatArea(IsValidValue(area) ? area : 0.0, ctx.Settings)} mm², " +
                  $"chu vi = {LuprecCommand.DinhDangDoDai(perimeter, ctx.Settings)}{UnitFormatter.LengthSuffix(ctx.Settings)}";
        ctx.Msg(msg);
        ctx.Settings.KetQuaDoGanNhat = msg;
        ctx.Redraw();
        if (_cheDo == CheDo.Thuong)
            return CommandResult.Completed;

        ctx.Msg($"Tổng diện tích = {UnitFormatter.FormatArea(_tong, ctx.Settings)} mm²");
        // Object mode stays on so the next pick measures another object; in vertex mode the points
        // are cleared so a new polygon can start.
        if (!_objectMode)
        {
            _pts.Clear();
            DatPromptCheDo();
        }
        return CommandResult.Continue;
    }

    /// <summary>
    /// If SplitStitched returns no islands, the boundary is measured as one closed loop; otherwise
    /// each island's closed perimeter is summed.
    /// </summary>
    public static double HatchPerimeter(IReadOnlyList<Vec2> boundary)
    {
        var islands = HatchIslands.SplitStitched(boundary);
        if (islands.Count == 0)
            return Perimeter(boundary, true);

        return islands.Sum(v => Perimeter(v, true));
    }

    /// <summary>
    /// Shoelace formula, where Abs makes winding irrelevant. For the square (0,0),(2,0),(2,2),(0,2)
    /// the cross terms are 0+4+4+0 = 8, so the area is 8/2 = 4. Fewer than three points give 0.
    /// </summary>
    public static double PolygonArea(IReadOnlyList<Vec2> poly)
    {
        if (poly.Count < 3)
            return 0;

        double s = 0;
        for (var i = 0; i < poly.Count; i++)
        {
            var j = (i + 1) % poly.Count;
            s += poly[i].X * poly[j].Y - poly[j].X * poly[i].Y;
        }
        return Math.Abs(s) / 2;
    }

    /// <summary>
    /// Closed adds the wrap edge from last to first. For the triangle (0,0),(3,0),(0,4), closed
    /// gives 3+5+4 = 12 and open gives 3+5 = 8. Fewer than two points give 0.
    /// </summary>
    public static double Perimeter(IReadOnlyList<Vec2> poly, bool closed)
    {
        if (poly.Count < 2)
            return 0;

        double t = 0;
        var n = closed ? poly.Count : poly.Count - 1;
        for (var i = 0; i < n; i++)
            t += Vec2.Distance(poly[i], poly[(i + 1) % poly.Count]);
        return t;
    }

    /// <summary>
    /// Reports without recording a run; AreaLastRun is not touched.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.AreaLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetArea(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("AREA: diện tích phải là số.");
            return CommandResult.Continue;
        }
        ctx.Settings.AreaValue = value;
        return Finish(ctx);
    }

    public static CommandResult RunArea(CommandContext ctx) => RunArea(ResolveValue(ctx.Settings), ctx);

    public static CommandResult RunArea(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("AREA: diện tích phải là số.");
            return CommandResult.Continue;
        }
        ctx.Settings.AreaValue = value;
        return Finish(ctx);
    }

    /// <summary>
    /// Parsing alone accepts "NaN" or "Infinity", so the validity check is what rejects them.
    /// </summary>
    public static bool TryParseValue(string? input, out double value)
    {
        if (!TryParseDouble(input, out value))
            return false;

        return IsValidValue(value);
    }

    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0.0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        // Invariant culture is tried first, so "1.5" is always 1.5; a current-culture form such as
        // "1,5" is only tried if the invariant attempt fails.
        var trimmed = input.Trim();
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               || double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    public static bool IsValidValue(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Reads without writing back; EnsureDefaults is the variant that repairs the stored value.
    /// </summary>
    public static double ResolveValue(DraftingSettings settings) =>
        IsValidValue(settings.AreaValue) ? settings.AreaValue : DefaultValue;

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.AreaValue))
            settings.AreaValue = DefaultValue;
    }

    /// <summary>
    /// At most four decimals, invariant culture: 3.14159 prints "3.1416" and 2.0 prints "2".
    /// </summary>
    public static string FormatNumber(double value) =>
        value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings) =>
        $"AREA hiện tại: value={FormatNumber(ResolveValue(settings))}, lastRun={(settings.AreaLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"AREA = {FormatNumber(ResolveValue(settings))} (có nơi khác đọc).";
}
