/*
 * Runs a measuring command that first takes a mode letter and then points, and reports each result
 * as messages. OnText stores the chosen mode in _tuyChon and sets the matching prompt. OnPoint
 * either picks a circle or arc (R), or adds points to _diem until D has two or A has three. AR
 * keeps adding vertices until Enter, when OnEnter works out area and perimeter through the
 * AreaCommand helpers. Start clears both fields, so nothing carries over between runs.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// MEASUREGEOM: D = khoảng cách hai điểm, R = bán kính cung/tròn chọn, A = góc (đỉnh + hai điểm),
/// AR = diện tích và chu vi đa giác chỉ điểm (Enter để tính). Số đo theo LUNITS/LUPREC, AUNITS/AUPREC.
/// </summary>
public sealed class MeasureGeomCommand : CadCommandBase
{
    /// <summary>
    /// An empty string means no mode has been chosen yet; OnText, OnEnter and OnPoint all check
    /// Length for this.
    /// </summary>
    private string _tuyChon = "";
    /// <summary>
    /// Picked points in order; for A, index 0 is the vertex and indexes 1 and 2 are the points on
    /// the two rays.
    /// </summary>
    private readonly List<Vec2> _diem = [];

    public override string Name => "MEASUREGEOM";
    public override bool BoTapChonSanKhiBatDau => true;

    public override void Start(CommandContext ctx)
    {
        _tuyChon = "";
        _diem.Clear();
        Prompt = "MEASUREGEOM [D=khoảng cách/R=bán kính/A=góc/AR=diện tích] <D>:";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim().ToUpperInvariant();
        // Once a mode is set, non-empty text is ignored and empty text acts as Enter, so an AR
        // polygon can be finished by typing nothing.
        if (_tuyChon.Length > 0) return t.Length == 0 ? OnEnter(ctx) : CommandResult.Continue;
        // Empty input maps to D, the default shown in the prompt; unknown words leave _tuyChon
        // empty so the next input is read as a mode again.
        _tuyChon = t switch { "" or "D" or "DISTANCE" => "D", "R" or "RADIUS" => "R", "A" or "ANGLE" => "A", "AR" or "AREA" => "AR", _ => "" };
        if (_tuyChon.Length == 0) { ctx.Msg("MEASUREGEOM: gõ D, R, A hoặc AR."); return CommandResult.Continue; }
        Prompt = _tuyChon switch
        {
            "R" => "Chọn cung hoặc đường tròn:",
            "A" => "Chỉ đỉnh góc:",
            "AR" => "Chỉ đỉnh thứ nhất (Enter để tính):",
            _ => "Chỉ điểm thứ nhất:",
        };
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter before a mode is chosen accepts the default D through OnText("").
        if (_tuyChon.Length == 0) return OnText("", ctx);
        // Any other case cancels, for example Enter after one point in D, or AR with only two
        // vertices.
        if (_tuyChon == "AR" && _diem.Count >= 3)
        {
            // Math.Abs keeps the reported area non-negative whatever sign PolygonArea returns.
            var dt = Math.Abs(AreaCommand.PolygonArea(_diem));
            var cv = AreaCommand.Perimeter(_diem, true);
            ctx.Msg($"Diện tích = {UnitFormatter.FormatArea(dt, ctx.Settings)}, chu vi = {Dai(cv, ctx)}");
            return CommandResult.Completed;
        }
        return CommandResult.Cancelled;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // A point given before any mode text starts D at once, using that point as the first
        // point.
        if (_tuyChon.Length == 0) _tuyChon = "D";
        if (_tuyChon == "R")
        {
            var vat = SelectionService.PickEntity(ctx.Document, point, ImpliedSelect.PickTol(ctx), ctx.Settings, false, false, false);
            // Only a circle, or an arc whose sweep resolves, gives a radius; a miss or any other
            // entity gives null and the command keeps waiting.
            double? r = vat switch
            {
                CadCircle c => c.Radius,
                CadArc a when a.TryGetSweep(out _, out var ra, out _, out _) => ra,
                _ => null,
            };
            if (r is null) { ctx.Msg("MEASUREGEOM: chọn cung hoặc đường tròn."); return CommandResult.Continue; }
            ctx.Msg($"Bán kính = {Dai(r.Value, ctx)}, đường kính = {Dai(2 * r.Value, ctx)}");
            return CommandResult.Completed;
        }
        _diem.Add(point);
        // The rubber band always starts from the newest point.
        RubberBandFrom = point;
        switch (_tuyChon)
        {
            // Example: a=(1,1), b=(4,5) reports distance 5, Delta X 3 and Delta Y 4; both deltas
            // are b minus a, so they can be negative.
            case "D" when _diem.Count == 2:
                var (a, b) = (_diem[0], _diem[1]);
                ctx.Msg($"Khoảng cách = {Dai(Vec2.Distance(a, b), ctx)}, góc trong mặt phẳng XY = {AuprecCommand.DinhDangGoc(AuprecCommand.GocToanHoc(a, b), ctx.Settings)}");
                ctx.Msg($"Delta X = {LuprecCommand.DinhDangDoDai(b.X - a.X, ctx.Settings)}  Delta Y = {LuprecCommand.DinhDangDoDai(b.Y - a.Y, ctx.Settings)}");
                return CommandResult.Completed;
            case "A" when _diem.Count == 3:
                var u = _diem[1] - _diem[0];
                var v = _diem[2] - _diem[0];
                // Atan2(cross, dot) gives the signed angle from u to v; Abs folds it into 0–180.
                // Example: u=(1,0), v=(0,-1) gives cross -1 and dot 0, so -90 becomes 90.
                var goc = Math.Abs(Math.Atan2(Vec2.Cross(u, v), Vec2.Dot(u, v))) * 180 / Math.PI;
                ctx.Msg($"Góc = {AuprecCommand.DinhDangGoc(goc, ctx.Settings)}");
                return CommandResult.Completed;
        }
        // Reached for D with one point, A with one or two points, and AR with any count.
        Prompt = _tuyChon == "AR" ? "Chỉ đỉnh tiếp (Enter để tính):" : "Chỉ điểm tiếp:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Formats the length with LUPREC settings, then appends the unit suffix.
    /// </summary>
    private static string Dai(double d, CommandContext ctx) => LuprecCommand.DinhDangDoDai(d, ctx.Settings) + UnitFormatter.LengthSuffix(ctx.Settings);
}
