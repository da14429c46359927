/*
 * Runs the two-prompt VIEWRES dialogue. The first prompt asks a Fast Zoom yes/no question, and the
 * second takes an integer circle resolution, checks its range and writes it to
 * ctx.Settings.ViewRes before a redraw. _step carries the dialogue between OnText and OnEnter
 * calls, and only HoiSo moves it forward.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>VIEWRES — Fast Zoom + độ phân giải vẽ vòng tròn/cung (1..20000).</summary>
public sealed class ViewResCommand : CadCommandBase
{
    private enum Step
    {
        ZoomNhanh,
        SoDoPhanGiai
    }

    public const int MinViewRes = 1;
    public const int MaxViewRes = 20000;

    private Step _step;

    public override string Name => "VIEWRES";

    public override void Start(CommandContext ctx)
    {
        _step = Step.ZoomNhanh;
        Prompt = "Zoom nhanh? [Y=có/N=không] <Y>:";
        ctx.Msg($"VIEWRES hiện tại: {FormatViewRes(ctx.Settings.ViewRes)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var line = text.Trim();
        // A blank line behaves like Enter: at the first prompt it moves on to the number, and at
        // the second it completes and leaves ViewRes unchanged.
        if (string.IsNullOrEmpty(line)) return OnEnter(ctx);

        if (_step == Step.ZoomNhanh)
        {
            var upper = line.ToUpperInvariant();
            if (upper is "Y" or "YES" or "N" or "NO")
            {
                // Fast Zoom answer accepted but not stored.
                HoiSo(ctx);
                return CommandResult.Continue;
            }

            // If operator skipped Fast Zoom and typed a number directly, treat it as the Viewres value below.
            if (!LaSo(line, out _))
            {
                ctx.Msg("VIEWRES: trả lời Y hoặc N (hoặc gõ thẳng độ phân giải).");
                return CommandResult.Continue;
            }
        }

        // This is reached at the second step, or at the first when the text was already a number;
        // typing 300 at the Fast Zoom prompt sets ViewRes to 300 without asking the second
        // question.
        if (!LaSo(line, out var viewRes))
        {
            ctx.Msg($"VIEWRES: nhập số nguyên {MinViewRes}–{MaxViewRes}.");
            return CommandResult.Continue;
        }

        // Input out of range, such as 0 or 20001, keeps the command open at the same step so the
        // operator can type again.
        if (viewRes < MinViewRes || viewRes > MaxViewRes)
        {
            ctx.Msg($"VIEWRES: giá trị phải trong khoảng {MinViewRes}–{MaxViewRes}.");
            return CommandResult.Continue;
        }

        ctx.Settings.ViewRes = viewRes;
        ctx.Msg($"VIEWRES: {FormatViewRes(viewRes)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_step == Step.ZoomNhanh)
        {
            HoiSo(ctx);
            return CommandResult.Continue;
        }

        // Enter at the resolution prompt ends the command without writing a value, so the default
        // shown stays in effect.
        return CommandResult.Completed;
    }

    private void HoiSo(CommandContext ctx)
    {
        _step = Step.SoDoPhanGiai;
        Prompt = $"Độ phân giải vòng tròn ({MinViewRes}–{MaxViewRes}) <{FormatViewRes(ctx.Settings.ViewRes)}>:";
    }

    private static bool LaSo(string input, out int value)
    {
        // Invariant culture is tried first, then current culture, so digits with either culture's
        // sign symbols are accepted.
        if (int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            return true;
        return int.TryParse(input, out value);
    }

    public static string FormatViewRes(int viewRes) =>
        viewRes.ToString(CultureInfo.InvariantCulture);
}
