/*
 * Shows or sets DraftingSettings.CrosshairgapCount as an integer from 0 to 100, falling back to 5
 * when the stored value is outside that range. Start prompts with the resolved value. Typed text
 * is parsed by TryParseCount, stored, and handed to Finish, which resets a bad value, sets
 * CrosshairgapLastRun, prints a labelled value and redraws. Enter only resets and reports.
 * ResolveCount substitutes the default without writing it, and EnsureDefaults writes it back.
 * FormatCrosshairgapLabel supplies the readable suffix used in both the status and the recorded
 * messages.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Global drafting setting: crosshair gap (0–100) (<c>CROSSHAIRGAP</c>).</summary>
public sealed class CrosshairgapCommand : CadCommandBase
{
    /// <summary>Default crosshairgap (gap percent on cross axes).</summary>
    public const int DefaultCount = 5;

    /// <summary>Minimum allowed value.</summary>
    public const int MinCount = 0;

    /// <summary>Maximum allowed value.</summary>
    public const int MaxCount = 100;

    public override string Name => "CROSSHAIRGAP";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"CROSSHAIRGAP crosshair gap <{current}> (0=off … 100=max):";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Out-of-range input such as 150 fails TryParseCount, so the error is shown and the stored
        // gap keeps its previous value.
        if (!TryParseCount(input, out int count))
        {
            ctx.Msg("CROSSHAIRGAP: mức crosshair gap phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.CrosshairgapCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CROSSHAIRGAP: đã hủy.");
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
        // The value is reset before the message is built, so FormatRecorded and the redraw only
        // see a value in 0–100.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.CrosshairgapLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// A bad stored value such as -3 resolves to 5 here, so the two-argument overload accepts it
    /// and records 5.
    /// </summary>
    public static CommandResult RunCrosshairgap(CommandContext ctx)
        => RunCrosshairgap(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunCrosshairgap(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CROSSHAIRGAP: mức crosshair gap phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.CrosshairgapCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CrosshairgapCount))
            settings.CrosshairgapCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CrosshairgapCount))
            return DefaultCount;
        return settings.CrosshairgapCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // Invariant culture is tried first, and the current culture only if that fails. A number
        // that parses but lies outside 0–100 returns false without the second attempt.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // When this check fails, count still carries the parsed out-of-range number.
        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive: 0 and 100 are valid, and 101 is not.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    /// <summary>User-facing label for crosshairgap (e.g. <c>5 (crosshair gap %)</c>).</summary>
    public static string FormatCrosshairgapLabel(int count) => count switch
    {
        0 => "0 (off)",
        MaxCount => $"{MaxCount} (max crosshair gap)",
        _ => $"{count.ToString(CultureInfo.InvariantCulture)} (crosshair gap %)",
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        // The count appears twice, raw and labelled. For a stored 5 the message holds 'count=5 5
        // (crosshair gap %)', while 0 shows '0 (off)' and 100 shows '100 (max crosshair gap)'.
        return $"CROSSHAIRGAP hiện tại: count={count} {FormatCrosshairgapLabel(count)}, lastRun={(settings.CrosshairgapLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        // Only the label is printed here, so a stored 0 is recorded as 'CROSSHAIRGAP = 0 (off)'
        // followed by the fixed suffix.
        return $"CROSSHAIRGAP = {FormatCrosshairgapLabel(count)} (vùng vẽ dùng).";
    }
}
