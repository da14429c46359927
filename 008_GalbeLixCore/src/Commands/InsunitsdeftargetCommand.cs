/*
 * Reads and sets InsunitsdeftargetCount, an insert target unit code kept within 0–20, with 0 as
 * the fallback. Values reach the settings from typed text through TryParseCount or from the static
 * SetInsunitsdeftarget and RunInsunitsdeftarget entry points. Each path checks the range first and
 * then calls Finish, which marks InsunitsdeftargetLastRun and prints the recorded value.
 * ResolveCount only reads and substitutes the default for an out-of-range stored value, while
 * EnsureDefaults writes that default back into the settings.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>AutoCAD INSUNITSDEFTARGET — default target units for inserted blocks when source is unitless (0–20).</summary>
public sealed class InsunitsdeftargetCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 20;

    public override string Name => "INSUNITSDEFTARGET";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"INSUNITSDEFTARGET (đơn vị đích insert 0–20) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Blank input ends the command by reporting the current value, so an empty line and Enter
        // behave alike, unlike bad input, which keeps prompting.
        if (t.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(t, out var count))
        {
            ctx.Msg("INSUNITSDEFTARGET: đơn vị đích insert phải là số nguyên từ 0 đến 20.");
            return CommandResult.Continue;
        }

        // TryParseCount has already enforced 0–20, so the value is stored without a second check.
        ctx.Settings.InsunitsdeftargetCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("INSUNITSDEFTARGET: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>AutoCAD <c>INSUNITSDEFTARGET</c>: hiện giá trị đơn vị đích insert mặc định.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        // Repairs an out-of-range stored count before reporting, so even a direct call to Finish
        // never prints or keeps an invalid code.
        EnsureDefaults(ctx.Settings);
        // Once any successful set has gone through Finish, LastRun stays true; nothing in this
        // class sets it back to false.
        ctx.Settings.InsunitsdeftargetLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>AutoCAD <c>INSUNITSDEFTARGET</c> command-line variant: set count directly without prompting.</summary>
    public static CommandResult SetInsunitsdeftarget(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("INSUNITSDEFTARGET: đơn vị đích insert phải là số nguyên từ 0 đến 20.");
            return CommandResult.Continue;
        }

        ctx.Settings.InsunitsdeftargetCount = count;
        return Finish(ctx);
    }

    /// <summary>AutoCAD <c>_INSUNITSDEFTARGET</c>: apply current settings value and report it.</summary>
    public static CommandResult RunInsunitsdeftarget(CommandContext ctx)
    {
        // Re-applies the resolved current value; a stored invalid count becomes 0 because
        // ResolveCount returns the default, which is then written and recorded.
        return RunInsunitsdeftarget(ResolveCount(ctx.Settings), ctx);
    }

    /// <summary>AutoCAD <c>_INSUNITSDEFTARGET</c>: set count (0–20) and report it.</summary>
    public static CommandResult RunInsunitsdeftarget(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("INSUNITSDEFTARGET: đơn vị đích insert phải là số nguyên từ 0 đến 20.");
            return CommandResult.Continue;
        }

        ctx.Settings.InsunitsdeftargetCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.InsunitsdeftargetCount))
            settings.InsunitsdeftargetCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.InsunitsdeftargetCount)
            ? settings.InsunitsdeftargetCount
            : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // Invariant parsing comes first, with the current culture as a fallback.
        // NumberStyles.Integer allows surrounding spaces and a leading sign, so "-1" parses and is
        // then rejected by the range check.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        // A number that parses but is out of range still fails: "25" leaves count at 25 and
        // returns false, so callers must rely on the return value.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Pairs each code with a unit name; any code outside 0–20 falls through to the bare number.
    /// </summary>
    public static string FormatInsunitsdeftargetLabel(int count) => count switch
    {
        0 => "0 (Unitless)",
        1 => "1 (Inches)",
        2 => "2 (Feet)",
        3 => "3 (Miles)",
        4 => "4 (Millimeters)",
        5 => "5 (Centimeters)",
        6 => "6 (Meters)",
        7 => "7 (Kilometers)",
        8 => "8 (Microinches)",
        9 => "9 (Mils)",
        10 => "10 (Yards)",
        11 => "11 (Angstroms)",
        12 => "12 (Nanometers)",
        13 => "13 (Microns)",
        14 => "14 (Decimeters)",
        15 => "15 (Decameters)",
        16 => "16 (Hectometers)",
        17 => "17 (Gigameters)",
        18 => "18 (Astronomical)",
        19 => "19 (LightYears)",
        20 => "20 (Parsecs)",
        _ => count.ToString(CultureInfo.InvariantCulture),
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        return $"INSUNITSDEFTARGET hiện tại: count={count} {FormatInsunitsdeftargetLabel(count)}, " +
               $"lastRun={(settings.InsunitsdeftargetLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return "INSUNITSDEFTARGET = " + FormatInsunitsdeftargetLabel(ResolveCount(settings)) + ".";
    }
}
