/*
 * Manages the view-transition frame rate in DraftingSettings.VtfpsCount, limited to 1–30 with 7 as
 * the default. TryParseCount parses and range-checks typed text, and Finish commits it. Finish
 * repairs an invalid stored value, sets the last-run flag, prints the value and redraws, while
 * Enter only reports the status. RunVtfps applies the same range check to a number passed in
 * directly. Displayed values go through ResolveCount, so an out-of-range stored rate appears as 7.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class VtfpsCommand : CadCommandBase
{
    public override string Name => "VTFPS";

    public const int DefaultCount = 7;
    public const int MinCount = 1;
    public const int MaxCount = 30;

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"VTFPS (FPS chuyển view {MinCount}–{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        // Non-numbers and numbers outside 1–30, such as "31" or "0", both fail here and leave the
        // rate unchanged.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg($"VTFPS: FPS chuyển view phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.VtfpsCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("VTFPS: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.VtfpsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunVtfps(CommandContext ctx) =>
        RunVtfps(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunVtfps(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"VTFPS: FPS chuyển view phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.VtfpsCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Unlike ResolveCount, which only substitutes 7 when reading, this writes the default back
        // into the settings.
        if (!IsValidCount(settings.VtfpsCount))
            settings.VtfpsCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.VtfpsCount))
            return DefaultCount;
        return settings.VtfpsCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Trying the invariant culture first keeps plain digits like "24" independent of culture.
        // The current-culture parse is only a fallback.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    /// <summary>
    /// Both ends are inclusive, so 1 and 30 are accepted.
    /// </summary>
    public static bool IsValidCount(int count) =>
        count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"VTFPS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.VtfpsLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"VTFPS = {ResolveCount(settings)}.";
}
