/*
 * Drives the FILLETRAD prompt, which stores a fillet radius in the shared drafting settings and
 * marks that the command has been run. Typed text is trimmed and parsed. An empty entry only
 * reports the current state, and a valid number goes through SetFilletrad into Finish, which sets
 * the last-run flag, prints the recorded value and redraws. The static helpers can also be called
 * directly, and only NaN and infinity are rejected, so zero and negative radii are stored as
 * given.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Command FILLETRAD Of AutoCAD 2026: chọn Radius cho nghi thức Fillet.
/// Giá trị mặc định 0. FILLETRAD chi ghi nhận Radius Of command FILLET, no khong ve nhu FILLMODE.
/// </summary>
public sealed class FilletradCommand : CadCommandBase
{
    public const double DefaultValue = 0.0;

    public override string Name => "FILLETRAD";

    public override void Start(CommandContext ctx)
    {
        // This only reads the settings, so a stored NaN or infinity shows as the default 0 in the
        // prompt without being saved.
        var value = ResolveValue(ctx.Settings);
        // "FILLETRAD fillet radius <0>:" (prompt văn bản).
        Prompt = $"FILLETRAD fillet radius <{FormatNumber(value)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);   // ENTER trống = báo trạng thái

        if (!TryParseValue(t, out var value))
        {
            ctx.Msg("FILLETRAD: bán kính fillet phải là số.");
            // Returning Continue keeps the command open so the user can type the radius again.
            return CommandResult.Continue;
        }

        return SetFilletrad(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("FILLETRAD: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Unlike Start, this writes the default back into the settings when the stored value is
        // NaN or infinity.
        EnsureDefaults(ctx.Settings);
        // "FILLETRAD radius <hiện tại>" — không ghi vào settings.
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.FilletradLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetFilletrad(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("FILLETRAD: bán kính fillet phải là số.");
            return CommandResult.Continue;
        }

        ctx.Settings.FilletradValue = value;
        return Finish(ctx);
    }

    /// <summary>
    /// Re-records the current radius, so an invalid stored value becomes 0 and the last-run flag is
    /// set.
    /// </summary>
    public static CommandResult RunFilletrad(CommandContext ctx)
        => RunFilletrad(ResolveValue(ctx.Settings), ctx);

    public static CommandResult RunFilletrad(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("FILLETRAD: bán kính fillet phải là số.");
            return CommandResult.Continue;
        }

        ctx.Settings.FilletradValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string? input, out double value)
    {
        value = 0;
        if (!TryParseDouble(input, out value))
            return false;
        return IsValidValue(value);
    }

    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var t = input.Trim();
        // The invariant culture is tried first. Float does not allow group separators, so "2,5"
        // fails there and is then read with the current culture, giving 2.5 where the comma is the
        // decimal separator.
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    public static bool IsValidValue(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);

    public static double ResolveValue(DraftingSettings settings)
        => !IsValidValue(settings.FilletradValue) ? DefaultValue : settings.FilletradValue;

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.FilletradValue))
            settings.FilletradValue = DefaultValue;
    }

    /// <summary>
    /// Prints up to four decimals and drops trailing zeros, e.g. 2.5 prints "2.5" and 0.123456
    /// prints "0.1235".
    /// </summary>
    public static string FormatNumber(double value)
        => value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings)
        => $"FILLETRAD hiện tại: value={FormatNumber(ResolveValue(settings))}, lastRun={(settings.FilletradLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"FILLETRAD = {FormatNumber(ResolveValue(settings))} (FILLET dùng bán kính này).";
}
