/*
 * Reads, validates and records VISRETAINMODE as the integer 0 or 1 in
 * ctx.Settings.VisretainmodeCount. Text is mapped by TryParseCount, stored, and passed to Finish,
 * which reapplies the default for out-of-range values, sets VisretainmodeLastRun and redraws.
 * RunVisretainmode does the same for callers that already hold a number. ResolveCount reads with a
 * fallback to DefaultCount, and EnsureDefaults writes that fallback into settings.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>VISRETAINMODE — 0..1 ON/OFF for layer-state retention from xrefs (system variable only).</summary>
public sealed class VisretainmodeCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "VISRETAINMODE";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"VISRETAINMODE (chế độ giữ layer xref 0–1, ON/OFF) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter only reports the current value and leaves VisretainmodeLastRun untouched.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var line = (text ?? "").Trim();
        if (string.IsNullOrEmpty(line)) return OnEnter(ctx);

        if (!TryParseCount(line, out var count))
        {
            ctx.Msg("VISRETAINMODE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        // count is already 0 or 1 here, because TryParseCount only succeeds for values within
        // MinCount..MaxCount.
        ctx.Settings.VisretainmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("VISRETAINMODE: đã hủy.");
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
        ctx.Settings.VisretainmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Cách gọi operator: <c>VISRETAINMODE</c> — ghi lại giá trị hiện tại.</summary>
    public static CommandResult RunVisretainmode(CommandContext ctx) =>
        RunVisretainmode(ResolveCount(ctx.Settings), ctx);

    /// <summary>Cách gọi test: <c>VISRETAINMODE n</c> — 0 hoặc 1 luôn hợp lệ; số khác → báo lỗi.</summary>
    public static CommandResult RunVisretainmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("VISRETAINMODE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.VisretainmodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.VisretainmodeCount))
            settings.VisretainmodeCount = DefaultCount;
    }

    /// <summary>
    /// A stored value out of range, such as 5, is shown as 0, but only EnsureDefaults corrects it
    /// in settings.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.VisretainmodeCount) ? settings.VisretainmodeCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var normalized = input.Trim();
        // ON and OFF are matched without regard to case, and 1 and 0 exactly; other spellings fall
        // through to integer parsing below.
        if (normalized.Equals("ON", StringComparison.OrdinalIgnoreCase) || normalized == "1")
        {
            count = 1;
            return true;
        }

        if (normalized.Equals("OFF", StringComparison.OrdinalIgnoreCase) || normalized == "0")
        {
            count = 0;
            return true;
        }

        // Parsed integers are still range-checked, so "01" gives 1 while "2" or "-1" returns
        // false. On false, count may still hold the out-of-range number, so callers go by the
        // return value.
        return (int.TryParse(normalized,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out count)
                || int.TryParse(normalized,
                    NumberStyles.Integer,
                    CultureInfo.CurrentCulture,
                    out count))
               && IsValidCount(count);
    }

    /// <summary>
    /// An inclusive range of 0..1. The integer branch of TryParseCount, the default handling and
    /// RunVisretainmode all rely on this check.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"VISRETAINMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.VisretainmodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"VISRETAINMODE = {ResolveCount(settings)}.";
}
