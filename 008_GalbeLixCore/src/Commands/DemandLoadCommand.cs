/*
 * Sets the DemandLoad integer setting to a value from 0 to 3. Start prints the stored value with
 * its label. OnText parses and range-checks the typed text, then stores it, prints it and redraws.
 * There is no last-run flag and no default value applied.
 */
using System;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;

namespace GalbeLix.Core.Commands;

/// <summary>DEMANDLOAD 0-3 — LISP <c>DemandLoad</c>.</summary>
public sealed class DemandLoadCommand : CadCommandBase
{
    public override string Name => "DEMANDLOAD";

    public override void Start(CommandContext ctx)
    {
        int current = ctx.Settings.DemandLoad;
        Prompt =
            "DEMANDLOAD (0=disabled, 1=on proxy detect, 2=on command, 3=both):";
        ctx.Msg("DEMANDLOAD hiện tại: " + FormatDemandLoad(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();
        // Blank text returns Continue without printing a message.
        if (string.IsNullOrEmpty(input))
            return CommandResult.Continue;

        // Parsing tries the invariant culture and then the current one; a failure here and a range
        // failure below print different messages.
        if (!int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            && !int.TryParse(input, NumberStyles.Integer, CultureInfo.CurrentCulture, out value))
        {
            ctx.Msg("DEMANDLOAD: nhập số nguyên (0–3).");
            return CommandResult.Continue;
        }

        if (!IsValidDemandLoad(value))
        {
            ctx.Msg("DEMANDLOAD: giá trị phải từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.DemandLoad = value;
        ctx.Msg("DEMANDLOAD: " + FormatDemandLoad(value));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter finishes without changing or printing anything.
        return CommandResult.Completed;
    }

    public static bool IsValidDemandLoad(int demandLoad) =>
        demandLoad is >= 0 and <= 3;

    public static string FormatDemandLoad(int demandLoad)
    {
        // Values outside 0 to 3 print as bare digits, so a stored 5 shows as "5".
        return demandLoad switch
        {
            0 => "0 (disabled)",
            1 => "1 (on proxy detect)",
            2 => "2 (on command)",
            3 => "3 (both)",
            _ => demandLoad.ToString(CultureInfo.InvariantCulture)
        };
    }
}
