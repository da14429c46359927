/*
 * Reads, checks and stores a two-state linetype-scale setting (0 = off, 1 = on) in the shared
 * drafting settings. Typed text goes through TryParseCount, which accepts OFF/ON words or an
 * integer. SetMsltscale then writes the count, and Finish sets the last-run flag, prints the
 * recorded value and redraws. A stored value outside 0..1 reads as the default 1 through
 * ResolveCount, and EnsureDefaults writes that default back. Enter or empty text only reports the
 * status and ends the command.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Persist model/layout linetype scale state: 0 (off) or 1 (on), default 1.
/// </summary>
public sealed class MsltscaleCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "MSLTSCALE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"MSLTSCALE (0=off, 1=on) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter completes through ReportCurrent, whose EnsureDefaults call rewrites a stored
    /// out-of-range count to 1 even though nothing was typed.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (input.Length == 0) return ReportCurrent(ctx);

        if (!TryParseCount(input, out var parsed))
        {
            ctx.Msg("MSLTSCALE: dùng 0 (off) hoặc 1 (on).");
            // Returning Continue keeps the command open for another entry instead of ending it on
            // unreadable text.
            return CommandResult.Continue;
        }

        return SetMsltscale(parsed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MSLTSCALE: đã hủy.");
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
        // The last-run flag is set on every successful write, even when the count is unchanged;
        // ReportCurrent never touches it.
        ctx.Settings.MsltscaleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Set MSLTSCALE directly (tests and wrappers). Invalid values are refused.</summary>
    public static CommandResult SetMsltscale(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("MSLTSCALE: dùng 0 (off) hoặc 1 (on).");
            return CommandResult.Continue;
        }

        ctx.Settings.MsltscaleCount = count;
        return Finish(ctx);
    }

    /// <summary>Run without a prompt, using the stored value.</summary>
    public static CommandResult RunMsltscale(CommandContext ctx)
    {
        // An invalid stored value resolves to 1 here, so the overload below always passes
        // validation and stores a repaired value.
        var count = ResolveCount(ctx.Settings);
        return RunMsltscale(count, ctx);
    }

    /// <summary>Run without a prompt, using the given value.</summary>
    public static CommandResult RunMsltscale(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("MSLTSCALE: dùng 0 (off) hoặc 1 (on).");
            return CommandResult.Continue;
        }

        ctx.Settings.MsltscaleCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MsltscaleCount))
            settings.MsltscaleCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        // Reading never writes to the settings: a stored 5 yields 1 here but stays 5 until
        // EnsureDefaults or a set replaces it.
        if (!IsValidCount(settings.MsltscaleCount))
            return DefaultCount;
        return settings.MsltscaleCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var trimmed = input.Trim();
        // Words are tried first. On failure the out value is left at 1, but int.TryParse below
        // overwrites it.
        if (TryParseScaleName(trimmed, out count)) return true;

        // Invariant culture is tried first and the current culture only as a fallback. Either way
        // the number must still pass IsValidCount, so "2" parses but returns false.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>Accepts OFF/ON labels as a UX affordance; the persisted token is always 0 or 1.</summary>
    public static bool TryParseScaleName(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var trimmed = input.Trim();
        // The comparison ignores case, so "off", "Off" and "OFF" all give 0.
        if (trimmed.Equals("OFF", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("Off", StringComparison.OrdinalIgnoreCase))
        {
            count = 0;
            return true;
        }

        if (trimmed.Equals("ON", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("On", StringComparison.OrdinalIgnoreCase))
        {
            count = 1;
            return true;
        }

        return false;
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Any count other than 0 or 1 is shown as its invariant-culture digits.
    /// </summary>
    public static string CountToLabel(int count) => count switch
    {
        0 => "off",
        1 => "on",
        _ => count.ToString(CultureInfo.InvariantCulture),
    };

    public static string FormatCount(int count) => count switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => count.ToString(CultureInfo.InvariantCulture),
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        // Shows the resolved count, so a stored out-of-range value appears as 1, and lastRun is
        // written as lowercase true or false.
        return $"MSLTSCALE hiện tại: count={count} ({CountToLabel(count)}), lastRun={(settings.MsltscaleLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return "MSLTSCALE = " + FormatCount(ResolveCount(settings)) + ".";
    }
}
