/*
 * Reads and sets the DimTad integer in the drafting settings from the command line. Start shows
 * the current value. OnText parses and range-checks a typed number, stores it, redraws and
 * completes, and any bad input leaves the command waiting for another entry.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Standard DimStyle override: vertical text placement on dimension lines.
/// 0=centered, 1=above, 2=outside, 3=JIS, 4=below.
/// </summary>
public sealed class DimTadCommand : CadCommandBase
{
    public const int DefaultDimTad = 1;

    public override string Name => "DIMTAD";

    public override void Start(CommandContext ctx)
    {
        int current = ctx.Settings.DimTad;
        Prompt = "DIMTAD (0=centered, 1=above, 2=outside, 3=JIS, 4=below):";
        ctx.Msg($"DIMTAD hiện tại: {FormatDimTad(current)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Blank input keeps the prompt open rather than completing. Only Enter, through OnEnter,
        // ends the command without a change.
        string t = text.Trim();
        if (t.Length == 0)
            return CommandResult.Continue;

        if (!TryParseDimTad(t, out int value))
        {
            ctx.Msg("DIMTAD: nhập số nguyên (0–4).");
            return CommandResult.Continue;
        }

        // Parsing and range checking are separate steps, so a number such as 7 gets the range
        // message instead of the parse message.
        if (!IsValidDimTad(value))
        {
            ctx.Msg("DIMTAD: giá trị phải từ 0 đến 4.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimTad = value;
        ctx.Msg($"DIMTAD: {FormatDimTad(value)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidDimTad(int dimTad) => dimTad is >= 0 and <= 4;

    public static bool TryParseDimTad(string input, out int dimTad)
    {
        dimTad = 0;
        // Tries invariant-culture integer parsing first, then the current culture. The initial
        // zero only matters when both attempts fail.
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimTad)
               || int.TryParse(input, out dimTad);
    }

    public static string FormatDimTad(int dimTad) => dimTad switch
    {
        0 => "0 (centered)",
        1 => "1 (above)",
        2 => "2 (outside)",
        3 => "3 (JIS)",
        4 => "4 (below)",
        _ => dimTad.ToString(CultureInfo.InvariantCulture),
    };
}
