/*
 * Sets the integer DraftingSettings.OrthoMode to 0 or 1 from typed text. Start only reports the
 * value. OnText parses with TryParseInput and rejects any other integer with its own message.
 * Finish then stores the value, echoes it and redraws. No LastRun marker or default repair is
 * kept; the stored value is written only after validation in OnText.
 */
using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// v0.6.8 OrthoMode command consumer (integer 0 = off, 1 = on).
/// </summary>
public sealed class OrthoModeCommand : CadCommandBase
{
    public override string Name => "ORTHOMODE";

    public override void Start(CommandContext ctx)
    {
        // ORTHOMODE is a mode command. Empty Enter shows the current
        // value without changing drawing state.
        int current = ctx.Settings.OrthoMode;
        Prompt = "ORTHOMODE (0=off, 1=on, ON/OFF):";
        ctx.Msg("ORTHOMODE hiện tại: " + FormatOrthoMode(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = text.Trim();
        // Blank input returns Continue, so the command keeps waiting instead of completing.
        if (trimmed.Length == 0)
        {
            return CommandResult.Continue;
        }

        // Parsing and range are checked separately: "x" fails here, "2" parses and fails the next
        // check, and "off" is stored as 0.
        if (!TryParseInput(trimmed, out int parsed))
        {
            ctx.Msg("ORTHOMODE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        if (!IsValidOrthoMode(parsed))
        {
            ctx.Msg("ORTHOMODE: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        return Finish(ctx, parsed);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // ORTHOMODE has no implicit point behavior. Empty Enter just
        // reports the current value via Start, then completes.
        return CommandResult.Completed;
    }

    /// <summary>
    /// Writes without validation, so any caller other than OnText must pass 0 or 1 itself.
    /// </summary>
    public static void Set(DraftingSettings settings, int orthoMode)
    {
        settings.OrthoMode = orthoMode;
    }

    public static CommandResult Finish(CommandContext ctx, int orthoMode)
    {
        Set(ctx.Settings, orthoMode);
        ctx.Msg("ORTHOMODE: " + FormatOrthoMode(orthoMode));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool TryParseInput(string input, out int orthoMode)
    {
        orthoMode = 0;
        if (input.Length == 0)
        {
            return false;
        }

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            orthoMode = 1;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            orthoMode = 0;
            return true;
        }

        // Any other integer text, such as "+1" or "5", is returned with its numeric value and
        // true. Range checking is left to the caller. The second attempt uses the current culture.
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out orthoMode) ||
               int.TryParse(input, out orthoMode);
    }

    public static bool IsValidOrthoMode(int orthoMode)
    {
        return orthoMode == 0 || orthoMode == 1;
    }

    public static string FormatOrthoMode(int orthoMode)
    {
        // Values outside 0 and 1 print as a bare number, for example 5 prints as "5".
        return orthoMode switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => orthoMode.ToString(CultureInfo.InvariantCulture)
        };
    }
}
