using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// UCSAXISANG command (legacy <c>ucsaxisang.LSP</c>).
/// <para>
/// Upstream source: <c>com_ucsaxisang</c> / <c>uaxasg</c>; <c>(ucsaxis &lt;angle&gt;)</c>;
/// preference key <c>ucsaxisang</c> default <c>90</c>.
/// </para>
/// <para>
/// No argument → report the current UCS axis-angle preference (C# report-only mode;
/// does not apply <c>(ucsaxis)</c> to the UCS). With arg 5–90 → set + save immediately.
/// Out-of-range input is rejected with a warning (does not overwrite the saved value).
/// Preference-only: LSP writes <c>.fac</c> only; no DXF entities are created, no undo snapshot.
/// </para>
/// </summary>
public sealed class UcsaxisangCommand : CadCommandBase
{
    /// <summary>Upstream factory default (<c>ucsaxisang</c> 90).</summary>
    public const double DefaultValue = 90.0;

    /// <summary>Lower bound accepted by the LSP script.</summary>
    public const double MinValue = 5.0;

    /// <summary>Upper bound accepted by the LSP script.</summary>
    public const double MaxValue = 90.0;

    public override string Name => "UCSAXISANG";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveValue(ctx.Settings);
        Prompt = "UCSAXISANG góc trục UCS (5-90) <" + FormatNumber(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>Enter with empty buffer reports current (LSP behaviour).</summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseValue(trimmed, out var value))
        {
            // The same message is used for text that cannot be parsed and for a number outside
            // 5–90. Either way the command stays open and the saved value is not touched.
            ctx.Msg("UCSAXISANG: giá trị phải trong khoảng 5–90 (độ).");
            return CommandResult.Continue;
        }

        return SetUcsaxisang(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("UCSAXISANG: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>LSP-equivalent: report current value without setting.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>LSP-equivalent Enter terminate (records <c>UcsaxisangLastRun</c>).</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is only set after a value has been accepted. Reporting the value never changes
        // it.
        ctx.Settings.UcsaxisangLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Sets axis angle then finishes. Out-of-range → warning, no write.</summary>
    public static CommandResult SetUcsaxisang(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("UCSAXISANG: giá trị phải trong khoảng 5–90 (độ).");
            // Continue keeps the command open. A rejected value never reaches UcsaxisangValue.
            return CommandResult.Continue;
        }

        ctx.Settings.UcsaxisangValue = value;
        return Finish(ctx);
    }

    /// <summary>LSP-equivalent run without prompt (applies the current value).</summary>
    public static CommandResult RunUcsaxisang(CommandContext ctx)
        => RunUcsaxisang(ResolveValue(ctx.Settings), ctx);

    public static CommandResult RunUcsaxisang(double value, CommandContext ctx)
        => SetUcsaxisang(value, ctx);

    public static bool TryParseValue(string? input, out double value)
    {
        value = 0;
        // The out value stays as parsed even when the range check fails, so callers must use the
        // return value and not just the out value.
        if (!TryParseDouble(input, out value))
            return false;

        return IsValidValue(value);
    }

    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var raw = input.Trim();
        // The invariant culture is tried first, so "12.5" works everywhere. The current culture is
        // the fallback, so "12,5" also works on a comma-decimal machine.
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return true;

        return double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    public static bool IsValidValue(double value)
        => value >= MinValue && value <= MaxValue
           && !double.IsNaN(value)
           && !double.IsInfinity(value);

    public static double ResolveValue(DraftingSettings settings)
    {
        // A stored value that is out of range or NaN is shown as 90 but is not overwritten here.
        // EnsureDefaults is the method that repairs the stored value.
        if (!IsValidValue(settings.UcsaxisangValue))
            return DefaultValue;

        return settings.UcsaxisangValue;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.UcsaxisangValue))
            settings.UcsaxisangValue = DefaultValue;
    }

    /// <summary>
    /// At most four decimals are shown, using the invariant culture. For example, 45 shows as "45"
    /// and 22.123456 shows as "22.1235".
    /// </summary>
    public static string FormatNumber(double value)
        => value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings)
        => "UCSAXISANG hiện tại: value="
           + FormatNumber(ResolveValue(settings))
           + ", lastRun=" + (settings.UcsaxisangLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings)
        => "UCSAXISANG = " + FormatNumber(ResolveValue(settings)) + ".";
}
