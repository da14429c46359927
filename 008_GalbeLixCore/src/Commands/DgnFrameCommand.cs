/*
 * Reads and sets the DgnFrame drafting setting, an integer limited to 0, 1 or 2. Start only shows
 * the current value. Typed text is parsed and range-checked before it is stored, and storing it
 * triggers a redraw.
 */
using System;
using System.Globalization;

using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Sets <see cref="DraftingSettings.DgnFrame"/> (0=off, 1=on, 2=on but not plotted).
/// </summary>
public sealed class DgnFrameCommand : CadCommandBase
{
    public override string Name => "DGNFRAME";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.DgnFrame;
        Prompt = "DGNFRAME (0=off, 1=on, 2=on but not plotted):";
        ctx.Msg($"DGNFRAME hiện tại: {FormatDgnFrame(current)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var line = text.Trim();
        // A blank line keeps the prompt open instead of finishing, while Enter alone completes
        // with no change.
        if (string.IsNullOrEmpty(line))
            return CommandResult.Continue;

        // Invariant culture first, then the current culture; e.g. ' 2 ' is trimmed above and
        // parses to 2.
        if (!int.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            && !int.TryParse(line, out value))
        {
            ctx.Msg("DGNFRAME: nhập số nguyên (0–2).");
            return CommandResult.Continue;
        }

        // Numbers that parse but fall outside 0–2, such as 3 or -1, keep the prompt open with a
        // range message.
        if (!IsValidDgnFrame(value))
        {
            ctx.Msg("DGNFRAME: giá trị phải từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.DgnFrame = value;
        ctx.Msg($"DGNFRAME: {FormatDgnFrame(value)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidDgnFrame(int dgnFrame) => dgnFrame is >= 0 and <= 2;

    /// <summary>
    /// Any other stored value, e.g. 5, is shown as the bare number '5'.
    /// </summary>
    public static string FormatDgnFrame(int dgnFrame) => dgnFrame switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        2 => "2 (on but not plotted)",
        _ => dgnFrame.ToString(CultureInfo.InvariantCulture),
    };
}
