/*
 * A two-step diameter dimension command. The first click picks an entity near the cursor and keeps
 * it only if `TryGetCircle` yields a center and radius. Those values go into `_center` and
 * `_radius`, and `_phase` moves to `Text`. In that phase, typed input goes to the shared
 * `DimTextOption`, and a click places the text. `BuildDiameterDimension` then builds the
 * dimension, and the command applies colour and linetype, records undo, and completes.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Diameter dim on a <see cref="CadCircle"/> — R3 radius analog with Ø.. text (R7).
/// </summary>
public sealed class DimDiameterCommand : CadCommandBase
{
    public override string Name => "DIMDIAMETER";

    private enum Phase
    {
        Pick,
        Text
    }

    private Phase _phase = Phase.Pick;
    private Vec2 _center;
    private double _radius;
    /// <summary>
    /// Holds text overrides typed in the `Text` phase until `OnPlaceText` copies them onto the new
    /// dimension; `Start` resets it so a previous run does not carry over.
    /// </summary>
    private readonly DimTextOption _textOption = new();

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Typed input has no meaning while picking the circle, so it is ignored until the `Text`
        // phase.
        if (_phase != Phase.Text)
            return CommandResult.Continue;

        // `AskMore` swaps in the option's follow-up prompt, `Done` restores the placement prompt,
        // and anything else keeps the phase and reports valid inputs.
        var r = _textOption.Handle(text, ctx, Name, out var alternatePrompt);
        switch (r)
        {
            case DimOptionResult.AskMore:
                Prompt = alternatePrompt!;
                return CommandResult.Continue;
            case DimOptionResult.Done:
                PromptText();
                return CommandResult.Continue;
            default:
                ctx.Msg($"{Name}: chỉ một điểm, hoặc M / T / A.");
                return CommandResult.Continue;
        }
    }

    private void PromptText() => Prompt = "Chỉ vị trí text dim hoặc [M=sửa chữ/T=chữ/A=góc chữ]:";

    public override void Start(CommandContext ctx)
    {
        _phase = Phase.Pick;
        _textOption.Reset();
        RubberBandFrom = null;
        Prompt = "Chọn circle:";
        ctx.Msg($"{Name} — dim đường kính (Ø...), đường kính qua tâm");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx) =>
        _phase switch
        {
            Phase.Pick => OnPickCircle(point, ctx),
            Phase.Text => OnPlaceText(point, ctx),
            _ => CommandResult.Cancelled
        };

    private CommandResult OnPickCircle(Vec2 point, CommandContext ctx)
    {
        // The pick tolerance is eight times `Camera.Scale`, so the pick window follows the camera
        // scale instead of being a fixed drawing distance.
        var tol = ctx.Camera.Scale * 8.0;
        var hit = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings);
        // A click on empty space keeps the command in `Pick` without a message.
        if (hit is null)
            return CommandResult.Continue;

        // The out values land in the fields directly, but because the phase stays `Pick` on
        // failure they are overwritten by the next successful pick.
        if (!TryGetCircle(hit, out _center, out _radius))
        {
            ctx.Msg($"{Name}: chọn circle.");
            return CommandResult.Continue;
        }

        _phase = Phase.Text;
        RubberBandFrom = _center;
        // Reports the diameter as twice the radius with four invariant decimals, e.g. radius 12.5
        // gives "25.0000".
        ctx.Msg($"Dimension text = {(2.0 * _radius).ToString("0.0000", CultureInfo.InvariantCulture)}");
        PromptText();
        return CommandResult.Continue;
    }

    private CommandResult OnPlaceText(Vec2 point, CommandContext ctx)
    {
        // The text point fixes both the text position and the direction of the diameter line.
        var dim = BuildDiameterDimension(_center, _radius, point, ctx);
        _textOption.ApplyTo(dim);
        ColorCommand.ApplyCurrentColor(dim, ctx);
        LinetypeCommand.ApplyCurrentLinetype(dim, ctx);
        ctx.AddWithUndo(dim, Name);
        return CommandResult.Completed;
    }

    public static CadDimension BuildDiameterDimension(Vec2 center, double radius, Vec2 textPoint, CommandContext ctx)
    {
        // The diameter runs through the center toward the text point, e.g. center (0,0), radius 5,
        // text at (10,0) gives Start (-5,0) and End (5,0).
        var dir = (textPoint - center).Normalized();
        // A text point on the center gives no usable direction, so the +X axis is used instead.
        if (dir.Length < 1e-9)
            dir = new Vec2(1, 0);
        var dim = new CadDimension
        {
            Start = center - dir * radius,
            End = center + dir * radius,
            DimLinePoint = textPoint,
            IsDiameter = true,
            Aligned = false,
            LayerId = DimlayerCommand.ResolveDimensionLayerId(ctx),
            LevelId = ctx.Document.ActiveLevelId
        };
        // Current style is applied after layer and level are set on the new object.
        DimStyleCommand.ApplyCurrentStyle(dim, ctx);
        return dim;
    }

    public static bool TryGetCircle(Entity hit, out Vec2 center, out double radius) =>
        DimRadiusCommand.TryGetRadiusCurve(hit, out center, out radius);
}
