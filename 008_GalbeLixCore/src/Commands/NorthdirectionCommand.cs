using System;
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>NORTHDIRECTION</c> — northdirection. Enter rong: bao hien trang. Nhap
/// 1 so thuc: goi <see cref="ToaDoDiaLy.DatHuongBac"/> roi ghi <c>settings.NorthdirectionLastRun</c>.
/// </summary>
public sealed class NorthdirectionCommand : CadCommandBase
{
    public override string Name => "NORTHDIRECTION";

    /// <summary>
    /// Replaces a stored NaN or infinity; any finite angle, including negative or large ones, is
    /// kept as entered.
    /// </summary>
    public const double DefaultValue = 0d;

    public override void Start(CommandContext ctx)
    {
        var value = ResolveValue(ctx.Settings);
        Prompt = "NORTHDIRECTION hướng Bắc <" + FormatNumber(value) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);
        // Text such as "NaN" or "Infinity" can parse as a double but is rejected here together
        // with malformed input.
        if (!TryParseValue(trimmed, out double value))
        {
            ctx.Msg("NORTHDIRECTION: hướng Bắc phải là số.");
            return CommandResult.Continue;
        }
        return SetNorthdirection(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("NORTHDIRECTION: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Bao hien trang huong Bac — khong doi '<see cref="DraftingSettings.NorthdirectionLastRun"/>'.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.NorthdirectionLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Dau vao da co ('NORTHDIRECTION 0') — dung gia tri nhap vao, khong prompt.</summary>
    public static CommandResult SetNorthdirection(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("NORTHDIRECTION: hướng Bắc phải là số.");
            return CommandResult.Continue;
        }
        // Storing the value is left to DatHuongBac; this command itself never writes
        // NorthdirectionValue.
        ToaDoDiaLy.DatHuongBac(ctx.Document, ctx.Settings, value);
        return Finish(ctx);
    }

    /// <summary>Khong doi so: chay lai voi gia tri hien co.</summary>
    public static CommandResult RunNorthdirection(CommandContext ctx)
        => RunNorthdirection(ResolveValue(ctx.Settings), ctx);

    /// <summary>Co doi so '<paramref name="value"/>'.</summary>
    public static CommandResult RunNorthdirection(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("NORTHDIRECTION: hướng Bắc phải là số.");
            return CommandResult.Continue;
        }
        ToaDoDiaLy.DatHuongBac(ctx.Document, ctx.Settings, value);
        return Finish(ctx);
    }

    /// <summary>Doc so thuc (invariant hoac current culture) va kiem <see cref="IsValidValue"/> — tra false khi sai dinh dang hoac khong hop le.</summary>
    public static bool TryParseValue(string? input, out double value)
    {
        value = 0d;
        if (!TryParseDouble(input, out value)) return false;
        return IsValidValue(value);
    }

    /// <summary>So thuc tho (invariant + current culture).</summary>
    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0d;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var trimmed = input.Trim();
        // Invariant culture is tried first, so "1.5" always reads as one and a half; current
        // culture only catches locale forms such as "1,5".
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               || double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>Hop le: khong NaN/Infinity.</summary>
    public static bool IsValidValue(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);

    public static double ResolveValue(DraftingSettings settings)
        => IsValidValue(settings.NorthdirectionValue) ? settings.NorthdirectionValue : DefaultValue;

    /// <summary>Dat mac dinh khi '<see cref="DraftingSettings.NorthdirectionValue"/>' khong hop le — khong doi value hop le.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only NaN or infinity is replaced, so a valid direction set earlier is never overwritten.
        if (!IsValidValue(settings.NorthdirectionValue)) settings.NorthdirectionValue = DefaultValue;
    }

    /// <summary>
    /// Rounds to at most four decimals for display, e.g. 12.345678 shows as "12.3457" and 90 as
    /// "90".
    /// </summary>
    public static string FormatNumber(double value)
        => value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings)
        => "NORTHDIRECTION hiện tại: value=" + FormatNumber(ResolveValue(settings))
           + ", lastRun=" + (settings.NorthdirectionLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings)
        => "NORTHDIRECTION = " + FormatNumber(ResolveValue(settings)) + " (GEOGRAPHICLOCATION dùng).";
}
