/*
 * Lets the user set the hover grip color as an ACI index. Start prompts and echoes
 * ctx.Settings.GripHover. OnText trims the input and validates it through TryParseAci, which
 * delegates to AciColor.TryParse and then limits the result to 1–255, before storing it and
 * redrawing.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

public sealed class GripHoverCommand : CadCommandBase
{
    public override string Name => "GRIPHOVER";

    public override void Start(CommandContext ctx)
    {
        Prompt = "GRIPHOVER (màu grip hover ACI 1–255):";
        EchoCurrent(ctx);
    }

    /// <summary>
    /// Empty text and invalid values both return Continue, so the prompt stays open until a valid
    /// index is entered or Enter ends the command.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();
        if (string.IsNullOrEmpty(input))
            return CommandResult.Continue;

        if (!TryParseAci(input, out int aci, out string? error))
        {
            ctx.Msg(error ?? "GRIPHOVER: không hợp lệ.");
            return CommandResult.Continue;
        }

        ctx.Settings.GripHover = aci;
        ctx.Msg("GRIPHOVER: " + AciColor.Describe(aci));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static void EchoCurrent(CommandContext ctx)
        => ctx.Msg("GRIPHOVER hiện tại: " + AciColor.Describe(ctx.Settings.GripHover));

    public static bool TryParseAci(string input, out int aci, out string? error)
    {
        aci = 11;
        error = null;
        if (!AciColor.TryParse(input, out aci, out error))
        {
            // Rewrites the parser's COLOR: prefix to this command's name and falls back to a fixed
            // message when the parser gives no error text.
            error = error?.Replace("COLOR:", "GRIPHOVER:") ?? "GRIPHOVER: không hợp lệ.";
            return false;
        }

        // On a range failure aci is set back to 11, so callers reading the out value after a false
        // return never see the rejected number.
        if (aci is < 1 or > 255)
        {
            error = "GRIPHOVER: chỉ số ACI phải 1–255.";
            aci = 11;
            return false;
        }

        return true;
    }
}
