/*
 * Asks for a positive viewport limit and writes it straight to ctx.Settings.MaxActVp. There is no
 * default, no upper cap and no last-run flag.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Display — MAXACTVP (số viewport active tối đa, số nguyên > 0).
/// </summary>
public sealed class MaxActVpCommand : CadCommandBase
{
    public override string Name => "MAXACTVP";

    public override void Start(CommandContext ctx)
    {
        int cur = ctx.Settings.MaxActVp;
        Prompt = "MAXACTVP (số viewport active tối đa > 0):";
        ctx.Msg("MAXACTVP hiện tại: " + FormatMaxActVp(cur));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = text.Trim();
        // Blank input returns Continue and keeps the prompt open, while OnEnter completes without
        // changing anything.
        if (string.IsNullOrEmpty(trimmed))
        {
            return CommandResult.Continue;
        }

        // The fallback parse uses the current culture with the default integer style and runs only
        // if the invariant parse fails.
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int v)
            && !int.TryParse(trimmed, out v))
        {
            ctx.Msg("MAXACTVP: nhập số nguyên (> 0).");
            return CommandResult.Continue;
        }

        // Zero and negative values are rejected. With no upper bound, 2147483647 is accepted.
        if (v <= 0)
        {
            ctx.Msg("MAXACTVP: giá trị phải > 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.MaxActVp = v;
        ctx.Msg("MAXACTVP: " + FormatMaxActVp(v));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static string FormatMaxActVp(int maxActVp) => maxActVp.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
