/*
 * Reads and sets the ImageFrame drafting setting. Start shows the current value; typed text is
 * parsed as an integer with the invariant culture and then with the current culture, checked
 * against the range 0–2, stored, and followed by a redraw. Blank text keeps waiting, while Enter
 * completes without any change.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>IMAGEFRAME — đặt chế độ khung ảnh (0/1/2).</summary>
public sealed class ImageFrameCommand : CadCommandBase
{
    public override string Name => "IMAGEFRAME";

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.ImageFrame;
        Prompt = "IMAGEFRAME (0=off, 1=on, 2=on but not plotted):";
        ctx.Msg($"IMAGEFRAME hiện tại: {FormatImageFrame(current)}");
    }

    /// <inheritdoc />
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        if (string.IsNullOrEmpty(input))
            return CommandResult.Continue;

        // The second parse with the current culture is a fallback for input that the invariant
        // parse rejects.
        if (!int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            && !int.TryParse(input, out value))
        {
            ctx.Msg("IMAGEFRAME: nhập số nguyên (0–2).");
            return CommandResult.Continue;
        }

        // Numbers that parse but fall outside 0–2, such as 3, keep the prompt open.
        if (!IsValidImageFrame(value))
        {
            ctx.Msg("IMAGEFRAME: giá trị phải từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.ImageFrame = value;
        ctx.Msg($"IMAGEFRAME: {FormatImageFrame(value)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <inheritdoc />
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidImageFrame(int imageFrame) => imageFrame is >= 0 and <= 2;

    /// <summary>
    /// A stored value outside 0–2 is shown as the bare number, for example "5".
    /// </summary>
    public static string FormatImageFrame(int imageFrame) => imageFrame switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        2 => "2 (on but not plotted)",
        _ => imageFrame.ToString(CultureInfo.InvariantCulture)
    };
}
