/*
 * Sets the longitude kept in DraftingSettings, accepting any finite number typed at the prompt.
 * Parsed values go through SetLongitude or RunLongitude, which pass the document, settings and
 * value to ToaDoDiaLy.DatKinhDo. They then call Finish to mark LongitudeLastRun, print the stored
 * value and redraw. Enter or blank text only reports. ResolveValue and EnsureDefaults replace a
 * NaN or infinite stored value with DefaultValue.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LONGITUDE: đặt kinh độ, dùng chung với GEOGRAPHICLOCATION.
/// </summary>
public sealed class LongitudeCommand : CadCommandBase
{
    public const double DefaultValue = -122.394;

    public override string Name => "LONGITUDE";

    public override void Start(CommandContext ctx)
    {
        double value = ResolveValue(ctx.Settings);
        Prompt = $"LONGITUDE kinh độ <{FormatNumber(value)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // TryParseValue rejects both unparsable text and text that parses to NaN or an infinity,
        // such as "NaN".
        if (!TryParseValue(trimmed, out double value))
        {
            ctx.Msg("LONGITUDE: kinh độ phải là số.");
            return CommandResult.Continue;
        }

        return SetLongitude(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LONGITUDE: đã hủy.");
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
        ctx.Settings.LongitudeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetLongitude(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("LONGITUDE: kinh độ phải là số.");
            return CommandResult.Continue;
        }

        // Finish reads the longitude back from settings, so the recorded message shows the value
        // this call leaves there, not necessarily the argument itself.
        ToaDoDiaLy.DatKinhDo(ctx.Document, ctx.Settings, value);
        return Finish(ctx);
    }

    public static CommandResult RunLongitude(CommandContext ctx)
    {
        // When the stored value is not finite, this passes DefaultValue to DatKinhDo instead.
        return RunLongitude(ResolveValue(ctx.Settings), ctx);
    }

    public static CommandResult RunLongitude(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("LONGITUDE: kinh độ phải là số.");
            return CommandResult.Continue;
        }

        ToaDoDiaLy.DatKinhDo(ctx.Document, ctx.Settings, value);
        return Finish(ctx);
    }

    public static bool TryParseValue(string? input, out double value)
    {
        value = 0;
        // On parse failure the out value is 0. A parsed value stays in the out parameter even when
        // the finiteness check then fails.
        if (!TryParseDouble(input, out value))
            return false;

        return IsValidValue(value);
    }

    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
        // separator. So "12,5" fails under the invariant culture and is then retried with the
        // current culture's separators.
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               || double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    public static bool IsValidValue(double value)
    {
        // No range is enforced here; any finite value passes, for example 500 or -1e6.
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    public static double ResolveValue(DraftingSettings settings)
    {
        return IsValidValue(settings.LongitudeValue) ? settings.LongitudeValue : DefaultValue;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.LongitudeValue))
            settings.LongitudeValue = DefaultValue;
    }

    public static string FormatNumber(double value)
    {
        // Rounds to at most four decimals and drops trailing zeros, so -122.39449 prints as
        // -122.3945 while the stored value keeps full precision.
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"LONGITUDE hiện tại: value={FormatNumber(ResolveValue(settings))}, " +
               $"lastRun={(settings.LongitudeLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"LONGITUDE = {FormatNumber(ResolveValue(settings))} (GEOGRAPHICLOCATION dùng).";
    }
}
