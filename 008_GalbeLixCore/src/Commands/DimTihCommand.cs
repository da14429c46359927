/*
 * Reads and sets the DimTih on/off flag. Start shows the current value. OnText accepts 0, 1, ON or
 * OFF, stores the value in the drafting settings, also hands it to the document's dimension styles
 * under the key "DIMTIH", and then redraws. Invalid entries leave the command waiting.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Standard DimStyle override: horizontal text inside extension lines (0=off, 1=on).
/// </summary>
public sealed class DimTihCommand : CadCommandBase
{
    public const int DefaultDimTih = 0;

    public override string Name => "DIMTIH";

    public override void Start(CommandContext ctx)
    {
        int current = ctx.Settings.DimTih;
        Prompt = "DIMTIH (0=off, 1=on, ON/OFF):";
        ctx.Msg($"DIMTIH hiện tại: {FormatDimTih(current)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = text.Trim();
        if (t.Length == 0)
            return CommandResult.Continue;

        if (!TryParseInput(t, out int value))
        {
            ctx.Msg("DIMTIH: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        // TryParseInput lets any integer through, so values such as 2 reach this check and get the
        // 0-or-1 message.
        if (!IsValidDimTih(value))
        {
            ctx.Msg("DIMTIH: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimTih = value;
        // The value is written in two places: the settings field and the document's dimension
        // styles via DatDe.
        ctx.Document.DimStyles.DatDe("DIMTIH", value);
        ctx.Msg($"DIMTIH: {FormatDimTih(value)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool TryParseInput(string input, out int dimTih)
    {
        dimTih = 0;
        if (input.Length == 0)
            return false;

        // Exact keywords are checked first. The integer fallback then accepts other spellings such
        // as "+1" or "01".
        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1") { dimTih = 1; return true; }
        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0") { dimTih = 0; return true; }
        if (int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimTih)
            || int.TryParse(input, out dimTih))
        {
            return true;
        }

        return false;
    }

    public static bool IsValidDimTih(int dimTih) => dimTih is 0 or 1;

    public static string FormatDimTih(int dimTih) => dimTih switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => dimTih.ToString(CultureInfo.InvariantCulture),
    };
}
