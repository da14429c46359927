/*
 * Stores a selection-area opacity as an integer from MinCount to MaxCount in the shared
 * DraftingSettings. TryParseCount parses and range-checks typed numbers, which are then written to
 * settings and recorded by Finish; Finish sets the last-run flag, prints the value and redraws.
 * Enter only reports. A stored value outside the range reads as DefaultCount, and EnsureDefaults
 * writes that default back before the value is printed.
 */
using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>Quản lý SELECTIONAREAOPACITY 0–100: lưu độ mờ vùng chọn.</summary>
public sealed class SelectionareaopacityCommand : CadCommandBase
{
    /// <summary>
    /// Value used when the stored opacity is outside 0–100; a stored 150, for example, is reported
    /// and recorded as 25.
    /// </summary>
    public const int DefaultCount = 25;
    public const int MinCount = 0;
    public const int MaxCount = 100;

    public override string Name => "SELECTIONAREAOPACITY";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"SELECTIONAREAOPACITY selection area opacity <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("SELECTIONAREAOPACITY: độ mờ vùng chọn phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        // Only a value already range-checked by TryParseCount reaches this write.
        ctx.Settings.SelectionareaopacityCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SELECTIONAREAOPACITY: đã hủy.");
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
        // Normalizes the stored value before printing, so the recorded message matches what
        // settings now hold.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.SelectionareaopacityLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-records the current value; an invalid stored value is first resolved to DefaultCount and
    /// then written.
    /// </summary>
    public static CommandResult RunSelectionareaopacity(CommandContext ctx)
        => RunSelectionareaopacity(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunSelectionareaopacity(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SELECTIONAREAOPACITY: độ mờ vùng chọn phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.SelectionareaopacityCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SelectionareaopacityCount))
            settings.SelectionareaopacityCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SelectionareaopacityCount))
            return DefaultCount;
        return settings.SelectionareaopacityCount;
    }

    /// <summary>
    /// The input is trimmed and parsed with invariant culture, then with current culture. "40"
    /// gives 40, "150" and "-5" parse but fail the range check, and "12.5" fails parsing.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    /// <summary>
    /// Both ends are inclusive, so 0 and 100 are accepted.
    /// </summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"SELECTIONAREAOPACITY hiện tại: count={ResolveCount(settings)}, lastRun={(settings.SelectionareaopacityLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"SELECTIONAREAOPACITY = {ResolveCount(settings)}.";
}
