/*
 * Holds CONSTRAINTINFER, 0 for off or 1 for on, in DraftingSettings.ConstraintinferCount and
 * accepts either digits or the ON/OFF keywords at the prompt. OnText and RunConstraintinfer(int)
 * both store a checked value and call Finish. Finish resets an invalid stored value to
 * DefaultCount, sets ConstraintinferLastRun, prints the value and redraws. The default here is 0,
 * so repairing a bad stored value turns inference off rather than on.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Bật/tắt suy luận ràng buộc khi vẽ (CONSTRAINTINFER 0–1, ON/OFF).</summary>
public sealed class ConstraintinferCommand : CadCommandBase
{
    /// <summary>Giá trị khởi tạo (AutoCAD CONSTRAINTINFER: mặc định 0 — tắt).</summary>
    public const int DefaultCount = 0;

    /// <summary>Số đếm tối thiểu (AutoCAD CONSTRAINTINFER: 0–1).</summary>
    public const int MinCount = 0;

    /// <summary>Số đếm tối đa (AutoCAD CONSTRAINTINFER: 0–1).</summary>
    public const int MaxCount = 1;

    public override string Name => "CONSTRAINTINFER";

    public override void Start(CommandContext ctx)
    {
        // An out-of-range stored value is shown as 0 in the prompt without being corrected yet.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"CONSTRAINTINFER (suy luận ràng buộc 0=tắt 1=bật, ON/OFF) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var normalized = (text ?? "").Trim();
        if (string.IsNullOrEmpty(normalized))
            return OnEnter(ctx);

        // Text such as "YES" or "2" is refused. The setting is untouched and Continue is returned.
        if (!TryParseCount(normalized, out var count))
        {
            ctx.Msg("CONSTRAINTINFER: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.ConstraintinferCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CONSTRAINTINFER: đã hủy.");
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
        ctx.Settings.ConstraintinferLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Passes the resolved value, which is always 0 or 1, so this overload always records and never
    /// shows the error message.
    /// </summary>
    public static CommandResult RunConstraintinfer(CommandContext ctx) =>
        RunConstraintinfer(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunConstraintinfer(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CONSTRAINTINFER: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.ConstraintinferCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ConstraintinferCount))
            settings.ConstraintinferCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ConstraintinferCount))
            return DefaultCount;
        return settings.ConstraintinferCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var trimmed = input.Trim();
        // Case-insensitive keyword and exact digit matches come first, so "on" and "1" both give 1
        // without any numeric parsing.
        if (trimmed.Equals("ON", StringComparison.OrdinalIgnoreCase) || trimmed == "1")
        {
            count = 1;
            return true;
        }

        if (trimmed.Equals("OFF", StringComparison.OrdinalIgnoreCase) || trimmed == "0")
        {
            count = 0;
            return true;
        }

        // Other numeric forms such as "+0" or "01" are parsed with invariant and then current
        // culture, and must still fall in 0–1.
        return (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) ||
            int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count)) &&
            IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Shows the resolved count together with whether Finish has set the last-run flag.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"CONSTRAINTINFER hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ConstraintinferLastRun ? "true" : "false")}";

    /// <summary>
    /// Called after EnsureDefaults in Finish, so the echoed value is the one now stored.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        $"CONSTRAINTINFER = {ResolveCount(settings)}.";
}
