/*
 * Reads and stores the integer CenterltscaleCount setting, allowed from 0 to 100, with 1 used when
 * the stored value is out of range. Start puts the resolved value in the prompt, and Enter or
 * empty text only reports it. Valid typed text is saved and Finish marks CenterltscaleLastRun,
 * echoes the value and redraws. Text that fails parsing or the range returns Continue, so the user
 * stays at the prompt. RunCenterltscale applies a value the same way from code.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Giống AutoCAD CENTERLTSCALE / CENTERLTSCALE — tỷ lệ linetype cho lệnh CENTER.</summary>
public sealed class CenterltscaleCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 100;

    public override string Name => "CENTERLTSCALE";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"CENTERLTSCALE (centerltscale 0-100) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null is turned into empty, so it reports rather than throws.
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("CENTERLTSCALE: centerltscale phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.CenterltscaleCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CENTERLTSCALE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // An out-of-range stored count is replaced with 1 before the status line is built.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.CenterltscaleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunCenterltscale(CommandContext ctx)
    {
        // Re-submits the resolved value; a stored 500 becomes 1 through this call and is recorded
        // as the last run.
        return RunCenterltscale(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunCenterltscale(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CENTERLTSCALE: centerltscale phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.CenterltscaleCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CenterltscaleCount))
            settings.CenterltscaleCount = DefaultCount;
    }

    /// <summary>
    /// Never modifies the settings: a stored 500 is reported as 1 but remains 500 until
    /// EnsureDefaults or a valid value replaces it.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CenterltscaleCount))
            return DefaultCount;

        return settings.CenterltscaleCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var raw = input.Trim();
        // Example: "3" gives true with count 3, " 0 " trims to 0 and is accepted, and "150" parses
        // but exceeds 100, so false is returned with count holding 150.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CENTERLTSCALE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.CenterltscaleLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CENTERLTSCALE = {ResolveCount(settings)}.";
}
