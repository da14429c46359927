using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>TEXTALIGN</c>: căn X của CadText đã chọn (L/C/R) theo một X chung.
/// Nếu đã có text được chọn thì vào thẳng bước chọn chế độ; nếu chưa, click để
/// bật/tắt chọn từng text rồi Enter.
/// <para>
/// <b>Cách tính</b> — dùng vị trí hiện tại + justify + width ước lượng:
/// </para>
/// <list type="number">
/// <item>Tính <c>width</c> bằng <see cref="CadText.EstimatedWidthAt"/> với
/// <c>refHeight = text.Height</c> — fallback <c>250</c> nếu Height không dương.</item>
/// <item>Tính cạnh trái hiện tại theo justify: Left → <c>position.X</c>,
/// Center → <c>position.X - width/2</c>, Right → <c>position.X - width</c>.</item>
/// <item>Tính shift <c>Δx = alignX - cạnh theo mode</c>; chỉ tịnh tiến X, giữ nguyên Y.
/// Push undo với trạng thái trước/sau.</item>
/// </list>
/// </summary>
public sealed class TextAlignCommand : CadCommandBase
{
    /// <summary>
    /// Modes name the edge that gets lined up. They are independent of each text's own Justify,
    /// which only sets where Position.X sits on the text.
    /// </summary>
    public enum AlignMode
    {
        Left,
        Center,
        Right
    }

    private enum Step
    {
        Select,
        Option,
        AlignPoint
    }

    /// <summary>
    /// Start resets both fields, so a reused command instance never carries a step or mode over
    /// from an earlier run.
    /// </summary>
    private Step _step = Step.Select;
    private AlignMode _mode = AlignMode.Left;

    public override string Name => "TEXTALIGN";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Select;
        _mode = AlignMode.Left;
        // Nếu đã có CadText được chọn, bỏ qua bước chọn và vào Option.
        if (GetSelectedTexts(ctx).Count >= 1)
        {
            // An existing selection of at least one CadText skips the picking step entirely.
            // Selected non-text entities do not count.
            BeginOption(ctx);
            return;
        }
        Prompt = "Chọn TEXT/MTEXT (Enter khi xong, ≥1):";
        ctx.Msg("TEXTALIGN — căn X text (L/C/R) theo điểm căn hoặc text đầu");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Select:
                // The rejected flag is not needed here. A miss or a non-text hit both leave the
                // selection unchanged and keep the command running.
                var picked = TryPickTextEntity(point, ctx, out _);
                if (picked is null)
                    return CommandResult.Continue;
                // Pick text dùng toggle (click 1 lần đã chọn, click lại bỏ chọn).
                picked.IsSelected = !picked.IsSelected;
                return CommandResult.Continue;

