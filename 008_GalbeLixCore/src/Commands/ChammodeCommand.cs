/*
 * Manages the CHAMMODE integer in DraftingSettings.ChammodeCount and accepts only 0 or 1, typed as
 * digits or as OFF and ON. OnText runs TryParseCount, writes the count directly and calls Finish,
 * which sets ChammodeLastRun, prints the recorded mode and redraws. Blank input reports the state
 * without changing it. Rejected input prints an error and keeps the prompt. MinCount and MaxCount
 * set the bounds that IsValidCount checks, and both ResolveCount and EnsureDefaults fall back to
 * DefaultCount for anything outside that range.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>CHAMMODE — set CHAMMODE default: 0 = two distances, 1 = one length and angle.</summary>
public sealed class ChammodeCommand : CadCommandBase
{
    /// <summary>
    /// Fallback for stored values outside the range, and the starting out value of TryParseCount.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "CHAMMODE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"CHAMMODE (chế độ vạt mép 0=hai khoảng cách 1=khoảng cách+góc, ON/OFF) <{current}>:";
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
            ctx.Msg("CHAMMODE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        // No range check is needed here, because TryParseCount returns true only for 0 or 1.
        ctx.Settings.ChammodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CHAMMODE: đã hủy.");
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
        ctx.Settings.ChammodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Writes the resolved count back, so a stored 5 becomes 0 and ChammodeLastRun is set.
    /// </summary>
    public static CommandResult RunChammode(CommandContext ctx) => RunChammode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunChammode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CHAMMODE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.ChammodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ChammodeCount))
            settings.ChammodeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.ChammodeCount) ? settings.ChammodeCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var text = input.Trim();
        // The words match without regard to case, so "on" and "Off" work. The digit shortcuts need
        // exactly "1" or "0" after trimming.
        if (string.Equals(text, "ON", StringComparison.OrdinalIgnoreCase) || text == "1")
        {
            count = 1;
            return true;
        }

        if (string.Equals(text, "OFF", StringComparison.OrdinalIgnoreCase) || text == "0")
        {
            count = 0;
            return true;
        }

        // Other integer text such as "+1" or "01" still reaches 1 through int parsing, trying the
        // invariant culture first and then the current one.
        if (!int.TryParse(
                text,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out count)
            && !int.TryParse(
                text,
                NumberStyles.Integer,
                CultureInfo.CurrentCulture,
                out count))
        {
            return false;
        }

        // Parsed integers outside 0 to 1, such as 2 or -1, return false, although count keeps the
        // parsed number.
        return IsValidCount(count);
    }

    /// <summary>
    /// The range is inclusive: 0 and 1 pass, and every other value fails.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CHAMMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ChammodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CHAMMODE = {ResolveCount(settings)} (CHAMFER dùng: 0 = hai khoảng, 1 = chiều dài và góc).";
}
