/*
 * Rotates one picked text or attribute definition to an absolute angle measured from the X axis. A
 * three-step state machine drives the input: a pick selects the target, and then either a typed
 * angle or two picked points give the angle. Every path ends in ApplyRotation, which clones the
 * entity before and after setting RotationDeg and pushes both clones as one undo step. The fields
 * _step, _target and _vectorStart carry state between input events and are reset in Start.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TORIENT — xoay text theo hướng so với trục X, ghi <c>CadText.RotationDeg</c>
/// hoặc <c>CadAttributeDef.RotationDeg</c>, một bước Undo/Redo qua
/// <c>PushGeometryUndo</c>. Hỗ trợ nhập góc (độ) hoặc chọn hai điểm vector.
/// </summary>
public sealed class TorientCommand : CadCommandBase
{
    /// <summary>
    /// Pick waits for the target, while VectorStart and VectorEnd wait for the first and second
    /// points of the direction vector; a typed angle is accepted at both of the later steps.
    /// </summary>
    private enum Step
    {
        Pick,
        VectorStart,
        VectorEnd
    }

    private Step _step;
    private Entity? _target;
    private Vec2? _vectorStart;

    public override string Name => "TORIENT";

    public override void Start(CommandContext ctx)
    {
        // Resetting every field lets a reused instance start fresh, with no leftover target or
        // vector point.
        _step = Step.Pick;
        _target = null;
        _vectorStart = null;
        RubberBandFrom = null;
        RubberBandTo = null;
        Prompt = "Chọn TEXT hoặc ATTDEF:";
        ctx.Msg("TORIENT — xoay text theo góc (độ) hoặc hai điểm vector");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Pick:
                // A miss or a non-text pick keeps the step at Pick, so the user can simply click
                // again; the rejected flag is not needed here.
                Entity? hit = TryPickTextEntity(point, ctx, out _);
                if (hit == null) return CommandResult.Continue;
                _target = hit;
                _step = Step.VectorStart;
                Prompt = "Nhập góc (độ) hoặc chỉ điểm 1:";
                ctx.Msg("TORIENT — hiện tại " + FormatRotation(GetRotationDeg(hit)) + ".");
                return CommandResult.Continue;
            case Step.VectorStart:
                _vectorStart = point;
                _step = Step.VectorEnd;
                // Both rubber-band ends start at point 1, so the preview line grows from there.
                RubberBandFrom = point;
                RubberBandTo = point;
                Prompt = "Chỉ điểm 2 hoặc nhập góc (độ):";
                return CommandResult.Continue;
            case Step.VectorEnd:
                if (_target == null || _vectorStart == null) return CommandResult.Cancelled;
                RubberBandTo = point;
                // The vector angle replaces the current rotation rather than adding to it: points
                // (0,0) then (0,-1) give -90°.
                double angle = VectorAngleDeg(_vectorStart.Value, point);
                return ApplyRotation(ctx, _target, angle);
            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Typed text has no meaning until a target exists, so it is ignored at the Pick step.
        if (_step == Step.Pick || _target == null) return CommandResult.Continue;
        string t = text.Trim();
        if (string.IsNullOrEmpty(t)) return CommandResult.Continue;
        if (!TryParseAngleDeg(t, out double angle))
        {
            ctx.Msg("TORIENT: nhập góc số (độ).");
            return CommandResult.Continue;
        }

        return ApplyRotation(ctx, _target, angle);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter before any pick ends the command; once a target is chosen, Enter does nothing, so
        // only an angle or a second point can finish.
        if (_step == Step.Pick) return CommandResult.Cancelled;
        return CommandResult.Continue;
    }

    /// <summary>Pick text entity; thông báo + từ chối nếu pick entity không phải text.</summary>
    public static Entity? TryPickTextEntity(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // The pick tolerance is 8 times the camera scale; for example, a scale of 0.5 gives a
        // radius of 4.0.
        double cursorRadius = ctx.Camera.Scale * 8.0;
        var e = SelectionService.PickEntity(ctx.Document, point, cursorRadius, ctx.Settings, false, false, false);
        if (e == null) return null;

        if (e is CadText or CadAttributeDef) return e;

        ctx.Msg("TORIENT: chọn CadText (TEXT/MTEXT) hoặc CadAttributeDef (ATTDEF).");
        rejected = true;
        return null;
    }

    /// <summary>
    /// Other entity types read as 0°, which matches SetRotationDeg leaving them unchanged.
    /// </summary>
    public static double GetRotationDeg(Entity entity) => entity switch
    {
        CadText t => t.RotationDeg,
        CadAttributeDef d => d.RotationDeg,
        _ => 0.0
    };

    public static void SetRotationDeg(Entity entity, double rotationDeg)
    {
        switch (entity)
        {
            case CadText t:
                t.RotationDeg = rotationDeg;
                break;
            case CadAttributeDef d:
                d.RotationDeg = rotationDeg;
                break;
        }
    }

    /// <summary>Góc vector degrees [-180..180]; X+ = 0°, Y+ = 90°.</summary>
    public static double VectorAngleDeg(Vec2 from, Vec2 to)
        => Math.Atan2(to.Y - from.Y, to.X - from.X) * 180.0 / Math.PI;

    public static bool TryParseAngleDeg(string input, out double degrees)
    {
        degrees = 0;
        // A dot is always the decimal mark; a lone comma also reads as one, then the current culture.
        return NumberInput.TryParse(input, out degrees);
    }

    /// <summary>
    /// This uses the current culture with up to three decimals: 45.12345 becomes "45.123°" and 90
    /// becomes "90°".
    /// </summary>
    public static string FormatRotation(double degrees)
        => degrees.ToString("0.###") + "°";

    public static CommandResult ApplyRotation(CommandContext ctx, Entity entity, double rotationDeg)
    {
        bool isText = entity is CadText or CadAttributeDef;
        if (!isText)
        {
            ctx.Msg("TORIENT: chỉ áp dụng cho CadText hoặc CadAttributeDef.");
            return CommandResult.Cancelled;
        }

        // The before clone must be taken ahead of SetRotationDeg, or undo would restore the new
        // angle.
        var before = entity.CloneEntity();
        SetRotationDeg(entity, rotationDeg);
        var after = entity.CloneEntity();
        ctx.PushGeometryUndo(entity, before, after, "TORIENT");
        ctx.Msg("TORIENT: " + FormatRotation(rotationDeg) + ".");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
