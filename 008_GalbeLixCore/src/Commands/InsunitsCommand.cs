/*
 * Keeps the INSUNITS setting and reports it with its unit label: an integer unit code from 0 to
 * 20, held in DraftingSettings.InsunitsCount. Typed text goes through TryParseCount, which parses
 * and range-checks in one step. SetInsunits then stores the code, and Finish sets InsunitsLastRun,
 * prints the recorded label and redraws. ResolveCount reads a stored out-of-range value as 0
 * without changing settings, while EnsureDefaults, called by ReportCurrent and Finish, writes that
 * 0 back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Stores and reports the drawing's insertion unit code for <c>INSERT</c>;
/// writes <see cref="DraftingSettings.InsunitsCount"/> / <see cref="DraftingSettings.InsunitsLastRun"/>
/// after every save. Unit codes: 0 = Unitless, 1 = Inches, 2 = Feet, 3 = Miles,
/// 4 = Millimeters, 5 = Centimeters, 6 = Meters, 7 = Kilometers, 8 = Microinches, 9 = Mils,
/// 10 = Yards, 11 = Angstroms, 12 = Nanometers, 13 = Microns, 14 = Decimeters, 15 = Decameters,
/// 16 = Hectometers, 17 = Gigameters, 18 = Astronomical Units, 19 = Light Years, 20 = Parsecs.
/// Codes outside 0–20 are rejected. Always exactly ONE integer.
/// </summary>
public sealed class InsunitsCommand : CadCommandBase
{
    /// <summary>
    /// MinCount and MaxCount bound every accepted code through IsValidCount, which TryParseCount,
    /// ResolveCount and EnsureDefaults all use; CountToLabel has no label past 20 and returns the
    /// bare number for such codes.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 20;

    public override string Name => "INSUNITS";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        // ResolveCount is used so that a stale invalid stored value shows as 0 in the prompt
        // default without being written back.
        Prompt = $"INSUNITS (0=Unitless … 20=Parsecs) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string? text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // A parse failure and an out-of-range number give the same message; Continue keeps the
        // command waiting for another entry.
        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("INSUNITS: đơn vị chèn phải là số nguyên từ 0 đến 20.");
            return CommandResult.Continue;
        }

        return SetInsunits(count, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("INSUNITS: đã hủy.");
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
        ctx.Settings.InsunitsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Set the unit count and <see cref="DraftingSettings.InsunitsCount"/>.</summary>
    public static CommandResult SetInsunits(int count, CommandContext ctx)
    {
        // The range is checked again because this method is public and may receive any int, not
        // only values that passed TryParseCount.
        if (!IsValidCount(count))
        {
            ctx.Msg("INSUNITS: đơn vị chèn phải là số nguyên từ 0 đến 20.");
            return CommandResult.Continue;
        }

        ctx.Settings.InsunitsCount = count;
        return Finish(ctx);
    }

    /// <summary>Report current INSUNITS (AutoCAD-style two-arg wrapper).</summary>
    public static CommandResult RunInsunits(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>Set count without prompting (AutoCAD-style two-arg wrapper).</summary>
    public static CommandResult RunInsunits(int count, CommandContext ctx)
    {
        // Same checks and steps as SetInsunits, written out instead of delegating.
        if (!IsValidCount(count))
        {
            ctx.Msg("INSUNITS: đơn vị chèn phải là số nguyên từ 0 đến 20.");
            return CommandResult.Continue;
        }

        ctx.Settings.InsunitsCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.InsunitsCount))
            settings.InsunitsCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.InsunitsCount) ? settings.InsunitsCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        // count is 0 on every false return except a successful parse that is out of range, where
        // it keeps the parsed value, such as 25.
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var trimmed = input.Trim();
        // Invariant culture is tried first, then the current culture; NumberStyles.Integer allows
        // surrounding whitespace and a leading sign, so "-3" parses and is then rejected by the
        // range check below.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>Unit label for an insertion-unit code; invalid codes print as the raw integer.</summary>
    public static string CountToLabel(int count) => count switch
    {
        0 => "Unitless",
        1 => "Inches",
        2 => "Feet",
        3 => "Miles",
        4 => "Millimeters",
        5 => "Centimeters",
        6 => "Meters",
        7 => "Kilometers",
        8 => "Microinches",
        9 => "Mils",
        10 => "Yards",
        11 => "Angstroms",
        12 => "Nanometers",
        13 => "Microns",
        14 => "Decimeters",
        15 => "Decameters",
        16 => "Hectometers",
        17 => "Gigameters",
        18 => "Astronomical Units",
        19 => "Light Years",
        20 => "Parsecs",
        _ => count.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary><c>count (Label)</c> for valid counts; raw integer only for invalid.</summary>
    public static string FormatInsunitsLabel(int count)
        => IsValidCount(count)
            ? $"{count.ToString(CultureInfo.InvariantCulture)} ({CountToLabel(count)})"
            : count.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The count appears twice, bare and inside the label: a stored 4 prints count=4 4
    /// (Millimeters), and a stored 99 prints count=0 0 (Unitless) because ResolveCount maps it to
    /// 0.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"INSUNITS hiện tại: count={ResolveCount(settings)} {FormatInsunitsLabel(ResolveCount(settings))}, lastRun={(settings.InsunitsLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"INSUNITS = {FormatInsunitsLabel(ResolveCount(settings))}.";
}
