/*
 * Sets the ImageQuality drafting setting to 0 or 1. The input can be a number, DRAFT or HIGH, or
 * TOGGLE, which flips the current value. Parsing is kept in TryParseInput, and storing, messaging
 * and redrawing are kept in SetImageQuality, so each can be called on its own. Blank text keeps
 * waiting, while Enter completes with the setting unchanged.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>IMAGEQUALITY — đặt/đảo chất lượng hiển thị ảnh 0/1.</summary>
public sealed class ImageQualityCommand : CadCommandBase
{
    public override string Name => "IMAGEQUALITY";

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.ImageQuality;
        Prompt = "IMAGEQUALITY (0=Draft, 1=High):";
        ctx.Msg($"IMAGEQUALITY hiện tại: {FormatImageQuality(current)}");
    }

    /// <inheritdoc />
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        if (string.IsNullOrEmpty(input))
            return CommandResult.Continue;

        // The current value is passed in so that TOGGLE has something to flip.
        if (!TryParseInput(input, ctx.Settings.ImageQuality, out var newValue))
        {
            ctx.Msg("IMAGEQUALITY: nhập 0/1, DRAFT/HIGH, hoặc TOGGLE.");
            return CommandResult.Continue;
        }

        return SetImageQuality(newValue, ctx);
    }

    /// <summary>
    /// No range check is done here; the value is stored as given, so callers must validate it
    /// first.
    /// </summary>
    public static CommandResult SetImageQuality(int imageQuality, CommandContext ctx)
    {
        ctx.Settings.ImageQuality = imageQuality;
        ctx.Msg($"IMAGEQUALITY: {FormatImageQuality(imageQuality)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool TryParseInput(string input, int current, out int imageQuality)
    {
        imageQuality = current;
        if (input.Length == 0)
            return false;

        // The literals "0" and "1" and the keywords (in any case) are matched before the general
        // number parse.
        if (input.Equals("DRAFT", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            imageQuality = 0;
            return true;
        }

        if (input.Equals("HIGH", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            imageQuality = 1;
            return true;
        }

        if (input.Equals("TOGGLE", StringComparison.OrdinalIgnoreCase))
        {
            // Any current value other than 1 becomes 1; for example, a stored 7 toggles to 1, and
            // 1 toggles to 0.
            imageQuality = current == 1 ? 0 : 1;
            return true;
        }

        // This catches other integer spellings: "+1" or "01" parse to 1 and are accepted, while
        // "2" parses but fails the 0/1 check and returns false.
        return (int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out imageQuality)
                || int.TryParse(input, out imageQuality))
            && IsValidImageQuality(imageQuality);
    }

    /// <inheritdoc />
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidImageQuality(int imageQuality) => imageQuality is 0 or 1;

    /// <summary>
    /// Values other than 0 and 1 are shown as the bare number.
    /// </summary>
    public static string FormatImageQuality(int imageQuality) => imageQuality switch
    {
        0 => "0 (Draft)",
        1 => "1 (High)",
        _ => imageQuality.ToString(CultureInfo.InvariantCulture)
    };
}
