/*
 * Lets the user set the hot grip color as an ACI index. Start shows the prompt and echoes the
 * stored value. OnText sends typed text through TryParseAci, which wraps AciColor.TryParse and
 * enforces 1–255, then stores the index in ctx.Settings.GripHot and redraws.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

public sealed class GripHotCommand : CadCommandBase
{
    public override string Name => "GRIPHOT";

    public override void Start(CommandContext ctx)
    {
        Prompt = "GRIPHOT (màu grip hot ACI 1–255):";
        EchoCurrent(ctx);
    }

    /// <summary>
    /// Blank input keeps the command waiting, and so does a rejected value after its error is
    /// printed, so only an accepted index ends the command.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();
        if (string.IsNullOrEmpty(input))
            return CommandResult.Continue;

        if (!TryParseAci(input, out int aci, out string? error))
        {
            ctx.Msg(error ?? "GRIPHOT: không hợp lệ.");
            return CommandResult.Continue;
        }

        ctx.Settings.GripHot = aci;
        ctx.Msg("GRIPHOT: " + AciColor.Describe(aci));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static void EchoCurrent(CommandContext ctx)
        => ctx.Msg("GRIPHOT hiện tại: " + AciColor.Describe(ctx.Settings.GripHot));

    public static bool TryParseAci(string input, out int aci, out string? error)
    {
        aci = 1;
        error = null;
        if (!AciColor.TryParse(input, out aci, out error))
        {
            // Reuses the parser's own message but swaps its COLOR: prefix, so the user sees this
            // command's name.
            error = error?.Replace("COLOR:", "GRIPHOT:") ?? "GRIPHOT: không hợp lệ.";
            return false;
        }

        // The 1–255 range is checked here on top of whatever AciColor.TryParse accepts; on failure
        // aci is reset to 1 so the caller never gets the out-of-range number.
        if (aci is < 1 or > 255)
        {
            error = "GRIPHOT: chỉ số ACI phải 1–255.";
            aci = 1;
            return false;
        }

        return true;
    }
}
