/*
 * Reads and sets the island detection level in DraftingSettings.HpislanddetectionCount, an integer
 * from 0 to 2 with 1 as the fallback. Start prompts with the resolved level and prints status.
 * Enter only reports, and typed text is parsed, stored and passed to Finish. Finish repairs an
 * out-of-range stored level, sets HpislanddetectionLastRun, prints the labelled level and calls
 * Redraw. ResolveCount reads without writing, so displays stay within range even before
 * EnsureDefaults has repaired the stored value.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class HpislanddetectionCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "HPISLANDDETECTION";

    public override void Start(CommandContext ctx)
    {
        // A stored -1 shows here as <1>, because the prompt uses the resolved level and not the
        // raw setting.
        int display = ResolveCount(ctx.Settings);
        Prompt = $"HPISLANDDETECTION island detection <{display}> (0=Normal, 1=Outer, 2=Ignore):";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Blank input reports the level and completes without storing.
        if (trimmed.Length == 0) return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var parsed))
        {
            ctx.Msg("HPISLANDDETECTION: mức island detection phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        // TryParseCount has already limited parsed to 0 through 2, so it is stored without another
        // check.
        ctx.Settings.HpislanddetectionCount = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPISLANDDETECTION: đã hủy.");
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
        ctx.Settings.HpislanddetectionLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunHpislanddetection(CommandContext ctx)
        => RunHpislanddetection(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunHpislanddetection(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("HPISLANDDETECTION: mức island detection phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpislanddetectionCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.HpislanddetectionCount))
            settings.HpislanddetectionCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.HpislanddetectionCount) ? settings.HpislanddetectionCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // Integer style rejects fractions such as "1.0". A number like 3 parses but fails
        // IsValidCount, so the method returns false with count left at 3.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Numbers outside 0 to 2 fall back to the bare digits, but callers here pass only resolved
    /// levels.
    /// </summary>
    public static string FormatHpislanddetectionLabel(int count)
        => count switch
        {
            0 => "0 (Normal)",
            1 => "1 (Outer)",
            2 => "2 (Ignore)",
            _ => count.ToString(CultureInfo.InvariantCulture)
        };

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"HPISLANDDETECTION hiện tại: count={count} {FormatHpislanddetectionLabel(count)}, lastRun={(settings.HpislanddetectionLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        // For level 2 this produces "HPISLANDDETECTION = 2 (Ignore)" followed by the fixed
        // parenthetical suffix.
        return "HPISLANDDETECTION = " + FormatHpislanddetectionLabel(count) + " (HATCH dùng).";
    }
}
