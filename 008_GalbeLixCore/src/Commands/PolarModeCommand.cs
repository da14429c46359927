/*
 * Sets PolarMode, a 0–15 set of bit flags, from typed text. The input must parse as an integer in
 * either the invariant or the current culture and fall in range before it is stored and echoed,
 * and the view is redrawn. Blank text keeps prompting, and Enter completes without change.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>POLARMODE — bitmask 0–15: polar, OTrack, additional angles, absolute.</summary>
public sealed class PolarModeCommand : CadCommandBase
{
    public override string Name => "POLARMODE";

    public override void Start(CommandContext ctx)
    {
        var m = ctx.Settings.PolarMode;
        Prompt = "POLARMODE (0–15, bit flags: 1=polar, 2=OTrack, 4=additional angles, 8=absolute):";
        ctx.Msg("POLARMODE hiện tại: " + FormatPolarMode(m));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m)
            && !int.TryParse(trimmed, out m))
        {
            ctx.Msg("POLARMODE: nhập số nguyên (0–15).");
            return CommandResult.Continue;
        }

        if (!IsValidPolarMode(m))
        {
            ctx.Msg("POLARMODE: giá trị phải từ 0 đến 15.");
            return CommandResult.Continue;
        }

        ctx.Settings.PolarMode = m;
        ctx.Msg("POLARMODE: " + FormatPolarMode(m));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidPolarMode(int polarMode) => polarMode is >= 0 and <= 15;

    /// <summary>
    /// Only some flag combinations get a label. For example, 11 is 1+2+8 (polar, OTrack, absolute),
    /// while a value such as 5 shows as the bare number.
    /// </summary>
    public static string FormatPolarMode(int polarMode) => polarMode switch
    {
        0 => "0 (off)",
        1 => "1 (polar tracking)",
        3 => "3 (polar + OTrack)",
        7 => "7 (polar + OTrack + additional angles)",
        11 => "11 (polar + OTrack + absolute)",
        15 => "15 (all flags)",
        _ => polarMode.ToString(CultureInfo.InvariantCulture),
    };
}
