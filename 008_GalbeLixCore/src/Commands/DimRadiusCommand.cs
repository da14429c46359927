/*
 * Creates a radius dimension in two steps: pick a circle or arc, then place the text. A circle
 * supplies its center and radius directly. An arc has its circle rebuilt from its Start, Mid and
 * End points. The picked center and radius are kept in fields until the second point arrives, and
 * text-option input is accepted only in that second phase. BuildRadiusDimension places the rim
 * point along the center-to-text direction, so the leader runs from center to rim to text.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>DIMRADIUS — circle/arc pick → center→rim leader → text.</summary>
public sealed class DimRadiusCommand : CadCommandBase
{
    private enum Phase { Pick, Text }

    private readonly DimTextOption _textOption = new();
    private Phase _phase;
    private Vec2 _center;
    private double _radius;

    public override string Name => "DIMRADIUS";

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_phase != Phase.Text)
        {
            return CommandResult.Continue;
        }

        // Text input is passed only to the shared text-option handler. AskMore shows its prompt,
        // Done returns to the placement prompt, and anything else shows a usage message.
        var optionReply = _textOption.Handle(text, ctx, Name, out var optionPrompt);
        switch (optionReply)
        {
            case DimOptionResult.AskMore:
                Prompt = optionPrompt;
                return CommandResult.Continue;
            case DimOptionResult.Done:
                PromptText();
                return CommandResult.Continue;
            default:
                ctx.Msg($"{Name}: chỉ một điểm, hoặc M / T / A.");
                return CommandResult.Continue;
        }
    }

    private void PromptText()
    {
        Prompt = "Chỉ vị trí text dim (bên ngoài) hoặc [M=sửa chữ/T=chữ/A=góc chữ]:";
    }

    public override void Start(CommandContext ctx)
    {
        _phase = Phase.Pick;
        _textOption.Reset();
        RubberBandFrom = null;
        Prompt = "Chọn circle hoặc arc:";
        ctx.Msg("DIMRADIUS — dim bán kính (R=...), leader tâm→chu vi→text");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        return _phase switch
        {
            Phase.Pick => OnPickCurve(point, ctx),
            Phase.Text => OnPlaceText(point, ctx),
            _ => CommandResult.Cancelled
        };
    }

    private CommandResult OnPickCurve(Vec2 point, CommandContext ctx)
    {
        const double pickSlackPx = 8;
        var tol = ctx.Camera.Scale * pickSlackPx;
        var hit = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings, false,
            false, false);
        // A pick that hits nothing is ignored silently. The user can simply pick again.
        if (hit is null)
        {
            return CommandResult.Continue;
        }

        // On failure the out arguments write defaults into _center and _radius. The phase stays
        // Pick, so those values are never used.
        if (!TryGetRadiusCurve(hit, out _center, out _radius))
        {
            ctx.Msg("DIMRADIUS: chọn circle hoặc arc.");
            return CommandResult.Continue;
        }

        _phase = Phase.Text;
        // The rubber band starts at the center to preview the leader toward the text point.
        RubberBandFrom = _center;
        PromptText();
        return CommandResult.Continue;
    }

    private CommandResult OnPlaceText(Vec2 point, CommandContext ctx)
    {
        var dim = BuildRadiusDimension(_center, _radius, point, ctx);
        _textOption.ApplyTo(dim);
        ColorCommand.ApplyCurrentColor(dim, ctx);
        LinetypeCommand.ApplyCurrentLinetype(dim, ctx);
        ctx.AddWithUndo(dim, Name);
        return CommandResult.Completed;
    }

    public static CadDimension BuildRadiusDimension(Vec2 center, double radius, Vec2 textPoint, CommandContext ctx)
    {
        // A text point on the center gives no direction. The direction then falls back to +X, so
        // the rim lies to the right of the center.
        var dir = (textPoint - center).Normalized();
        if (dir.Length < 1e-9)
        {
            dir = new Vec2(1, 0);
        }

        // Center (0,0), radius 5 and text (3,4) give direction (0.6,0.8) and rim (3,4). Text
        // (10,0) gives rim (5,0).
        var rim = center + dir * radius;
        var dim = new CadDimension
        {
            Start = center,
            End = rim,
            DimLinePoint = textPoint,
            IsRadius = true,
            Aligned = false,
            LayerId = DimlayerCommand.ResolveDimensionLayerId(ctx),
            LevelId = ctx.Document.ActiveLevelId,
        };
        DimStyleCommand.ApplyCurrentStyle(dim, ctx);
        return dim;
    }

    public static bool TryGetRadiusCurve(Entity hit, out Vec2 center, out double radius)
    {
        switch (hit)
        {
            case CadCircle circle:
                center = circle.Center;
                radius = circle.Radius;
                return radius > 0;
            // If the arc's points are collinear, this case does not match and control falls to
            // default, which returns false with zeroed outputs.
            case CadArc arc when TryArcCircumcircle(arc, out center, out radius):
                return radius > 0;
            default:
                center = default;
                radius = 0;
                return false;
        }
    }

    public static bool TryArcCircumcircle(CadArc arc, out Vec2 center, out double radius)
    {
        center = default;
        radius = 0;
        var p1 = arc.Start;
        var p2 = arc.Mid;
        var p3 = arc.End;
        // d is twice the cross-product determinant of the three points. It is near zero when the
        // points are collinear and no circle passes through them.
        var d = 2 * (p1.X * (p2.Y - p3.Y) + p2.X * (p3.Y - p1.Y) + p3.X * (p1.Y - p2.Y));
        if (Math.Abs(d) < 1e-9)
        {
            return false;
        }

        var a = p1.X * p1.X + p1.Y * p1.Y;
        var b = p2.X * p2.X + p2.Y * p2.Y;
        var c = p3.X * p3.X + p3.Y * p3.Y;
        center = new Vec2(
            (a * (p2.Y - p3.Y) + b * (p3.Y - p1.Y) + c * (p1.Y - p2.Y)) / d,
            (a * (p3.X - p2.X) + b * (p1.X - p3.X) + c * (p2.X - p1.X)) / d);
        // For points (1,0), (0,1) and (-1,0): d is 4, a, b and c are all 1, the center is (0,0)
        // and the radius is 1.
        radius = Vec2.Distance(center, p1);
        return radius > 1e-9;
    }
}
