/*
 * Implements TSPACEFAC, which stores a line-spacing factor in its own settings field, separate
 * from the one TSPACE writes, and flags that the command has run. Typed text is parsed by
 * TryParseValue and stored through SetTspacefac, which calls Finish to ensure defaults, set the
 * flag, print and redraw. Enter or blank text only reports. A value is valid here if it is finite,
 * so zero and negative numbers are stored as typed.
 */
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>TSPACEFAC — ghi giá trị hệ số khoảng cách dòng của multiline text + báo lastRun.</summary>
public sealed class TspacefacCommand : CadCommandBase
{
    /// <summary>
    /// This is tied to TSPACE's constant, so both factors fall back to 1.0.
    /// </summary>
    public const double DefaultValue = TSpaceCommand.DefaultTSpaceFactor;

    public override string Name => "TSPACEFAC";

    public override void Start(CommandContext ctx)
    {
        double val = ResolveValue(ctx.Settings);
        Prompt = $"TSPACEFAC line spacing factor <{FormatNumber(val)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);

        if (!TryParseValue(t, out double val))
        {
            ctx.Msg("TSPACEFAC: hệ số khoảng dòng phải là số.");
            return CommandResult.Continue;
        }

        return SetTspacefac(val, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TSPACEFAC: đã hủy.");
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
        ctx.Settings.TspacefacLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetTspacefac(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("TSPACEFAC: hệ số khoảng dòng phải là số.");
            return CommandResult.Continue;
        }

        ctx.Settings.TspacefacValue = value;
        return Finish(ctx);
    }

    /// <summary>
    /// Re-stores the resolved value, which turns a stored NaN or infinity into 1.0, and marks
    /// lastRun.
    /// </summary>
    public static CommandResult RunTspacefac(CommandContext ctx)
        => RunTspacefac(ResolveValue(ctx.Settings), ctx);

    /// <summary>
    /// Same steps as SetTspacefac.
    /// </summary>
    public static CommandResult RunTspacefac(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("TSPACEFAC: hệ số khoảng dòng phải là số.");
            return CommandResult.Continue;
        }

        ctx.Settings.TspacefacValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string input, out double value)
    {
        value = 0;
        // Text such as "NaN" parses under the invariant culture and is then rejected by
        // IsValidValue.
        if (!TryParseDouble(input, out value)) return false;
        return IsValidValue(value);
    }

    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string t = input.Trim();
        // The invariant culture is tried first, so a dot decimal parses; the current culture is
        // the fallback for its own separator.
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               || double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    public static bool IsValidValue(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);

    public static double ResolveValue(DraftingSettings settings)
    {
        // A stored NaN or infinity resolves to the default without being written back;
        // EnsureDefaults does the write.
        if (!IsValidValue(settings.TspacefacValue))
            return DefaultValue;
        return settings.TspacefacValue;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.TspacefacValue))
            settings.TspacefacValue = DefaultValue;
    }

    /// <summary>
    /// Shows up to four decimals with a dot, so 1.25 prints as 1.25 and 2.0 as 2.
    /// </summary>
    public static string FormatNumber(double value)
        => value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings)
        => $"TSPACEFAC hiện tại: value={FormatNumber(ResolveValue(settings))}, lastRun={(settings.TspacefacLastRun ? "true" : "false")}";

    /// <summary>
    /// Prints the resolved value, which after Finish equals the stored one.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"TSPACEFAC = {FormatNumber(ResolveValue(settings))}.";
}
