/*
 * Holds the hatch boundary object type in DraftingSettings.HpboundCount as 0 (Region) or 1
 * (Polyline), defaulting to 1. Input is read as a type name first and only then as an integer. It
 * is checked against 0..1, stored, and passed to Finish, which repairs an out-of-range stored
 * value, sets HpboundLastRun, reports and redraws. Besides the interactive prompt, three static
 * RunHpbound overloads apply the current value, a given number or raw text through the same
 * validate-and-Finish path.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class HpboundCommand : CadCommandBase
{
    public override string Name => "HPBOUND";
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        // An out-of-range stored value is shown in the prompt as the default 1.
        int f = ResolveCount(ctx.Settings);
        Prompt = $"HPBOUND (0=Region, 1=Polyline) <{f}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        if (!TryParseInput(t, out int newValue) || !IsValidCount(newValue))
        {
            ctx.Msg("HPBOUND: dùng 0–1 hoặc Region/Polyline (R/REG / P/PL).");
            return CommandResult.Continue;
        }
        ctx.Settings.HpboundCount = newValue;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPBOUND: đã hủy.");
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
        ctx.Settings.HpboundLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunHpbound(CommandContext ctx)
        => RunHpbound(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunHpbound(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("HPBOUND: dùng 0–1 hoặc Region/Polyline (R/REG / P/PL).");
            return CommandResult.Continue;
        }
        ctx.Settings.HpboundCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Takes unparsed text from callers; TryParseInput trims it and accepts names or numbers, and
    /// null or blank text gets the usage message and Continue.
    /// </summary>
    public static CommandResult RunHpbound(string input, CommandContext ctx)
    {
        if (!TryParseInput(input, out int count) || !IsValidCount(count))
        {
            ctx.Msg("HPBOUND: dùng 0–1 hoặc Region/Polyline (R/REG / P/PL).");
            return CommandResult.Continue;
        }
        ctx.Settings.HpboundCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.HpboundCount))
            settings.HpboundCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.HpboundCount) ? settings.HpboundCount : DefaultCount;

    public static bool TryParseInput(string? input, out int count)
    {
        // count starts at the default, so blank input returns false with 1 in the out value.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string t = input.Trim();
        // Names win over numbers: "P" returns 1 here without reaching integer parsing.
        if (TryParseTypeName(t, out count)) return true;
        // The numeric fallback tries invariant and then current culture; "+0" yields 0, while "2"
        // parses but fails the range check and returns false.
        return (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) ||
                int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
               && IsValidCount(count);
    }

    public static bool TryParseTypeName(string? input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string t = input.Trim();
        // Matching ignores case, so "reg" and "pl" are accepted; the Polyline spellings also
        // include the short form Poly.
        if (t.Equals("R", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("REG", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("Region", StringComparison.OrdinalIgnoreCase)) { count = 0; return true; }
        if (t.Equals("P", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("PL", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("Polyline", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("Poly", StringComparison.OrdinalIgnoreCase)) { count = 1; return true; }
        // On no match, count is left at the default, and TryParseInput then overwrites it through
        // numeric parsing.
        return false;
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Returns the name only, for use inside the status line's own parentheses; FormatCount adds
    /// the number, giving "1 (Polyline)" in FormatRecorded.
    /// </summary>
    public static string CountToLabel(int count) => count switch
    {
        0 => "Region",
        1 => "Polyline",
        _ => count.ToString(CultureInfo.InvariantCulture)
    };

    public static string FormatCount(int count) => count switch
    {
        0 => "0 (Region)",
        1 => "1 (Polyline)",
        _ => count.ToString(CultureInfo.InvariantCulture)
    };

    public static string FormatStatus(DraftingSettings settings)
        => $"HPBOUND hiện tại: count={ResolveCount(settings)} ({CountToLabel(ResolveCount(settings))}), lastRun={(settings.HpboundLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => "HPBOUND = " + FormatCount(ResolveCount(settings)) + " (HATCH dùng).";
}
