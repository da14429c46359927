/*
 * Handles one integer setting, ApplyglobalopacitiesCount, which accepts 0 or 1 and defaults to 0.
 * Start prompts with the resolved value and shows the status line. Enter or empty text reports the
 * value, and typed text goes through TryParseCount before being stored. Finish then marks the
 * last-run flag, prints the value and redraws. Values outside 0–1 read from settings are treated
 * as 0 and replaced by 0 whenever EnsureDefaults runs.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// APPLYGLOBALOPACITIES — applyglobalopacities 0-1 (mặc định 0).
/// </summary>
public sealed class ApplyglobalopacitiesCommand : CadCommandBase
{
    /// <summary>
    /// Fallback for any stored value that fails IsValidCount.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "APPLYGLOBALOPACITIES";

    public override void Start(CommandContext ctx)
    {
        // Uses ResolveCount, so the prompt never shows an invalid stored value but also does not
        // fix it.
        int n = ResolveCount(ctx.Settings);
        Prompt = $"APPLYGLOBALOPACITIES (applyglobalopacities 0-1) <{n}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);

        // Rejected text keeps the old value and returns Continue so another entry can be typed.
        if (!TryParseCount(t, out int value))
        {
            ctx.Msg("APPLYGLOBALOPACITIES: applyglobalopacities phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ApplyglobalopacitiesCount = value;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("APPLYGLOBALOPACITIES: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Normalizes the stored value before printing; a stored 7 is overwritten with 0.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Marked true on every successful store, including re-entering the current value.
        ctx.Settings.ApplyglobalopacitiesLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunApplyglobalopacities(CommandContext ctx)
        => RunApplyglobalopacities(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunApplyglobalopacities(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("APPLYGLOBALOPACITIES: applyglobalopacities phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ApplyglobalopacitiesCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ApplyglobalopacitiesCount))
            settings.ApplyglobalopacitiesCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ApplyglobalopacitiesCount))
            return DefaultCount;

        return settings.ApplyglobalopacitiesCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        string t = input.Trim();

        // Parsing falls back from invariant to current culture. A leading sign is allowed, so "-0"
        // yields 0 and is accepted, while "-1" parses but fails the range check.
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

        // The range check is the last gate: "5" parses but returns false here.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"APPLYGLOBALOPACITIES hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ApplyglobalopacitiesLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"APPLYGLOBALOPACITIES = {ResolveCount(settings)}.";
}