            case Step.AlignPoint:
                // A clicked point contributes only its X. The Y of every text is kept.
                return ApplyAlign(ctx, GetSelectedTexts(ctx), _mode, point.X);
        }
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Select:
                // Enter with nothing selected ends the command instead of re-prompting.
                if (GetSelectedTexts(ctx).Count < 1)
                {
                    ctx.Msg("TEXTALIGN: chọn ít nhất 1 CadText.");
                    return CommandResult.Cancelled;
                }
                BeginOption(ctx);
                return CommandResult.Continue;

            case Step.Option:
                // Enter = giữ mode mặc định (Left).
                _mode = AlignMode.Left;
                BeginAlignPoint(ctx);
                return CommandResult.Continue;

            case Step.AlignPoint:
                {
                    // The selection is read again at this point because it can change between
                    // steps. An empty result cancels instead of aligning nothing.
                    var texts = GetSelectedTexts(ctx);
                    if (texts.Count == 0)
                    {
                        ctx.Msg("TEXTALIGN: không còn text đã chọn.");
                        return CommandResult.Cancelled;
                    }
                    // Enter = căn theo X text đầu tiên.
                    return ApplyAlign(ctx, texts, _mode, EdgeX(texts[0], _mode, DoBeRong(texts[0])));
                }
        }
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_step != Step.Option)
            return CommandResult.Continue;

        var t = text.Trim();
        // Empty input behaves like Enter and picks Left. OnText normally receives trimmed text,
        // but this check keeps whitespace-only input from being reported as an invalid option.
        if (t.Length == 0)
        {
            _mode = AlignMode.Left;
            BeginAlignPoint(ctx);
            return CommandResult.Continue;
        }
        if (!TryParseMode(t, out var parsed))
        {
            ctx.Msg("TEXTALIGN: nhập L (Left), C (Center), hoặc R (Right).");
            // Unrecognised input keeps the Option step so the user can retry. The mode is left
            // unchanged.
            return CommandResult.Continue;
        }
        _mode = parsed;
        BeginAlignPoint(ctx);
        return CommandResult.Continue;
    }

    private void BeginOption(CommandContext ctx)
    {
        _step = Step.Option;
        Prompt = "Căn [L/C/R] <L>:";
        ctx.Msg($"TEXTALIGN — {GetSelectedTexts(ctx).Count} text; Enter = L rồi chỉ điểm căn");
    }

    private void BeginAlignPoint(CommandContext ctx)
    {
        _step = Step.AlignPoint;
        Prompt = "Chỉ điểm căn (Enter = X text đầu):";
        ctx.Msg($"TEXTALIGN — chế độ {FormatMode(_mode)}; chỉ điểm căn X");
    }

    // ---- Test pure helpers ----

    public static List<CadText> GetSelectedTexts(CommandContext ctx)
    {
        // Only entities in the document selection that are CadText are returned, in the order
        // SelectedEntities yields them. That order decides which text is "first" for the Enter
        // fallback.
        var list = new List<CadText>();
        foreach (var e in ctx.Document.SelectedEntities())
            if (e is CadText t)
                list.Add(t);
        return list;
    }

    public static bool IsAlignableText(Entity entity) => entity is CadText;

    public static Entity? TryPickTextEntity(
        Vec2 point,
        CommandContext ctx,
        out bool rejected)
    {
        rejected = false;

        // The pick tolerance is 8 times Camera.Scale, so the hit radius scales with the camera. No
        // entity category is preferred, so the nearest hit of any kind wins and is then filtered
        // below.
        var hit = SelectionService.PickEntity(
            ctx.Document,
            point,
            ctx.Camera.Scale * 8.0,
            ctx.Settings,
            false,
            false,
            false);
        if (hit is null) return null;

        // Chỉ chấp text — từ chối entity khác để người dùng biết lệnh chỉ áp dụng cho text.
        if (hit is CadText)
            return hit;

        ctx.Msg("TEXTALIGN: chọn CadText (TEXT/MTEXT).");
        rejected = true;
        return null;
    }

    public static bool TryParseMode(string input, out AlignMode mode)
    {
        mode = AlignMode.Left;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        // Matching ignores case and surrounding spaces. Both the unaccented and accented
        // Vietnamese words are accepted. Anything else returns false with mode left at Left.
        var t = input.Trim().ToUpperInvariant();
        if (t is "L" or "LEFT" or "TRAI")
        {
            mode = AlignMode.Left;
            return true;
        }
        if (t is "C" or "CENTER" or "CENTRE" or "GIUA" or "GIỮA")
        {
            mode = AlignMode.Center;
            return true;
        }
        if (t is "R" or "RIGHT" or "PHAI" or "PHẢI")
        {
            mode = AlignMode.Right;
            return true;
        }
        return false;
    }

    public static string FormatMode(AlignMode mode)
    {
        return mode switch
        {
            AlignMode.Center => "Center",
            AlignMode.Right => "Right",
            _ => "Left"
        };
    }

    /// <summary>
    /// Width ước lượng của text (EstimatedWidthAt với refHeight = text.Height hoặc fallback 250).
    /// </summary>
    public static double DoBeRong(CadText text)
    {
        // Height of zero or below falls back to a reference height of 250 so that the width
        // estimate still has a positive scale.
        var refH = text.Height > 0 ? text.Height : 250.0;
        return text.EstimatedWidthAt(refH);
    }

    /// <summary>X cạnh neo (Left/Center/Right) cho anchor metric theo position + justify + width.</summary>
    public static double EdgeX(CadText text, AlignMode edge, double width)
    {
        double curL, curT;
        // Position.X is returned unchanged when the width is not positive. Nothing else in this
        // method is meaningful without a width.
        curL = text.Position.X;
        if (width <= 0.0)
            return curL;

        // Cạnh trái hiện tại dựa vào justify (anchor X = position.X cho Left).
        var curLeft = text.Justify switch
        {
            TextJustify.Center => curL - width / 2.0,
            TextJustify.Right => curL - width,
            _ => curL
        };

        // X cần thiết để "căn" theo mode (trái-giữa-phải):
        curT = edge switch
        {
            AlignMode.Center => curLeft + width / 2.0,
            AlignMode.Right => curLeft + width,
            _ => curLeft,
        };
        return curT;
    }

    /// <summary>X mới của text (giữ Y) để cạnh theo <paramref name="mode"/> nằm tại <paramref name="alignX"/>.</summary>
    public static double ComputeAlignedX(CadText text, AlignMode mode, double alignX)
    {
        var width = DoBeRong(text);
        // A non-positive width places Position.X directly at alignX, whatever the mode or justify.
        if (width <= 0.0)
            return alignX;

        var curEdge = EdgeX(text, mode, width);
        // Continuing the example: aligning the right edge to 200 gives delta = 200 - 120 = 80, so
        // the new X is 100 + 80 = 180. The text keeps its own justify.
        var delta = alignX - curEdge;
        return text.Position.X + delta;
    }

    /// <summary>
    /// Tính vị trí mới cho từng text đã chọn (không ghi document). Dùng trong test
    /// và trước khi push undo — caller có thể compare với position hiện tại để build before/after.
    /// </summary>
    public static IReadOnlyList<(CadText Text, Vec2 NewPosition)> ComputeAlignedPositions(
        IReadOnlyList<CadText> texts,
        AlignMode mode,
        double alignX)
    {
        // This method is pure. It reads positions but never writes them, so the texts are
        // unchanged until AlignTexts runs.
        var aligned = new List<(CadText, Vec2)>(texts.Count);
        foreach (var t in texts)
        {
            var xNew = ComputeAlignedX(t, mode, alignX);
            aligned.Add((t, new Vec2(xNew, t.Position.Y)));
        }
        return aligned;
    }

    /// <summary>Mutate texts in place: chỉ đổi X (giữ Y).</summary>
    public static void AlignTexts(
        IReadOnlyList<CadText> texts,
        AlignMode mode,
        double alignX)
    {
        foreach (var (t, np) in ComputeAlignedPositions(texts, mode, alignX))
        {
            // Every given text gets its computed position, including those whose position does not
            // change.
            t.Position = np;
        }
    }

    /// <summary>
    /// Áp dụng edit lên document + push undo + status. Trả <see cref="CommandResult.Completed"/>
    /// trừ khi không có text nào (cancel).
    /// </summary>
    public static CommandResult ApplyAlign(
        CommandContext ctx,
        IReadOnlyList<CadText> texts,
        AlignMode mode,
        double alignX)
    {
        if (texts.Count < 1)
        {
            ctx.Msg("TEXTALIGN: cần ít nhất 1 CadText.");
            return CommandResult.Cancelled;
        }

        var aligned = ComputeAlignedPositions(texts, mode, alignX);

        // Lọc ra entity thực sự đổi vị trí (tránh push undo no-op).
        var changing = new List<CadText>();
        // The 1e-6 tolerance treats floating-point noise as unchanged. If every text is already in
        // place, no undo entry is pushed.
        foreach (var (text, np) in aligned)
            if (Math.Abs(text.Position.X - np.X) >= 1e-6 ||
                Math.Abs(text.Position.Y - np.Y) >= 1e-6)
                changing.Add(text);

        if (changing.Count == 0)
        {
            ctx.Msg($"TEXTALIGN: {texts.Count} text — đã căn ({FormatMode(mode)}).");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        // Snapshots must bracket the mutation: "before" is taken before AlignTexts, and "after" is
        // taken after it. Both cover only the changing texts, which keeps undo and redo symmetric.
        var before = changing.Select(t => t.CloneEntity()).ToList();
        AlignTexts(texts, mode, alignX);
        var after = changing.Select(t => t.CloneEntity()).ToList();

        // Undo and redo copy the saved clones back into the live entities, so the same CadText
        // instances stay in the document.
        ctx.Undo.Push(new LambdaUndo(
            "TEXTALIGN",
            () => { EntityGeometry.CopyAll(before, changing); ctx.Redraw(); },
            () => { EntityGeometry.CopyAll(after, changing); ctx.Redraw(); }));

        ctx.Msg($"TEXTALIGN: {texts.Count} text — {FormatMode(mode)} ({changing.Count} cập nhật).");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
