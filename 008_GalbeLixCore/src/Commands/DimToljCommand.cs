/*
 * Sets the DIMTOLJ mode (0 Bottom, 1 Middle, 2 Top) in ctx.Settings.DimTolj only. Start reports
 * the stored value. OnText parses an integer, checks the 0–2 range, stores it and redraws. OnEnter
 * completes without changing anything.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMTOLJ — căn chỉnh dung sai theo độ cao dòng chữ chính (0/1/2), dùng riêng cho preview render.
/// </summary>
public sealed class DimToljCommand : CadCommandBase
{
    public const int DefaultDimTolj = 1;

    public override string Name => "DIMTOLJ";

    public override void Start(CommandContext ctx)
    {
        int current = ctx.Settings.DimTolj;
        Prompt = "DIMTOLJ (0=Bottom, 1=Middle, 2=Top):";
        ctx.Msg("DIMTOLJ hiện tại: " + FormatDimTolj(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();
        // Blank input answers Continue, the same as bad input.
        if (string.IsNullOrEmpty(input))
        {
            return CommandResult.Continue;
        }

        // Non-integer text such as "1.5" fails here. An integer outside 0–2, such as "3", parses
        // and fails at the range check below.
        if (!TryParseDimTolj(input, out int parsed))
        {
            ctx.Msg("DIMTOLJ: nhập số nguyên (0–2).");
            return CommandResult.Continue;
        }

        if (!IsValidDimTolj(parsed))
        {
            ctx.Msg("DIMTOLJ: giá trị phải từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimTolj = parsed;
        ctx.Msg("DIMTOLJ: " + FormatDimTolj(parsed));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => CommandResult.Completed;

    public static bool IsValidDimTolj(int dimTolj)
        => dimTolj is >= 0 and <= 2;

    /// <summary>
    /// Integers only, invariant culture first, then the current culture. dimTolj is 0 whenever
    /// false is returned.
    /// </summary>
    public static bool TryParseDimTolj(string input, out int dimTolj)
    {
        dimTolj = 0;
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimTolj)
            || int.TryParse(input, out dimTolj);
    }

    /// <summary>
    /// Values outside 0–2 are shown as the bare number.
    /// </summary>
    public static string FormatDimTolj(int dimTolj) => dimTolj switch
    {
        0 => "0 (Bottom)",
        1 => "1 (Middle)",
        2 => "2 (Top)",
        _ => dimTolj.ToString(CultureInfo.InvariantCulture),
    };
}
