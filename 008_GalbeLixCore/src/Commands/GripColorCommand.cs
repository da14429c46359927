/*
 * Sets the GRIPCOLOR color index in the shared drafting settings. OnText parses the text through
 * AciColor.TryParse, then narrows the result to 1–255 before storing it, echoing its description
 * and redrawing.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Đặt <c>GRIPCOLOR</c> (ACI 1–255 khi chưa chọn đối tượng).</summary>
public sealed class GripColorCommand : CadCommandBase
{
    public override string Name => "GRIPCOLOR";

    public override void Start(CommandContext ctx)
    {
        Prompt = "GRIPCOLOR (ACI 1-255 / tên màu):";
        EchoCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return CommandResult.Continue;
        }

        if (!TryParseGripColor(trimmed, out var colorIndex, out var error))
        {
            // If the parser fails without an error text, a generic message is shown instead.
            ctx.Msg(error ?? "GRIPCOLOR: không hợp lệ.");
            return CommandResult.Continue;
        }

        ctx.Settings.GripColor = colorIndex;
        ctx.Msg("GRIPCOLOR: " + AciColor.Describe(colorIndex));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static void EchoCurrent(CommandContext ctx)
    {
        ctx.Msg("GRIPCOLOR hiện tại: " + AciColor.Describe(ctx.Settings.GripColor));
    }

    public static bool TryParseGripColor(string input, out int colorIndex, out string? error)
    {
        if (!AciColor.TryParse(input, out colorIndex, out error))
        {
            return false;
        }

        // A value AciColor accepts but outside 1–255, such as 0, is refused here with its own
        // message.
        if (colorIndex is >= 1 and <= 255)
        {
            return true;
        }

        error = "GRIPCOLOR: chỉ số ACI phải 1–255.";
        return false;
    }
}
