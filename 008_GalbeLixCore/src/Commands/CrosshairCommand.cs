/*
 * Shows or sets DraftingSettings.CrosshairCount, an integer limited to 0–1 that falls back to 1
 * when the stored value is out of range. Start prompts with the current value. Typed text is
 * parsed by TryParseCount, stored, and passed to Finish, which resets a bad value, sets
 * CrosshairLastRun, reports the value and redraws. Enter only resets and reports. ResolveCount
 * reads an out-of-range value as the default without writing it, while EnsureDefaults writes the
 * default back. The static RunCrosshair overloads give callers outside the prompt the same
 * validate, store and finish path.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Global drafting setting: crosshair style (0=off, 1=on) (<c>CROSSHAIR</c>).</summary>
public sealed class CrosshairCommand : CadCommandBase
{
    /// <summary>Default crosshair count.</summary>
    public const int DefaultCount = 1;

    /// <summary>Minimum allowed value.</summary>
    public const int MinCount = 0;

    /// <summary>Maximum allowed value.</summary>
    public const int MaxCount = 1;

    public override string Name => "CROSSHAIR";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount is used so a bad stored value, such as 7, shows as 1 in the prompt.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"CROSSHAIR (con trỏ chữ thập 0=tắt, 1=bật) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Text that does not parse or is out of range leaves the setting as it was and returns
        // Continue instead of Completed.
        if (!TryParseCount(input, out int count))
        {
            ctx.Msg("CROSSHAIR: giá trị phải là số nguyên từ 0 đến 1 (0=tắt, 1=bật).");
            return CommandResult.Continue;
        }

        ctx.Settings.CrosshairCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CROSSHAIR: đã hủy.");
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
        // EnsureDefaults runs first, so the message and the redraw never see a value outside 0–1.
        EnsureDefaults(ctx.Settings);
        // CrosshairLastRun is set on every successful store, whatever value was stored.
        ctx.Settings.CrosshairLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// A bad stored value resolves to 1 first, so this path always passes validation and reaches
    /// Finish.
    /// </summary>
    public static CommandResult RunCrosshair(CommandContext ctx)
        => RunCrosshair(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunCrosshair(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CROSSHAIR: giá trị phải là số nguyên từ 0 đến 1 (0=tắt, 1=bật).");
            return CommandResult.Continue;
        }

        ctx.Settings.CrosshairCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CrosshairCount))
            settings.CrosshairCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CrosshairCount))
            return DefaultCount;
        return settings.CrosshairCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // Invariant culture is tried first, and the current culture only when that parse fails.
        // For example, '2' parses at once but is then rejected by the range check, with no second
        // attempt.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // When this check fails, count still holds the parsed out-of-range number even though
        // false is returned.
        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive: 0 and 1 pass, while -1 and 2 fail.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"CROSSHAIR hiện tại: count={count}, lastRun={(settings.CrosshairLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return $"CROSSHAIR = {count} (vùng vẽ dùng).";
    }
}
