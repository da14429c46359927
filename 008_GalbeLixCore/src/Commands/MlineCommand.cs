/*
 * Collects clicked points for a new multiline and turns them into a CadMline when Enter is pressed
 * with at least two points. Typed options J, S, ST and W open a sub-prompt recorded in _hoi. While
 * a sub-prompt is open, points are ignored, and the answer or Enter closes it. The width is _scale
 * when set, otherwise the current style's width from MlStyleCommand.GetDefaultWidth, read at
 * finish time. When justification is not Zero, Finish replaces the clicked path with one of the
 * offset polylines. ApplyMline then validates the geometry, applies layer, level, color and
 * linetype, and adds the entity with undo.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>MLINE — multiline: Enter finishes, W=.</summary>
public sealed class MlineCommand : CadCommandBase
{
    private readonly List<Vec2> _pts = new();
    /// <summary>
    /// Justification of the clicked path: Zero keeps the clicked points as the stored path, while
    /// Top and Bottom swap in an offset path at finish.
    /// </summary>
    private enum Canh { Top, Zero, Bottom }
    private Canh _canh = Canh.Zero;
    /// <summary>
    /// Explicit width in mm from S or W; null means the current style's width is used.
    /// </summary>
    private double? _scale;
    private enum Hoi { None, Justify, Scale, Style, Width }
    /// <summary>
    /// Sub-prompt waiting for an answer; None means points and option letters are accepted.
    /// </summary>
    private Hoi _hoi = Hoi.None;

    public override string Name => "MLINE";

    public override void Start(CommandContext ctx)
    {
        _pts.Clear();
        _canh = Canh.Zero;
        _scale = null;
        _hoi = Hoi.None;
        RubberBandFrom = null;
        ExpectsNumericText = false;
        PromptStart(ctx);
        var w = MlStyleCommand.GetDefaultWidth(ctx);
        ctx.Msg($"MLINE — multiline (CadMline, width current style {w:0.###} mm)");
    }

    private void PromptStart(CommandContext ctx)
    {
        var can = _canh switch { Canh.Top => "T", Canh.Bottom => "B", _ => "Z" };
        var sc = _scale ?? MlStyleCommand.GetDefaultWidth(ctx);
        var sc2 = sc.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        Prompt =
            $"Chỉ điểm đầu hoặc [J=canh/S=tỉ lệ/ST=kiểu/W=bề rộng] (canh={can}, tỉ lệ={sc2}, kiểu={ctx.Document.MlStyles.CurrentStyleName}):";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Clicks are ignored until the open sub-prompt is answered or closed with Enter.
        if (_hoi != Hoi.None)
            return CommandResult.Continue;
        _pts.Add(point);
        RubberBandFrom = point;
        ExpectsNumericText = false;
        Prompt = "Chỉ điểm tiếp (Enter kết thúc, W=width):";
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter inside a sub-prompt only closes it and keeps the previous value, which matches the
        // <default> shown in those prompts. The start prompt is redrawn only if no point has been
        // placed yet.
        if (_hoi != Hoi.None)
        {
            _hoi = Hoi.None;
            ExpectsNumericText = false;
            ExpectsFreeText = false;
            if (_pts.Count == 0)
                PromptStart(ctx);

            return CommandResult.Continue;
        }

        // Outside a sub-prompt Enter finishes, and with zero or one point the whole command is
        // cancelled.
        if (_pts.Count < 2)
        {
            ctx.Msg("MLINE: cần ít nhất 2 điểm.");
            return CommandResult.Cancelled;
        }

        return Finish(ctx, _scale ?? MlStyleCommand.GetDefaultWidth(ctx));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        // Blank text acts exactly like Enter.
        if (raw.Length == 0)
            return OnEnter(ctx);

        var u = raw.ToUpperInvariant();
        switch (_hoi)
        {
            case Hoi.Justify:
                // An unrecognised answer leaves _canh unchanged and keeps the justification
                // sub-prompt open for another try.
                _canh = u switch
                {
                    "T" or "TOP" => Canh.Top,
                    "B" or "BOTTOM" => Canh.Bottom,
                    "Z" or "ZERO" => Canh.Zero,
                    _ => _canh
                };
                if (u is not ("T" or "TOP" or "B" or "BOTTOM" or "Z" or "ZERO"))
                {
                    ctx.Msg("MLINE: canh phải là T (trên), Z (giữa) hay B (dưới).");
                    return CommandResult.Continue;
                }

                ctx.Msg($"MLINE: canh {_canh}.");
                _hoi = Hoi.None;
                if (_pts.Count == 0)
                    PromptStart(ctx);

                return CommandResult.Continue;

            // Scale and width are the same value here: both store the number as _scale in mm, so S
            // then 240 gives a multiline 240 mm wide.
            case Hoi.Scale:
            case Hoi.Width:
                if (!NumberInput.TryParse(raw, out var sc) || sc <= 0)
                {
                    ctx.Msg("MLINE: tỉ lệ/bề rộng phải là số > 0.");
                    return CommandResult.Continue;
                }

                _scale = sc;
                ctx.Msg($"MLINE: bề rộng {sc:0.###} mm.");
                _hoi = Hoi.None;
                ExpectsNumericText = false;
                if (_pts.Count == 0)
                    PromptStart(ctx);

                return CommandResult.Continue;

            case Hoi.Style:
                ExpectsFreeText = false;
                // The sub-prompt is closed before the lookup, so an unknown style name returns to
                // the main prompt instead of asking again.
                _hoi = Hoi.None;
                if (!ctx.Document.MlStyles.SetCurrent(raw))
                {
                    ctx.Msg("MLINE: không có kiểu '" + raw + "'.");
                    if (_pts.Count == 0)
                        PromptStart(ctx);

                    return CommandResult.Continue;
                }

                // Changing style does not clear _scale, so a width already set with S or W still
                // overrides the new style's width.
                ctx.Msg("MLINE: kiểu " + ctx.Document.MlStyles.CurrentStyleName + ".");
                if (_pts.Count == 0)
                    PromptStart(ctx);

                return CommandResult.Continue;
        }

        if (u is "J" or "JUSTIFICATION")
        {
            _hoi = Hoi.Justify;
            var cur = _canh switch { Canh.Top => "T", Canh.Bottom => "B", _ => "Z" };
            Prompt = "Kiểu canh [T=trên/Z=giữa/B=dưới] <" + cur + ">:";
            return CommandResult.Continue;
        }

        // J, S and ST are exact matches tested before the W prefix test, so 'S' alone opens the
        // scale prompt and 'ST' opens the style prompt.
        if (u is "S" or "SCALE")
        {
            _hoi = Hoi.Scale;
            ExpectsNumericText = true;
            var sc1 = _scale ?? MlStyleCommand.GetDefaultWidth(ctx);
            Prompt = $"Tỉ lệ mline (= bề rộng, mm) <{sc1:0.###}>:";
            return CommandResult.Continue;
        }

        if (u is "ST" or "STYLE")
        {
            _hoi = Hoi.Style;
            ExpectsFreeText = true;
            Prompt = "Tên kiểu mline <" + ctx.Document.MlStyles.CurrentStyleName + ">:";
            return CommandResult.Continue;
        }

        if (u.StartsWith('W'))
        {
            // Inline forms such as 'W200' or 'W 200' set the width at once, and with two or more
            // points already placed they also finish the multiline.
            var rest = raw.Length > 1 ? raw[1..].Trim() : "";
            if (rest.Length == 0)
            {
                _hoi = Hoi.Width;
                ExpectsNumericText = true;
                Prompt = "Nhập width (mm):";
                return CommandResult.Continue;
            }

            if (NumberInput.TryParse(rest, out var w) && w > 0)
            {
                _scale = w;
                ctx.Msg($"MLINE: bề rộng {w:0.###} mm.");
                if (_pts.Count >= 2)
                    return Finish(ctx, w);
            }
            else
            {
                ctx.Msg("Width không hợp lệ.");
            }

            return CommandResult.Continue;
        }

        ctx.Msg("MLINE: chỉ một điểm, hoặc J / S / ST / W.");
        return CommandResult.Continue;
    }

    public static CadMline NewMline(IReadOnlyList<Vec2> vertices, double width, Guid layerId, Guid levelId) =>
        new CadMline
        {
            Vertices = vertices.ToList(),
            Width = width,
            LayerId = layerId,
            LevelId = levelId
        };

    public static CommandResult ApplyMline(CommandContext ctx, IReadOnlyList<Vec2> vertices, double width)
    {
        if (vertices.Count < 2)
            return CommandResult.Cancelled;

        // The offset polylines are computed only to validate the path, and their results are
        // discarded here.
        if (!MlineGeometry.TryComputeOffsetPolylines(vertices, width, out _, out _))
        {
            ctx.Msg("MLINE: geometry không hợp lệ.");
            return CommandResult.Cancelled;
        }

        // NewMline copies the vertices into a new list, so the command's own point list is not
        // shared with the entity.
        var ml = NewMline(vertices, width, ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId);
        ColorCommand.ApplyCurrentColor(ml, ctx);
        LinetypeCommand.ApplyCurrentLinetype(ml, ctx);
        ctx.AddWithUndo(ml, "MLINE");
        ctx.Msg($"MLINE — {ml.Vertices.Count} đỉnh, width {width:0.###} mm.");
        return CommandResult.Completed;
    }

    private CommandResult Finish(CommandContext ctx, double width)
    {
        var use = (IReadOnlyList<Vec2>)_pts;
        // For T the second offset polyline (pb) becomes the stored path, and for B the first (pa).
        // ApplyMline then applies the same width again around that path.
        if (_canh != Canh.Zero)
        {
            if (!MlineGeometry.TryComputeOffsetPolylines(_pts, width, out var pa, out var pb))
            {
                ctx.Msg("MLINE: geometry không hợp lệ.");
                return CommandResult.Cancelled;
            }

            use = _canh == Canh.Top
                ? pb
                : pa;
        }

        return ApplyMline(ctx, use, width);
    }
}
