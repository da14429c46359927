/*
 * Reads and stores the draw-order control value in the drafting settings, an integer from 0 to 3
 * that defaults to 3. Interactive text and the prompt-free RunDraworderctl overloads both validate
 * the value, store it and end through Finish, which also sets the last-run flag. Enter or empty
 * text only reports the current state. ResolveCount reads an out-of-range stored value as the
 * default without changing it, while EnsureDefaults writes the default back into settings.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>DRAWORDERCTL: chế độ kiểm soát thứ tự vẽ.</summary>
public sealed class DraworderctlCommand : CadCommandBase
{
    public const int DefaultCount = 3;
    public const int MinCount = 0;
    public const int MaxCount = 3;

    public override string Name => "DRAWORDERCTL";

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value, so an out-of-range stored value appears as 3.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"DRAWORDERCTL (điều khiển thứ tự vẽ 0–3) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        // Empty input behaves like Enter and only reports the current state.
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("DRAWORDERCTL: điều khiển thứ tự vẽ phải là số nguyên từ 0 đến 3.");
            // Invalid input leaves the prompt open for another try.
            return CommandResult.Continue;
        }

        ctx.Settings.DraworderctlCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DRAWORDERCTL: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Report current value without prompting.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // An out-of-range stored value is overwritten with the default before it is reported.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // The flag is set after every successful store, whether it comes from typed input or from
        // RunDraworderctl.
        ctx.Settings.DraworderctlLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Re-apply stored DRAWORDERCTL (no prompts).</summary>
    public static CommandResult RunDraworderctl(CommandContext ctx) =>
        RunDraworderctl(ResolveCount(ctx.Settings), ctx);

    /// <summary>DRAWORDERCTL count application without prompts.</summary>
    public static CommandResult RunDraworderctl(int count, CommandContext ctx)
    {
        // An invalid count returns Continue rather than Cancelled and leaves the settings
        // unchanged.
        if (!IsValidCount(count))
        {
            ctx.Msg("DRAWORDERCTL: điều khiển thứ tự vẽ phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.DraworderctlCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DraworderctlCount))
            settings.DraworderctlCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        var count = settings.DraworderctlCount;
        return IsValidCount(count) ? count : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var raw = input.Trim();
        // Invariant culture is tried first, with the current culture as the fallback.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        // A number outside 0–3 still returns false even though count keeps the parsed value; for
        // example, "5" returns false with count 5.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"DRAWORDERCTL hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DraworderctlLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"DRAWORDERCTL = {ResolveCount(settings)}.";
}
