/*
 * Reads and sets one integer setting, AppstatusbaruseiconsCount, which accepts 0 or 1 and defaults
 * to 1. Start prompts with the resolved value and Enter reports it. Typed text must parse within
 * range before it is stored and passed to Finish, which sets the last-run flag, prints the new
 * value and redraws. Stored values outside 0–1 are read as 1 by ResolveCount and reset to 1 by
 * EnsureDefaults.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// APPSTATUSBARUSEICONS — appstatusbaruseicons 0-1 (mặc định 1).
/// </summary>
public sealed class AppstatusbaruseiconsCommand : CadCommandBase
{
    /// <summary>
    /// Fallback when the stored value does not pass IsValidCount.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "APPSTATUSBARUSEICONS";

    public override void Start(CommandContext ctx)
    {
        // Shows the resolved value without changing an invalid stored one.
        int n = ResolveCount(ctx.Settings);
        Prompt = $"APPSTATUSBARUSEICONS (appstatusbaruseicons 0-1) <{n}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);

        // Invalid input leaves settings untouched and returns Continue so the user can retry.
        if (!TryParseCount(t, out int value))
        {
            ctx.Msg("APPSTATUSBARUSEICONS: appstatusbaruseicons phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AppstatusbaruseiconsCount = value;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("APPSTATUSBARUSEICONS: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Normalizes before reporting; a stored 9 is replaced with 1.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Set on every successful store, even when the same value is entered again.
        ctx.Settings.AppstatusbaruseiconsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunAppstatusbaruseicons(CommandContext ctx)
        => RunAppstatusbaruseicons(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunAppstatusbaruseicons(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("APPSTATUSBARUSEICONS: appstatusbaruseicons phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AppstatusbaruseiconsCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AppstatusbaruseiconsCount))
            settings.AppstatusbaruseiconsCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AppstatusbaruseiconsCount))
            return DefaultCount;

        return settings.AppstatusbaruseiconsCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        string t = input.Trim();

        // Tries invariant culture, then current culture. Empty or whitespace-only input never
        // reaches here, because it returns false above.
        if (!int.TryParse(
                t,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out count)
            && !int.TryParse(
                t,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture,
                out count))
        {
            return false;
        }

        // Parsing alone is not enough: "10" parses but fails the 0–1 range check.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"APPSTATUSBARUSEICONS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AppstatusbaruseiconsLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"APPSTATUSBARUSEICONS = {ResolveCount(settings)}.";
}
