/*
 * Shows and sets the DYNMODE value held in ctx.Settings.DynMode. Start writes the current value to
 * the message line and sets the prompt. OnText accepts an integer from 0 to 3, stores it and
 * redraws. Enter completes without changing anything.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

public sealed class DynModeCommand : CadCommandBase
{
    public override string Name => "DYNMODE";

    public override void Start(CommandContext ctx)
    {
        var dm = ctx.Settings.DynMode;
        Prompt = "DYNMODE (0=off, 1=pointer, 2=dimensional, 3=both):";
        ctx.Msg("DYNMODE hiện tại: " + FormatDynMode(dm));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = text.Trim();
        // Blank input returns Continue rather than Completed, and nothing is stored or reported.
        if (string.IsNullOrEmpty(t)) return CommandResult.Continue;

        // The invariant culture is tried first and the current culture second, so a number
        // readable in either is accepted. Only after parsing is the value checked against the 0–3
        // range.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            && !int.TryParse(t, out n))
        {
            ctx.Msg("DYNMODE: nhập số nguyên (0–3).");
            return CommandResult.Continue;
        }

        if (!IsValidDynMode(n))
        {
            ctx.Msg("DYNMODE: giá trị phải từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.DynMode = n;
        ctx.Msg("DYNMODE: " + FormatDynMode(n));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return CommandResult.Completed;
    }

    public static bool IsValidDynMode(int dynMode) => dynMode is >= 0 and <= 3;

    /// <summary>
    /// Values outside 0–3 fall through to the bare invariant number. For example, a stored 7 shown
    /// by Start prints "7".
    /// </summary>
    public static string FormatDynMode(int dynMode) =>
        dynMode switch
        {
            0 => "0 (off)",
            1 => "1 (pointer)",
            2 => "2 (dimensional)",
            3 => "3 (both)",
            _ => dynMode.ToString(CultureInfo.InvariantCulture)
        };
}
