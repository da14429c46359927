/*
 * Shows and sets the WipeoutFrame setting that WIPEOUT's F option also writes: 0 off, 1 on, 2 on
 * but not plotted. Start prints the current value, OnText validates and stores a new one, and
 * Enter ends with the setting unchanged.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>WIPEOUTFRAME — Plan 9B: 0=off, 1=on, 2=on but not plotted.</summary>
public sealed class WipeoutFrameCommand : CadCommandBase
{
    public override string Name => "WIPEOUTFRAME";

    public override void Start(CommandContext ctx)
    {
        int current = ctx.Settings.WipeoutFrame;
        Prompt = "WIPEOUTFRAME (0=off, 1=on, 2=on but not plotted):";
        ctx.Msg("WIPEOUTFRAME hiện tại: " + FormatWipeoutFrame(current));
    }

    /// <summary>
    /// Blank input keeps the command waiting. A number is tried with the invariant culture, then
    /// with the current culture. A value outside 0–2 is rejected and leaves the setting untouched.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = text.Trim();
        if (string.IsNullOrEmpty(t))
            return CommandResult.Continue;

        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) &&
            !int.TryParse(t, out v))
        {
            ctx.Msg("WIPEOUTFRAME: nhập số nguyên (0–2).");
            return CommandResult.Continue;
        }

        if (!IsValidWipeoutFrame(v))
        {
            ctx.Msg("WIPEOUTFRAME: giá trị phải từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.WipeoutFrame = v;
        ctx.Msg("WIPEOUTFRAME: " + FormatWipeoutFrame(v));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Enter ends the command without changing anything.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidWipeoutFrame(int wipeoutFrame) =>
        wipeoutFrame is >= 0 and <= 2;

    /// <summary>
    /// Values outside 0–2 are printed as the bare number. WipeoutCommand also uses this method to
    /// report its frame choice.
    /// </summary>
    public static string FormatWipeoutFrame(int wipeoutFrame) => wipeoutFrame switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        2 => "2 (on but not plotted)",
        _ => wipeoutFrame.ToString(CultureInfo.InvariantCulture),
    };
}
