/*
 * Rescales the height of selected CadText entities so that each one's estimated width matches the
 * distance between two picked points. Control runs through a three-step state held in _step. In
 * Select, clicks toggle selection of text entities and Enter advances. In StartPoint, the first
 * click is stored in _start and anchors the rubber band. In EndPoint, the second click hands both
 * points to ApplyTextFit, which computes new heights with ComputeFitHeight, changes only texts
 * whose height differs, and pushes an undo entry holding before and after clones. If texts are
 * already selected when Start runs, the select step is skipped.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TEXTFIT — Legacy 3.6 <c>c:textfit</c> / textfill fit.
/// Đổi chiều cao CadText/MTEXT để chữ vừa khoảng cách hai điểm (công thức legacy).
/// </summary>
public sealed class TextFitCommand : CadCommandBase
{
    /// <summary>
    /// Steps advance in declared order, and OnPoint and OnEnter dispatch on the current one.
    /// </summary>
    private enum Step { Select, StartPoint, EndPoint }

    private Step _step = Step.Select;
    /// <summary>
    /// First fit point; stays null until a StartPoint click and is cleared whenever the start step
    /// begins again.
    /// </summary>
    private Vec2? _start;

    public override string Name => "TEXTFIT";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Select;
        _start = null;
        RubberBandFrom = null;
        // A selection that already holds at least one CadText goes straight to point picking, so
        // the user is not asked to select again.
        if (GetSelectedTexts(ctx).Count >= 1)
        {
            BeginStartPoint(ctx);
            return;
        }

        Prompt = "Chọn TEXT/MTEXT (Enter khi xong, ≥1):";
        ctx.Msg("TEXTFIT — vừa text giữa hai điểm (chỉnh chiều cao theo khoảng cách)");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Select:
            {
                // The rejected flag is discarded because a non-text hit is already reported inside
                // TryPickTextEntity, and a miss simply keeps the prompt.
                Entity? picked = TryPickTextEntity(point, ctx, out _);
                if (picked is null)
                    return CommandResult.Continue;

                // Toggling lets a second click on the same text deselect it; the flag lives on the
                // entity, which GetSelectedTexts reads later through the document selection.
                picked.IsSelected = !picked.IsSelected;
                return CommandResult.Continue;
            }

            case Step.StartPoint:
                _start = point;
                RubberBandFrom = point;
                _step = Step.EndPoint;
                Prompt = "Điểm cuối khoảng vừa (fit):";
                return CommandResult.Continue;

            case Step.EndPoint:
                // EndPoint is only reached after StartPoint sets _start, so a null here ends the
                // command as cancelled instead of fitting from an undefined point.
                if (_start is null)
                    return CommandResult.Cancelled;
                // The selection is read again at this moment rather than cached at Start.
                return ApplyTextFit(ctx, GetSelectedTexts(ctx), _start.Value, point);
        }
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter only advances from the select step; in the point steps it is ignored and the
        // command keeps waiting.
        if (_step != Step.Select)
            return CommandResult.Continue;
        if (GetSelectedTexts(ctx).Count < 1)
        {
            ctx.Msg("TEXTFIT: chọn ít nhất 1 CadText.");
            return CommandResult.Cancelled;
        }
        BeginStartPoint(ctx);
        return CommandResult.Continue;
    }

    private void BeginStartPoint(CommandContext ctx)
    {
        _step = Step.StartPoint;
        _start = null;
        RubberBandFrom = null;
        Prompt = "Điểm đầu khoảng vừa (fit):";
        ctx.Msg($"TEXTFIT — {GetSelectedTexts(ctx).Count} text; chọn hai điểm khoảng vừa");
    }

    public static List<CadText> GetSelectedTexts(CommandContext ctx)
        => ctx.Document.SelectedEntities().OfType<CadText>().ToList();

    public static bool IsTargetText(Entity? entity) => entity is CadText;

    /// <summary>Pick a CadText only; rejects non-text entities.</summary>
    public static Entity? TryPickTextEntity(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // Pick tolerance scales with camera scale: at Scale 0.5 the threshold is 4.0, at 2.0 it is
        // 16.0.
        double threshold = ctx.Camera.Scale * 8.0;
        Entity? picked = Drafting.SelectionService.PickEntity(
            ctx.Document, point, threshold, ctx.Settings, false, false, false);
        if (picked is null)
            return null;
        if (IsTargetText(picked))
            return picked;

        // A non-text hit is reported and flagged through rejected, but it still returns null like
        // a miss.
        ctx.Msg("TEXTFIT: chọn CadText (TEXT/MTEXT).");
        rejected = true;
        return null;
    }

    /// <summary>Max characters on any line (legacy <c>strlen</c> for widest line).</summary>
    public static int MaxLineLength(CadText text)
    {
        // Lines are split on '\n' only, so a '\r' in CRLF text adds one to a line's length; for
        // example "AB\nCDEF" gives 4.
        string display = text.DisplayContent ?? "";
        if (display.Length == 0)
            return 0;

        int widest = 0;
        foreach (string line in display.Split('\n'))
            widest = Math.Max(widest, line.Length);
        return widest;
    }

    /// <summary>
    /// Chiều cao dùng để tính (legacy <c>defptHeight</c>, fallback <c>TEXT_HEIGHT</c> 250).
    /// </summary>
    public static double EffectiveHeight(CadText text)
        => text.Height > 0 ? text.Height : 250.0;

    /// <summary>
    /// Width at the effective height (legacy <c>doberong</c>) — width the current <see cref="CadText.Content"/> would use.
    /// </summary>
    public static double DoBeRong(CadText text)
        => text.EstimatedWidthAt(EffectiveHeight(text));

    /// <summary>
    /// Legacy fit: <c>height' = height × TARGET / doberong</c> so the widest line
    /// spans the target distance. Returns null if text has no width.
    /// </summary>
    public static double? ComputeFitHeight(CadText text, double targetWidth)
    {
        if (targetWidth <= 0)
            return null;

        double height = EffectiveHeight(text);
        double doberong = DoBeRong(text);
        // A zero, negative, NaN or infinite width leaves nothing to scale from, so the text is
        // skipped.
        if (doberong <= 0 || !double.IsFinite(doberong))
            return null;

        // Worked example: Height 0 falls back to 250; if the width at 250 is 1000 and the target
        // is 500, the fitted height is 250 × 500 / 1000 = 125.
        double fitted = height * targetWidth / doberong;
        return fitted > 0 && double.IsFinite(fitted) ? fitted : null;
    }

    public static CommandResult ApplyTextFit(
        CommandContext ctx,
        IReadOnlyList<CadText> texts,
        Vec2 start,
        Vec2 end)
    {
        if (texts.Count < 1)
        {
            ctx.Msg("TEXTFIT: cần ít nhất 1 CadText.");
            return CommandResult.Cancelled;
        }

        // The target is the straight-line distance between the points; the text's own rotation is
        // not consulted.
        double target = Vec2.Distance(start, end);
        if (target <= 0)
        {
            ctx.Msg("TEXTFIT: khoảng cách hai điểm phải > 0.");
            return CommandResult.Cancelled;
        }

        var changing = new List<CadText>();
        var newHeights = new List<double>();
        foreach (CadText text in texts)
        {
            double? fitted = ComputeFitHeight(text, target);
            // Texts already within 1e-9 of their fitted height are left out, so they get no undo
            // entry and do not count as changed.
            if (fitted is null || Math.Abs(text.Height - fitted.Value) < 1e-9)
                continue;
            changing.Add(text);
            newHeights.Add(fitted.Value);
        }

        if (changing.Count == 0)
        {
            ctx.Msg("TEXTFIT: không có text nào cập nhật được (nội dung trống hoặc đã vừa).");
            return CommandResult.Cancelled;
        }

        // Clones are taken on both sides of the height change, and both lists align
        // index-for-index with changing.
        var before = changing.Select(t => t.CloneEntity()).ToList();
        for (int i = 0; i < changing.Count; i++)
            changing[i].Height = newHeights[i];
        var after = changing.Select(t => t.CloneEntity()).ToList();

        // Undo and redo copy clone state back onto the same live entity objects in changing, in
        // order, so the clone and target lists must keep the same length and order.
        ctx.Undo.Push(new LambdaUndo(
            "TEXTFIT",
            () =>
            {
                EntityGeometry.CopyAll(before, changing);
                ctx.Redraw();
            },
            () =>
            {
                EntityGeometry.CopyAll(after, changing);
                ctx.Redraw();
            }));

        // Reports the changed count over the selected count, for example 2/3 when one text was
        // skipped.
        ctx.Msg($"TEXTFIT: {changing.Count}/{texts.Count} text → rộng ≈ {target:0.###}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
