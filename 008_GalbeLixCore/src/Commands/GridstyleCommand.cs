/*
 * Holds the grid style in the shared drafting settings as 0 for Dotted or 1 for Lined. OnText
 * accepts either a style name or a number and validates it. SetGridstyle then stores it, and
 * Finish repairs invalid stored values to DefaultCount (0), marks GridstyleLastRun, echoes and
 * redraws. Blank input or Enter reports the current style and completes without marking a run.
 * ResolveCount reads with the fallback and never writes; EnsureDefaults writes the fallback back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Đặt <c>GRIDSTYLE</c> (0 dotted, 1 lined). Tên kiểu lưu <c>Dotted</c> / <c>Lined</c>.</summary>
public sealed class GridstyleCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "GRIDSTYLE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"GRIDSTYLE (0=Dotted, 1=Lined) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty and reports like Enter.
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return OnEnter(ctx);
        }

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("GRIDSTYLE: dùng 0 (Dotted) hoặc 1 (Lined).");
            return CommandResult.Continue;
        }

        return SetGridstyle(count, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GRIDSTYLE: đã hủy.");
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
        ctx.Settings.GridstyleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Checks the range again even after OnText has validated, because this method is public and
    /// can receive any integer; 2 prints the usage hint and returns Continue.
    /// </summary>
    public static CommandResult SetGridstyle(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("GRIDSTYLE: dùng 0 (Dotted) hoặc 1 (Lined).");
            return CommandResult.Continue;
        }

        ctx.Settings.GridstyleCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Applies the resolved current style, so a stored 5 is saved as 0 and recorded as a run.
    /// </summary>
    public static CommandResult RunGridstyle(CommandContext ctx) =>
        RunGridstyle(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunGridstyle(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("GRIDSTYLE: dùng 0 (Dotted) hoặc 1 (Lined).");
            return CommandResult.Continue;
        }

        ctx.Settings.GridstyleCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GridstyleCount))
        {
            settings.GridstyleCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.GridstyleCount)
            ? settings.GridstyleCount
            : DefaultCount;
    }

    /// <summary>
    /// Names are tried before numbers, so "L" gives 1. Numbers use the invariant culture, then the
    /// current culture, and must then be 0 or 1, so "2" returns false.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        if (TryParseStyleName(trimmed, out count))
        {
            return true;
        }

        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>
    /// Matches are whole-string and case-insensitive: "d", "DO" and "dotted" give 0, and "l", "LI"
    /// and "lined" give 1. Partial forms such as "Dot" or "Lin" are not accepted.
    /// </summary>
    public static bool TryParseStyleName(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        if (trimmed.Equals("D", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("DO", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("Dotted", StringComparison.OrdinalIgnoreCase))
        {
            count = 0;
            return true;
        }

        if (trimmed.Equals("L", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("LI", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("Lined", StringComparison.OrdinalIgnoreCase))
        {
            count = 1;
            return true;
        }

        return false;
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Out-of-range values fall through to a bare number; FormatStatus passes only resolved values,
    /// so it shows Dotted or Lined.
    /// </summary>
    public static string CountToLabel(int count) => count switch
    {
        0 => "Dotted",
        1 => "Lined",
        _ => count.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Pairs the number with its name for the confirmation message, e.g. 1 becomes "1 (Lined)".
    /// </summary>
    public static string FormatCount(int count) => count switch
    {
        0 => "0 (Dotted)",
        1 => "1 (Lined)",
        _ => count.ToString(CultureInfo.InvariantCulture)
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        // ResolveCount is used for both the number and the label, so the two agree even if the
        // stored value is out of range.
        return $"GRIDSTYLE hiện tại: count={ResolveCount(settings)} ({CountToLabel(ResolveCount(settings))}), lastRun={(settings.GridstyleLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return "GRIDSTYLE = " + FormatCount(ResolveCount(settings)) + " (vùng vẽ dùng).";
    }
}
