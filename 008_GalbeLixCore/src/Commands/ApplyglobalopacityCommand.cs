/*
 * Reads and sets one integer setting, ApplyglobalopacityCount, which accepts 0 or 1 and defaults
 * to 0. Start prompts with the resolved value, and Enter or an empty line just reports it. A valid
 * number is stored and passed to Finish, which sets the last-run flag, prints the result and
 * redraws. An out-of-range stored value is read as 0 by ResolveCount and overwritten with 0 by
 * EnsureDefaults.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// APPLYGLOBALOPACITY — độ mờ toàn cục 0-1 (mặc định 0).
/// </summary>
public sealed class ApplyglobalopacityCommand : CadCommandBase
{
    /// <summary>
    /// Returned or written back whenever the stored value falls outside 0–1.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "APPLYGLOBALOPACITY";

    public override void Start(CommandContext ctx)
    {
        // The resolved value is only displayed; nothing is written to settings here.
        int n = ResolveCount(ctx.Settings);
        Prompt = $"APPLYGLOBALOPACITY (do mo toan cuc 0-1) <{n}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);

        // Bad text leaves the setting as it was and returns Continue.
        if (!TryParseCount(t, out int value))
        {
            ctx.Msg("APPLYGLOBALOPACITY: do mo toan cuc phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ApplyglobalopacityCount = value;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("APPLYGLOBALOPACITY: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting can modify settings: an invalid stored value such as 3 is reset to 0 first.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Set on each successful run, even if the value did not change.
        ctx.Settings.ApplyglobalopacityLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunApplyglobalopacity(CommandContext ctx)
        => RunApplyglobalopacity(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunApplyglobalopacity(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("APPLYGLOBALOPACITY: do mo toan cuc phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ApplyglobalopacityCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ApplyglobalopacityCount))
            settings.ApplyglobalopacityCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ApplyglobalopacityCount))
            return DefaultCount;

        return settings.ApplyglobalopacityCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        string t = input.Trim();

        // Invariant culture is tried before the current culture. Whitespace and a sign are
        // accepted, but "0.5" fails both parses because decimals are not allowed.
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

        // A well-formed number still fails here when outside 0–1, for example "2".
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"APPLYGLOBALOPACITY hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ApplyglobalopacityLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"APPLYGLOBALOPACITY = {ResolveCount(settings)}.";
}
