/*
 * Keeps the INSUNITSDEFSOURCE setting, a source-block unit code from 0 to 20 held in
 * DraftingSettings.InsunitsdefsourceCount. It follows the same flow as InsunitsCommand: parse and
 * range-check the typed text, store it, then Finish sets InsunitsdefsourceLastRun, prints the
 * recorded label and redraws. ResolveCount reads a stored out-of-range value as 0 without writing
 * it, and EnsureDefaults, run by ReportCurrent and Finish, writes that 0 back. Labels come from a
 * local table whose text for codes 18 and 19 differs from InsunitsCommand.CountToLabel.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Stores and reports the default source-block unit code for <c>INSERT</c>; writes
/// <see cref="DraftingSettings.InsunitsdefsourceCount"/> /
/// <see cref="DraftingSettings.InsunitsdefsourceLastRun"/> after every save. Uses the same code
/// family as <see cref="InsunitsCommand"/>: 0 = Unitless, 1 = Inches, 2 = Feet, 3 = Miles,
/// 4 = Millimeters, 5 = Centimeters, 6 = Meters, 7 = Kilometers, 8 = Microinches, 9 = Mils,
/// 10 = Yards, 11 = Angstroms, 12 = Nanometers, 13 = Microns, 14 = Decimeters, 15 = Decameters,
/// 16 = Hectometers, 17 = Gigameters, 18 = Astronomical Units, 19 = Light Years, 20 = Parsecs.
/// Codes outside 0–20 are rejected.
/// </summary>
public sealed class InsunitsdefsourceCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 20;

    public override string Name => "INSUNITSDEFSOURCE";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        // The prompt shows the resolved code, so an invalid stored value appears as 0 until a
        // report or a save rewrites it.
        Prompt = $"INSUNITSDEFSOURCE (đơn vị nguồn chèn 0–20) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string? text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // TryParseCount already rejects codes outside 0–20, so the value is stored directly here
        // without going through SetInsunitsdefsource; a check added only to that method would not
        // apply to typed input.
        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("INSUNITSDEFSOURCE: đơn vị nguồn chèn phải là số nguyên từ 0 đến 20.");
            return CommandResult.Continue;
        }

        ctx.Settings.InsunitsdefsourceCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("INSUNITSDEFSOURCE: đã hủy.");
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
        ctx.Settings.InsunitsdefsourceLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Set the default source-block unit count and <see cref="DraftingSettings.InsunitsdefsourceCount"/>.</summary>
    public static CommandResult SetInsunitsdefsource(int count, CommandContext ctx)
    {
        // This public entry may get any int, so the range is checked before anything is written; a
        // rejected code leaves both the count and LastRun unchanged.
        if (!IsValidCount(count))
        {
            ctx.Msg("INSUNITSDEFSOURCE: đơn vị nguồn chèn phải là số nguyên từ 0 đến 20.");
            return CommandResult.Continue;
        }

        ctx.Settings.InsunitsdefsourceCount = count;
        return Finish(ctx);
    }

    /// <summary>Report current INSUNITSDEFSOURCE (AutoCAD-style two-arg wrapper).</summary>
    public static CommandResult RunInsunitsdefsource(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>Set count without prompting (AutoCAD-style two-arg wrapper).</summary>
    public static CommandResult RunInsunitsdefsource(int count, CommandContext ctx)
    {
        // Repeats SetInsunitsdefsource step for step rather than calling it.
        if (!IsValidCount(count))
        {
            ctx.Msg("INSUNITSDEFSOURCE: đơn vị nguồn chèn phải là số nguyên từ 0 đến 20.");
            return CommandResult.Continue;
        }

        ctx.Settings.InsunitsdefsourceCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // This mutates settings: an out-of-range stored code, for example 30, is overwritten with
        // 0.
        if (!IsValidCount(settings.InsunitsdefsourceCount))
            settings.InsunitsdefsourceCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.InsunitsdefsourceCount) ? settings.InsunitsdefsourceCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var trimmed = input.Trim();
        // Invariant culture is tried first, then the current culture; NumberStyles.Integer accepts
        // surrounding whitespace and a sign, so "+6" yields 6, while "-1" parses but fails the
        // 0–20 check.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// <c>code (Label)</c> for a unit code; invalid codes print as the raw integer.
    /// </summary>
    public static string FormatInsunitsdefsourceLabel(int count) => count switch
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
        _ => count.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// For a stored 6 this prints count=6 6 (Meters); the label table already includes the code, so
    /// the number appears twice.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"INSUNITSDEFSOURCE hiện tại: count={ResolveCount(settings)} {FormatInsunitsdefsourceLabel(ResolveCount(settings))}, lastRun={(settings.InsunitsdefsourceLastRun ? "true" : "false")}";

    /// <summary>
    /// This is the line printed after a save, for example INSUNITSDEFSOURCE = 18 (Astronomical).
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"INSUNITSDEFSOURCE = {FormatInsunitsdefsourceLabel(ResolveCount(settings))}.";
}
