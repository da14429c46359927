/*
 * Reads and sets the default inner diameter that DONUT uses, kept in
 * DraftingSettings.DonutidValue, with 0.5 as the fallback. Typed text is parsed, checked to be a
 * finite number of at least 0, stored, and finished by setting DonutidLastRun and reporting the
 * value. Enter or empty text reports the current value without marking a run. Readers go through
 * ResolveValue, which returns the fallback for an invalid stored value without changing it;
 * EnsureDefaults writes the fallback back.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh DONUTID — đường kính trong mặc định cho lệnh DONUT (không vẽ, không undo, không materialize draft).
/// </summary>
public sealed class DonutidCommand : CadCommandBase
{
    public const double DefaultValue = 0.5;

    public override string Name => "DONUTID";

    public override void Start(CommandContext ctx)
    {
        double current = ResolveValue(ctx.Settings);
        Prompt = $"DONUTID đường kính trong donut <{FormatNumber(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = text?.Trim() ?? "";
        // Blank input behaves like Enter: it reports the value and completes without changing
        // anything.
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseValue(trimmed, out double value))
        {
            ctx.Msg("DONUTID: đường kính trong phải là số ≥ 0.");
            // Invalid input keeps the command open so the user can type again.
            return CommandResult.Continue;
        }

        return SetDonutid(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DONUTID: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Lặp báo cáo hiện tại (ô lịch sử một dòng).</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // A bad stored value is repaired before reporting, so the report and the settings agree.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Ghi lastRun và báo cáo.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Only a real set marks lastRun; ReportCurrent leaves the flag as it is.
        ctx.Settings.DonutidLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Gán giá trị + ghi lastRun.</summary>
    public static CommandResult SetDonutid(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("DONUTID: đường kính trong phải là số ≥ 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.DonutidValue = value;
        return Finish(ctx);
    }

    /// <summary>Chạy lệnh headless: read or set + finish.</summary>
    public static CommandResult RunDonutid(CommandContext ctx)
        => RunDonutid(ResolveValue(ctx.Settings), ctx);

    /// <summary>Chạy lệnh headless: gán giá trị + finish.</summary>
    public static CommandResult RunDonutid(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("DONUTID: đường kính trong phải là số ≥ 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.DonutidValue = value;
        return Finish(ctx);
    }

    /// <summary>Parse số ≥ 0.</summary>
    public static bool TryParseValue(string? input, out double value)
    {
        value = 0;
        if (!TryParseDouble(input, out value))
            return false;
        // Parsing alone is not enough: "-1" parses but is rejected here.
        return IsValidValue(value);
    }

    /// <summary>Parse số thực (invariant hoặc culture hiện tại).</summary>
    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string t = input.Trim();
        // Invariant culture first, then the current culture, so both "0.5" and "0,5" can pass.
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               || double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>≥ 0.</summary>
    public static bool IsValidValue(double value) => value >= 0 && !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>Resolve giá trị mặc định.</summary>
    public static double ResolveValue(DraftingSettings settings)
    {
        // NaN, infinities and negative numbers fall back to 0.5; the settings object itself is
        // left unchanged.
        if (!IsValidValue(settings.DonutidValue))
            return DefaultValue;
        return settings.DonutidValue;
    }

    /// <summary>Chuẩn hóa value.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.DonutidValue))
            settings.DonutidValue = DefaultValue;
    }

    public static string FormatNumber(double value)
        => value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings)
        => $"DONUTID hiện tại: value={FormatNumber(ResolveValue(settings))}, lastRun={(settings.DonutidLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"DONUTID = {FormatNumber(ResolveValue(settings))} (DONUT dùng).";
}
