/*
 * Reads and sets one integer setting, AppletsafetymodeCount, which is limited to 0–1 with a
 * default of 1. Start shows the resolved value, Enter reports it, and typed text is parsed and
 * stored before Finish marks the last-run flag, prints the result and redraws. A stored value
 * outside the range is shown as the default by ResolveCount and is written back as the default by
 * EnsureDefaults.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// APPLETSAFETYMODE — applet safety mode 0-1 (mặc định 1).
/// </summary>
public sealed class AppletsafetymodeCommand : CadCommandBase
{
    /// <summary>
    /// Used whenever the stored value fails IsValidCount.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "APPLETSAFETYMODE";

    public override void Start(CommandContext ctx)
    {
        // Only reads the value for display; an out-of-range stored value is not corrected here.
        int n = ResolveCount(ctx.Settings);
        Prompt = $"APPLETSAFETYMODE (applet safety mode 0-1) <{n}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);

        // Invalid text leaves the setting unchanged and returns Continue rather than Completed.
        if (!TryParseCount(t, out int value))
        {
            ctx.Msg("APPLETSAFETYMODE: applet safety mode phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AppletsafetymodeCount = value;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("APPLETSAFETYMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Viewing can change the setting: a stored -3 is overwritten with 1 before it is printed.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Set on every successful run, even when the value is the same as before.
        ctx.Settings.AppletsafetymodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunAppletsafetymode(CommandContext ctx)
        => RunAppletsafetymode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunAppletsafetymode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("APPLETSAFETYMODE: applet safety mode phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AppletsafetymodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AppletsafetymodeCount))
            settings.AppletsafetymodeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AppletsafetymodeCount))
            return DefaultCount;

        return settings.AppletsafetymodeCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        string t = input.Trim();

        // Invariant culture is tried first, then the current culture. NumberStyles.Integer allows
        // surrounding whitespace and a leading sign but no decimals or separators, so "1.0" fails
        // both attempts.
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

        // A parse can succeed and still fail here: "2" parses to 2 but is above 1.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"APPLETSAFETYMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AppletsafetymodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"APPLETSAFETYMODE = {ResolveCount(settings)}.";
}
