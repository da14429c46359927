/*
 * Reads and sets the PsLtScale drafting flag from typed input. Start shows the current value,
 * OnText stores only 0 or 1 and redraws, any other input leaves the command waiting for another
 * try, and Enter ends without a change.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Ui;

namespace GalbeLix.Core.Commands;

/// <summary>PSLTSCALE typed command: scale linetype theo paper space (DraftingSettings.PsLtScale 0/1).</summary>
public sealed class PsLtScaleCommand : CadCommandBase
{
    public override string Name => "PSLTSCALE";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.PsLtScale;
        Prompt = "PSLTSCALE (0=off, 1=on):";
        ctx.Msg("PSLTSCALE hiện tại: " + FormatPsLtScale(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = text.Trim();
        if (raw.Length == 0)
            return CommandResult.Continue; // Enter: giữ giá trị hiện tại.

        // The text is tried with invariant culture first and then with the current culture; "2"
        // parses but is then turned away by the range check.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            && !int.TryParse(raw, out value))
        {
            ctx.Msg("PSLTSCALE: nhập số nguyên (0 hoặc 1).");
            return CommandResult.Continue;
        }

        if (!IsValidPsLtScale(value))
        {
            ctx.Msg("PSLTSCALE: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.PsLtScale = value;
        ctx.Msg("PSLTSCALE: " + FormatPsLtScale(value));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidPsLtScale(int psLtScale) => psLtScale is 0 or 1;

    /// <summary>
    /// Values other than 0 and 1 are printed as plain numbers, so an out-of-range stored setting
    /// still shows in Start.
    /// </summary>
    public static string FormatPsLtScale(int psLtScale) => psLtScale switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => psLtScale.ToString(CultureInfo.InvariantCulture),
    };
}
