/*
 * Stores the DWGCHECK count, an integer from 0 to 3, in the drafting settings. Start shows the
 * resolved value as the default; Enter or blank text reports the current state, while text that
 * parses and lies in range is stored and passed to Finish, which sets the last-run flag and
 * redraws. ResolveCount maps an invalid stored value to DefaultCount without writing it, and
 * EnsureDefaults writes that default back. RunDwgcheck offers the same validation and store for
 * callers that already have a number.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DWGCHECK command: sets <see cref="DraftingSettings.DwgcheckCount"/> (range 0–3).
/// Reserved for future DWG open check-levels; does not alter DWG open behaviour.
/// </summary>
public sealed class DwgcheckCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 3;

    public override string Name => "DWGCHECK";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"DWGCHECK (kiểm tra DWG khi mở 0–3) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null text is treated as empty and therefore reports the current value.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Parse failures and values outside 0–3 share one message and keep the prompt open.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("DWGCHECK: kiểm tra DWG khi mở phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.DwgcheckCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DWGCHECK: đã hủy.");
        // The message is printed before the base class finishes cancelling.
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Repairs an invalid stored value before reporting, so the status line and the stored
        // setting agree.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Marks that the command has run; nothing here resets the flag.
        ctx.Settings.DwgcheckLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Without an argument, the resolved current value is stored again, e.g. a stored 7 becomes 1.
    /// </summary>
    public static CommandResult RunDwgcheck(CommandContext ctx) => RunDwgcheck(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDwgcheck(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DWGCHECK: kiểm tra DWG khi mở phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.DwgcheckCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DwgcheckCount))
            settings.DwgcheckCount = DefaultCount;
    }

    /// <summary>
    /// Pure read: an invalid stored value is reported as 1 but left as is.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.DwgcheckCount) ? settings.DwgcheckCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // The culture fallback only matters for digit forms the invariant parse rejects; a parsed
        // value such as 4 still fails the range check below, and count keeps 4.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    /// <summary>
    /// Bounds are inclusive, so 0 and 3 are both valid.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        var lastRun = settings.DwgcheckLastRun ? "true" : "false";
        return $"DWGCHECK hiện tại: count={count}, lastRun={lastRun}";
    }

    public static string FormatRecorded(DraftingSettings settings)
        => $"DWGCHECK = {ResolveCount(settings)}.";
}
