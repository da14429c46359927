/*
 * Holds PARAMETERCOPYMODE as an integer from 0 to 3 in DraftingSettings, with a last-run flag; no
 * copy behaviour depends on it in this code. A typed value is parsed, checked against the range,
 * stored and passed to Finish, which sets the flag, prints the result and calls Redraw. A blank
 * reply reports the state instead. Reads go through ResolveCount, so an out-of-range stored value
 * appears as DefaultCount 1 until EnsureDefaults saves that default.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PARAMETERCOPYMODE — chế độ sao chép tham số (0–3).
/// <para>GalbeLix chỉ lưu giá trị số nguyên 0–3, không triển khai logic sao chép tham số.</para></summary>
public sealed class ParametercopymodeCommand : CadCommandBase
{
    /// <summary>
    /// The default is 1, not the lower bound 0. It replaces any stored value outside 0 to 3.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 3;

    public override string Name => "PARAMETERCOPYMODE";

    public override void Start(CommandContext ctx)
    {
        // A stored -2, for example, is shown as <1> here, and the setting itself is not changed
        // until a report or finish.
        var hien = ResolveCount(ctx.Settings);
        Prompt = $"PARAMETERCOPYMODE (mode copy parameter 0-3) <{hien}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        // Continue keeps the prompt active, so the user can type again after an invalid value or a
        // value out of range.
        if (!TryParseCount(t, out var n)) { ctx.Msg("PARAMETERCOPYMODE: mode copy parameter phải là số nguyên từ 0 đến 3."); return CommandResult.Continue; }
        ctx.Settings.ParametercopymodeCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx) { ctx.Msg("PARAMETERCOPYMODE: đã hủy."); base.OnCancel(ctx); }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // The flag is set only when a value is stored, not when the command only reports.
        ctx.Settings.ParametercopymodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Without an argument, the method saves the resolved value, so a stored 4 becomes 1 and the
    /// run is recorded.
    /// </summary>
    public static CommandResult RunParametercopymode(CommandContext ctx)
        => RunParametercopymode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunParametercopymode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count)) { ctx.Msg("PARAMETERCOPYMODE: mode copy parameter phải là số nguyên từ 0 đến 3."); return CommandResult.Continue; }
        ctx.Settings.ParametercopymodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ParametercopymodeCount)) settings.ParametercopymodeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.ParametercopymodeCount) ? settings.ParametercopymodeCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var t = input.Trim();
        // The current culture is a second attempt after the invariant parse. If the text parses
        // but is out of range, for example 4, count keeps 4 while the method returns false.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    /// <summary>
    /// The range is inclusive and allows the four values from 0 to 3.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"PARAMETERCOPYMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ParametercopymodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"PARAMETERCOPYMODE = {ResolveCount(settings)}.";
}
