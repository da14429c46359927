/*
 * Keeps a 0/1 UCS view switch in DraftingSettings.UcsviewCount and reports it, leaving the runtime
 * UCS unchanged. Typed text is trimmed and checked by TryParseCount, which takes ON or OFF in any
 * letter case, or an integer. Anything outside 0..1 gives a message and keeps the command open. A
 * valid value is stored by SetUcsview, and Finish then repairs the settings, sets UcsviewLastRun,
 * prints the recorded value and redraws. Enter or blank text only prints the status. ResolveCount
 * reads an out-of-range stored value as 1, and EnsureDefaults writes that 1 back.
 */
using GalbeLix.Core.Drafting;

using Globalization = System.Globalization;
using StringComparison = System.StringComparison;

namespace GalbeLix.Core.Commands;

/// <summary>
/// UCSVIEW — display/record command. Stores the UCS view hint as a
/// 0/1 switch on DraftingSettings (display only).
/// </summary>
public sealed class UcsviewCommand : CadCommandBase
{
    /// <summary>
    /// 1 (on) is used whenever the stored count lies outside MinCount..MaxCount.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;
    public override string Name => "UCSVIEW";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        // The prompt default comes from ResolveCount, so a corrupt stored value is shown as 1, not
        // as the raw number.
        Prompt = $"UCSVIEW (0=off, 1=on) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Empty Enter = report current (completes).
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("UCSVIEW: dùng 0 (off) hoặc 1 (on).");
            return CommandResult.Continue;
        }

        return SetUcsview(count, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("UCSVIEW: đã hủy.");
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
        ctx.Settings.UcsviewLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetUcsview(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("UCSVIEW: dùng 0 (off) hoặc 1 (on).");
            return CommandResult.Continue;
        }

        ctx.Settings.UcsviewCount = count;
        return Finish(ctx);
    }

    public static CommandResult RunUcsview(CommandContext ctx)
    {
        // Writes the resolved value back. A stored -3 resolves to 1, so UcsviewCount becomes 1,
        // UcsviewLastRun becomes true, and "UCSVIEW = 1 (on)." is printed.
        return RunUcsview(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunUcsview(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("UCSVIEW: dùng 0 (off) hoặc 1 (on).");
            return CommandResult.Continue;
        }

        ctx.Settings.UcsviewCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.UcsviewCount))
        {
            // Only an out-of-range value is overwritten; a stored 0 stays 0.
            settings.UcsviewCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.UcsviewCount) ? settings.UcsviewCount : DefaultCount;
    }

    /// <summary>Parse 0/1 (or ON/OFF) only; never silently clamp.</summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var normalized = input.Trim();
        if (TryParseViewName(normalized, out count))
        {
            return true;
        }

        // Invariant parsing runs before current-culture parsing. Surrounding whitespace and a
        // leading sign are allowed, so "-0" yields 0. If a number parses but falls outside 0..1,
        // for example "5", the result is false with no clamping, and the current-culture attempt
        // is skipped.
        if (int.TryParse(normalized, Globalization.NumberStyles.Integer, Globalization.CultureInfo.InvariantCulture, out count)
            || int.TryParse(normalized, Globalization.NumberStyles.Integer, Globalization.CultureInfo.CurrentCulture, out count))
        {
            return IsValidCount(count);
        }

        return false;
    }

    public static bool TryParseViewName(string input, out int count)
    {
        // DefaultCount is written up front, but callers read count only after a true result.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var normalized = input.Trim();
        if (normalized.Equals("OFF", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Off", StringComparison.OrdinalIgnoreCase))
        {
            count = 0;
            return true;
        }

        if (normalized.Equals("ON", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("On", StringComparison.OrdinalIgnoreCase))
        {
            count = 1;
            return true;
        }

        return false;
    }

    public static bool IsValidCount(int count)
    {
        return count is >= MinCount and <= MaxCount;
    }

    public static string CountToLabel(int count)
    {
        // The numeric fallback covers only counts outside 0..1. ResolveCount never produces those,
        // so status lines always read "off" or "on".
        return count switch
        {
            0 => "off",
            1 => "on",
            _ => count.ToString(Globalization.CultureInfo.InvariantCulture),
        };
    }

    public static string FormatCount(int count)
    {
        return count switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => count.ToString(Globalization.CultureInfo.InvariantCulture),
        };
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        var current = ResolveCount(settings);
        var last = settings.UcsviewLastRun ? "true" : "false";
        return $"UCSVIEW hiện tại: count={current} ({CountToLabel(current)}), lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var current = ResolveCount(settings);
        return $"UCSVIEW = {FormatCount(current)}.";
    }
}
