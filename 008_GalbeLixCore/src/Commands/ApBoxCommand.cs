/*
 * Reads and sets the ApBox integer in settings as 0 or 1, accepting ON/OFF words as well. No
 * default is applied: Start prints the stored value as it is, blank input keeps the prompt
 * waiting, and Enter completes with no change. Valid input is stored, echoed and followed by a
 * redraw.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// APBOX — 0=off, 1=on.
/// </summary>
public sealed class ApBoxCommand : CadCommandBase
{
    public override string Name => "APBOX";

    public override void Start(CommandContext ctx)
    {
        var state = ctx.Settings.ApBox;
        Prompt = "APBOX (0=off, 1=on, ON/OFF):";
        ctx.Msg("APBOX hiện tại: " + FormatApBox(state));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        // Blank text returns Continue, so only Enter ends the command without a value.
        if (trimmed.Length == 0)
            return CommandResult.Continue;

        if (!TryParseInput(trimmed, out var apBox))
        {
            ctx.Msg("APBOX: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        // Parsing accepts any integer, so input such as "2" reaches this point and gets its own
        // range message.
        if (!IsValidApBox(apBox))
        {
            ctx.Msg("APBOX: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ApBox = apBox;
        ctx.Msg("APBOX: " + FormatApBox(apBox));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return CommandResult.Completed;
    }

    public static bool TryParseInput(string input, out int apBox)
    {
        apBox = 0;
        if (input.Length == 0)
            return false;

        // ON and OFF are checked before numeric parsing and match in any letter case.
        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            apBox = 1;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            apBox = 0;
            return true;
        }

        // The second try uses the overload without a format provider, which parses with the
        // current culture.
        if (int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out apBox)
            || int.TryParse(input, out apBox))
        {
            return true;
        }

        return false;
    }

    public static bool IsValidApBox(int apBox) => apBox is 0 or 1;

    /// <summary>
    /// Values outside 0–1 print as the bare number, so 7 gives "7".
    /// </summary>
    public static string FormatApBox(int apBox)
    {
        return apBox switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => apBox.ToString(CultureInfo.InvariantCulture),
        };
    }
}
