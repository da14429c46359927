/*
 * Reads a typed DWFFRAME value, accepts only integers from 0 to 2, stores it in the drafting
 * settings and redraws. Unparseable or out-of-range text leaves the command waiting for another
 * entry, while Enter ends it with the setting unchanged.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DWFFRAME command: sets <see cref="DraftingSettings.DwfFrame"/> only.
/// Typed values: 0, 1, 2 (invalid other integers not accepted).
/// </summary>
public sealed class DwfFrameCommand : CadCommandBase
{
    public override string Name => "DWFFRAME";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.DwfFrame;
        Prompt = "DWFFRAME (0=off, 1=on, 2=on but not plotted):";
        ctx.Msg($"DWFFRAME hiện tại: {FormatDwfFrame(current)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        // Blank input keeps the prompt open without a message.
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        // Invariant parsing is tried first and default-culture parsing is the fallback; the value
        // from whichever succeeds is then range-checked.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            && !int.TryParse(trimmed, out value))
        {
            ctx.Msg("DWFFRAME: nhập số nguyên (0–2).");
            return CommandResult.Continue;
        }

        if (!IsValidDwfFrame(value))
        {
            ctx.Msg("DWFFRAME: giá trị phải từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.DwfFrame = value;
        ctx.Msg($"DWFFRAME: {FormatDwfFrame(value)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Enter completes without touching the setting.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidDwfFrame(int dwfFrame) => dwfFrame is >= 0 and <= 2;

    /// <summary>
    /// Values outside 0–2 print as the bare number, so this can display whatever stored value
    /// reaches it.
    /// </summary>
    public static string FormatDwfFrame(int dwfFrame) => dwfFrame switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        2 => "2 (on but not plotted)",
        _ => dwfFrame.ToString(CultureInfo.InvariantCulture)
    };
}
