/*
 * Draws a center line between two picked lines, or between two points, and adds it to the document
 * as an undoable entity on the CENTERLINE layer with the "Center" linetype. OnPoint runs a
 * two-click pick. The first click stores a line and its midpoint, or a bare point. The second
 * click decides the path: two distinct lines go through TryCreateFromLines, which centers the
 * result on both midpoints and averages their directions. Any other mix uses midpoints or raw
 * points through TryCreateFromPoints. Both paths end in ApplyCenterLine, which attaches layer,
 * level, linetype and color and records undo.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD CENTERLINE — vẽ đường tâm giữa hai đường (hoặc hai điểm), layer "CENTERLINE".
/// Kéo dài thêm tổng cộng 100 mm (mặc định, chia đều hai đầu) để dễ thấy.
/// </summary>
public sealed class CenterLineCommand : CadCommandBase
{
    public const string LayerName = "CENTERLINE";
    public const double DefaultExtensionMm = 100.0;

    /// <summary>
    /// The command is a two-click state machine; _step tells OnPoint and OnEnter whether a first
    /// pick has already been stored.
    /// </summary>
    private enum Step { PickFirst, PickSecond }

    private Step _step;
    /// <summary>
    /// _firstLine is null when the first click hit no line; _firstPoint then holds the raw click,
    /// otherwise the picked line's midpoint.
    /// </summary>
    private CadLine? _firstLine;
    private Vec2 _firstPoint;

    public override string Name => LayerName;

    public override void Start(CommandContext ctx)
    {
        // Resets all pick state so a reused command instance does not carry over a previous first
        // pick.
        _step = Step.PickFirst;
        _firstLine = null;
        _firstPoint = Vec2.Zero;
        RubberBandFrom = null;
        Prompt = "Chọn đường thứ nhất (hoặc điểm):";
        ctx.Msg("CENTERLINE — đường tâm giữa hai đường (hoặc hai điểm)");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // The pick tolerance grows with the camera scale: with Scale 0.5, a line within 4 world
        // units of the click is picked.
        var snapWorldMm = ctx.Camera.Scale * 8;
        // Only CadLine hits count; any other entity, or no hit, leaves pickedLine null and the
        // click is then used as a plain point.
        var pickedLine = SelectionService.PickEntity(ctx.Document, point, snapWorldMm, ctx.Settings) as CadLine;

        if (_step == Step.PickFirst)
        {
            _firstLine = pickedLine;
            _firstPoint = pickedLine is not null ? Midpoint(pickedLine) : point;
            _step = Step.PickSecond;
            RubberBandFrom = _firstPoint;
            Prompt = "Chọn đường thứ hai (hoặc điểm):";
            return CommandResult.Continue;
        }

        // Only two picked lines take the line path; a line mixed with a bare point falls through
        // to the point path, using the line's midpoint.
        if (_firstLine is not null && pickedLine is not null)
        {
            // Picking the same line twice is rejected, and the command keeps waiting for a
            // different second pick.
            if (pickedLine.Id == _firstLine.Id)
            {
                ctx.Msg("CENTERLINE: chọn đường khác.");
                return CommandResult.Continue;
            }
            if (!TryCreateFromLines(_firstLine, pickedLine, DefaultExtensionMm, out var line, out var error))
            {
                ctx.Msg($"CENTERLINE: {error}");
                return CommandResult.Continue;
            }
            return ApplyCenterLine(ctx, line!);
        }

        var second = pickedLine is not null ? Midpoint(pickedLine) : point;
        if (!TryCreateFromPoints(_firstPoint, second, out var pointResult, out var pointError))
        {
            ctx.Msg($"CENTERLINE: {pointError}");
            return CommandResult.Continue;
        }
        return ApplyCenterLine(ctx, pointResult!);
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => _step == Step.PickFirst ? CommandResult.Cancelled : CommandResult.Continue;

    public static Vec2 Midpoint(CadLine line)
        => new((line.Start.X + line.End.X) / 2.0, (line.Start.Y + line.End.Y) / 2.0);

    public static bool TryCreateFromLines(CadLine line1, CadLine line2, double extensionMm,
        out CadLine? result, out string? error)
    {
        result = null;
        error = null;
        // A result is refused only when both lines are degenerate, so a single zero-length line
        // can still borrow the other line's direction.
        var len1 = Vec2.Distance(line1.Start, line1.End);
        var len2 = Vec2.Distance(line2.Start, line2.End);
        if (len1 < 1e-9 && len2 < 1e-9)
        {
            error = "hai đường có độ dài 0.";
            return false;
        }

        var mid1 = Midpoint(line1);
        var mid2 = Midpoint(line2);
        // The result is centered on the average of the two line midpoints.
        var midpoint = new Vec2((mid1.X + mid2.X) / 2.0, (mid1.Y + mid2.Y) / 2.0);
        var dir1 = (line1.End - line1.Start).Normalized();
        var dir2 = (line2.End - line2.Start).Normalized();
        if (dir1.Length < 1e-12 && dir2.Length < 1e-12)
        {
            error = "hai đường có độ dài 0.";
            return false;
        }
        // A zero-length line takes the other line's direction. Otherwise dir2 is flipped when it
        // points against dir1, so lines drawn in opposite directions do not cancel out. Example:
        // (0,0)-(100,0) and (100,20)-(0,20) give dir1 (1,0), dir2 flipped to (1,0), and midpoint
        // (50,10).
        if (dir1.Length < 1e-12) dir1 = dir2;
        else if (dir2.Length < 1e-12) dir2 = dir1;
        else if (Vec2.Dot(dir1, dir2) < 0) dir2 = -dir2;
        var avg = dir1 + dir2;
        Vec2 dir;
        if (avg.Length < 1e-9)
        {
            // Không có hướng trung bình: lấy theo hướng nối hai trung điểm.
            var fallback = mid2 - mid1;
            if (fallback.Length < 1e-9)
            {
                error = "không xác định được hướng đường tâm.";
                return false;
            }
            dir = fallback.Normalized();
        }
        else
        {
            dir = avg.Normalized();
        }

        // Nửa độ dài = (đường dài hơn + phần kéo dài thêm) / 2.
        var halfLength = (Math.Max(len1, len2) + Math.Max(0, extensionMm)) / 2.0;
        // Continuing the example, halfLength is (100 + 100) / 2 = 100, so the result runs from
        // (-50,10) to (150,10). A negative extension is clamped to 0.
        if (halfLength < 1e-9)
        {
            error = "độ dài đường tâm quá nhỏ.";
            return false;
        }

        result = new CadLine
        {
            Start = midpoint - dir * halfLength,
            End = midpoint + dir * halfLength,
        };
        return true;
    }

    public static bool TryCreateFromPoints(Vec2 first, Vec2 second,
        out CadLine? result, out string? error)
    {
        result = null;
        error = null;
        // Only coincident points are refused; otherwise the line runs exactly from the first point
        // to the second, with no extension.
        if (Vec2.Distance(first, second) < 1e-9)
        {
            error = "hai điểm phải khác nhau.";
            return false;
        }
        result = new CadLine { Start = first, End = second };
        return true;
    }

    /// <summary>Độ dài đường tâm: max(len1,len2) + extension.</summary>
    public static double ComputeLength(CadLine line1, CadLine line2, double extensionMm)
    {
        // Gives the same total length that TryCreateFromLines produces, that is, twice its
        // halfLength.
        var len1 = Vec2.Distance(line1.Start, line1.End);
        var len2 = Vec2.Distance(line2.Start, line2.End);
        return Math.Max(len1, len2) + Math.Max(0, extensionMm);
    }

    public static CommandResult ApplyCenterLine(CommandContext ctx, CadLine geometry)
    {
        var layerId = ctx.Document.GetOrCreateLayer(LayerName).Id;
        var levelId = ctx.Document.ActiveLevelId;
        // Default linetypes are ensured before the new line refers to "Center" by name.
        ctx.Document.Linetypes.EnsureDefaults();
        // A fresh entity is built from the geometry's endpoints alone, so any layer or level on
        // the passed line is not carried over.
        var line = new CadLine
        {
            Start = geometry.Start,
            End = geometry.End,
            LayerId = layerId,
            LevelId = levelId,
            LinetypeName = "Center",
        };
        ColorCommand.ApplyCurrentColor(line, ctx);
        ctx.Document.AddEntity(line);
        // Undo and redo both act on the same captured line instance, so redo re-adds the entity
        // whose Id undo removed.
        ctx.Undo.Push(new LambdaUndo(
            LayerName,
            undo: () =>
            {
                ctx.Document.RemoveEntity(line.Id);
                ctx.Redraw();
            },
            redo: () =>
            {
                ctx.Document.AddEntity(line);
                ctx.Redraw();
            }));
        var length = Vec2.Distance(line.Start, line.End);
        // F0 rounds the reported length to whole millimetres.
        ctx.Msg($"CENTERLINE: đường tâm dài {length:F0} mm.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
