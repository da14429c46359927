/*
 * Places a single-line, centred text at the midpoint of an arc, rotated to follow the arc there.
 * The command moves through three steps: pick or preselect an arc, enter the content, then enter a
 * height or press Enter for the default. _step, _arc and _content carry state between the prompts,
 * and BeginContent and BeginHeight switch the step and the prompt. PlaceArcText checks the inputs,
 * builds the text with BuildArcText, sets the text layer, level and current lineweight, and adds
 * the text with undo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// ARCTEXT — single-line text at arc midpoint, rotation = tangent.
/// </summary>
public sealed class ArcTextCommand : CadCommandBase
{
    /// <summary>Fallback khi DIMTXT/style thiếu.</summary>
    public const double FallbackHeightMm = 2.5;

    /// <summary>
    /// OnPoint acts only in Pick, and OnText only in Content and Height.
    /// </summary>
    private enum Step
    {
        Pick = 0,
        Content = 1,
        Height = 2,
    }

    private Step _step = Step.Pick;
    private string _content = "";
    /// <summary>
    /// Holds the arc chosen for this run; it is null until a pick succeeds, and both text steps
    /// cancel if it is missing.
    /// </summary>
    private CadArc? _arc;

    public override string Name => "ARCTEXT";

    public override void Start(CommandContext ctx)
    {
        _arc = null;
        _content = "";
        RubberBandFrom = null;

        // A preselected arc skips the Pick step; only the first arc in the selection is used, and
        // other entity types are ignored.
        var preselected = GetPreselectedArc(ctx.Document.SelectedEntities());
        if (preselected != null)
        {
            BeginContent(preselected, ctx);
            return;
        }

        _step = Step.Pick;
        Prompt = "Chọn cung (ARC):";
        ctx.Msg("ARCTEXT — đặt text theo cung (tại giữa, xoay theo tiếp tuyến)");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step != Step.Pick)
            return CommandResult.Continue;

        // A miss or a non-arc hit keeps the command in Pick, so the user can click again.
        var arc = TryPickArc(point, ctx, out _);
        if (arc == null)
            return CommandResult.Continue;

        BeginContent(arc, ctx);
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Content:
                if (_arc == null)
                    return CommandResult.Cancelled;
                // Whitespace-only content is refused but the step stays, so the user can retype.
                if (string.IsNullOrWhiteSpace(text))
                {
                    ctx.Msg("ARCTEXT: nhập nội dung text.");
                    return CommandResult.Continue;
                }
                _content = text;
                BeginHeight(ctx);
                return CommandResult.Continue;

            case Step.Height:
                if (_arc == null)
                    return CommandResult.Cancelled;
                // A blank height uses the default, the same as Enter.
                if (string.IsNullOrWhiteSpace(text))
                    return PlaceArcText(ctx, _arc, _content, ResolveDefaultHeight(ctx));
                // Zero and negative heights are rejected; "-2" parses but prompts again.
                if (!TryParseHeight(text, out double height) || height <= 0)
                {
                    ctx.Msg("ARCTEXT: chiều cao phải là số > 0 (Enter = mặc định).");
                    return CommandResult.Continue;
                }
                return PlaceArcText(ctx, _arc, _content, height);

            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_step == Step.Height && _arc != null)
            return PlaceArcText(ctx, _arc, _content, ResolveDefaultHeight(ctx));
        // Enter with nothing picked ends the command, while Enter during Content only repeats the
        // hint.
        if (_step == Step.Pick)
            return CommandResult.Cancelled;
        if (_step == Step.Content)
        {
            ctx.Msg("ARCTEXT: nhập nội dung text.");
            return CommandResult.Continue;
        }
        return CommandResult.Continue;
    }

    private void BeginContent(CadArc arc, CommandContext ctx)
    {
        _arc = arc;
        _step = Step.Content;
        ExpectsFreeText = true;
        Prompt = "Nhập nội dung text:";
        ctx.Msg("ARCTEXT — đã chọn cung; nhập chuỗi text");
    }

    private void BeginHeight(CommandContext ctx)
    {
        _step = Step.Height;
        double def = ResolveDefaultHeight(ctx);
        Prompt = "Chiều cao text <" + FormatHeight(def) + ">:";
        ctx.Msg("ARCTEXT — Enter = chiều cao mặc định " + FormatHeight(def));
    }

    /// <summary>Cung preselect đầu tiên.</summary>
    public static CadArc? GetPreselectedArc(IEnumerable<Entity> selected)
        => selected.OfType<CadArc>().FirstOrDefault();

    public static bool IsTargetArc(Entity entity) => entity is CadArc;

    /// <summary>
    /// World-space pick around cursor.
    /// </summary>
    public static CadArc? TryPickArc(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // The pick radius is eight times the camera scale, so it changes with the view.
        double radius = ctx.Camera.Scale * 8;
        var hit = SelectionService.PickEntity(ctx.Document, point, radius, ctx.Settings, false, false, false);
        if (hit == null)
            return null;

        if (hit is CadArc arc)
            return arc;

        ctx.Msg("ARCTEXT: chọn CadArc (cung).");
        rejected = true;
        return null;
    }

    /// <summary>Text style height → DIMTXT → 2.5 mm.</summary>
    public static double ResolveDefaultHeight(CommandContext ctx)
    {
        // Fallback order is the current style height if positive, then DimTxt if positive, then
        // 2.5; a style height of 0 with DimTxt 3.5 gives 3.5.
        var style = ctx.Document.TextStyles.CurrentStyle;
        if (style != null && style.HeightMm > 0)
            return style.HeightMm;

        if (ctx.Settings.DimTxt > 0)
            return ctx.Settings.DimTxt;

        return FallbackHeightMm;
    }

    public static bool TryParseHeight(string input, out double height)
    {
        height = 0;
        string s = input.Trim();
        // The invariant culture is tried first, so "2.5" reads as 2.5 anywhere; the current
        // culture then allows forms such as "2,5" where a comma is the decimal separator.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out height) ||
               double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out height);
    }

    /// <summary>
    /// Prints up to four decimals with no trailing zeros: 2.5 prints as "2.5" and 3 prints as "3".
    /// </summary>
    public static string FormatHeight(double heightMm)
        => heightMm.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>Midpoint of the arc.</summary>
    public static Vec2 MidpointOnArc(CadArc arc) => arc.Mid;

    /// <summary>
    /// Tangent angle (degrees) at the arc midpoint, from the circumcircle; falls back to the chord direction.
    /// </summary>
    public static double TangentAngleDegAtMid(CadArc arc)
    {
        // The radial from centre to midpoint, turned by Perp, gives a tangent line, and the sign
        // is chosen to agree with the start-to-end chord. For example, with centre (0,0), start
        // (1,0), mid (0,1) and end (-1,0), the radial is (0,1), the tangent is (±1,0), and the
        // chord (-2,0) selects (-1,0), giving 180°.
        if (DimRadiusCommand.TryArcCircumcircle(arc, out Vec2 c, out _))
        {
            Vec2 radial = arc.Mid - c;
            if (radial.Length > 1e-12)
            {
                Vec2 toMida = radial.Normalized();
                Vec2 ccwTan = toMida.Perp();
                // The sum reduces to End - Start. When it is near zero the dot product is 0 and
                // the first tangent direction is kept.
                Vec2 chordy = arc.End - arc.Mid + (arc.Mid - arc.Start);
                if (chordy.Length < 1e-12)
                    chordy = arc.End - arc.Start;
                Vec2 dir = Vec2.Dot(chordy, ccwTan) >= 0 ? ccwTan : -ccwTan;
                if (dir.Length > 1e-12)
                    return Math.Atan2(dir.Y, dir.X) * 180.0 / Math.PI;
            }
        }

        // If no circumcircle is found, the angle follows start to end, or mid to end when start
        // and end coincide, and is 0 when all three coincide.
        Vec2 chordFallback = arc.End - arc.Start;
        if (chordFallback.Length < 1e-12)
            chordFallback = arc.End - arc.Mid;
        if (chordFallback.Length < 1e-12)
            return 0;
        return Math.Atan2(chordFallback.Y, chordFallback.X) * 180.0 / Math.PI;
    }

    public static CadText BuildArcText(CadArc arc, string content, double height, Guid layerId, Guid levelId)
        => new()
        {
            Position = MidpointOnArc(arc),
            Content = content ?? "",
            Height = height,
            RotationDeg = TangentAngleDegAtMid(arc),
            Justify = TextJustify.Center,
            LayerId = layerId,
            LevelId = levelId,
            IsMultiline = false,
        };

    public static CommandResult PlaceArcText(CommandContext ctx, CadArc arc, string content, double height)
    {
        // A non-positive height keeps the command open, while empty content cancels it.
        if (height <= 0)
        {
            ctx.Msg("ARCTEXT: chiều cao phải > 0.");
            return CommandResult.Continue;
        }
        if (string.IsNullOrWhiteSpace(content))
        {
            ctx.Msg("ARCTEXT: nội dung trống.");
            return CommandResult.Cancelled;
        }

        // The layer comes from the text-layer setting and the level from the document's active
        // level.
        Guid layerId = TextlayerCommand.ResolveTextLayerId(ctx);
        var text = BuildArcText(arc, content, height, layerId, ctx.Document.ActiveLevelId);
        LweightCommand.ApplyCurrentLineweight(text, ctx);
        ctx.AddWithUndo(text, "ARCTEXT");
        ctx.Msg($"ARCTEXT: \"{text.Content}\" tại ({text.Position.X:0.##}, {text.Position.Y:0.##}), " +
                $"H={FormatHeight(text.Height)}, góc={text.RotationDeg:0.##}°.");
        return CommandResult.Completed;
    }
}
