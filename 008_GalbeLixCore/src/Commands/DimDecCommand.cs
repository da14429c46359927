/*
 * Sets the number of decimal places for dimensions. Start reads the effective value from the
 * dimension styles. OnText parses an integer, rejects anything outside 0–8, then writes the value
 * to both the dimension style table and Settings.DimDec. Parse failures and range failures produce
 * separate messages, and both keep the prompt open.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMERIES — DimDec: số chữ số thập phân của dimension (DIMDEC, 0–8).
/// </summary>
public sealed class DimDecCommand : CadCommandBase
{
    public const int DefaultDimDec = 2;

    public override string Name => "DIMDEC";

    public override void Start(CommandContext ctx)
    {
        int current = ctx.Document.DimStyles.GetEffectiveDecimalPlaces(0);
        // This flag marks the prompt as expecting numeric text input.
        ExpectsNumericText = true;
        Prompt = "DIMDEC — số chữ số thập phân của kích thước (0–8), giá trị mới <" + FormatDimDec(current) + ">:";
        ctx.Msg("DIMDEC hiện tại: " + FormatDimDec(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        // Text that is not an integer gets its own message here. A well-formed integer such as 9
        // still fails at the range check below.
        if (!TryParseDimDec(trimmed, out int dec))
        {
            ctx.Msg("DIMDEC: nhập số nguyên (0–8).");
            return CommandResult.Continue;
        }

        if (!IsValidDimDec(dec))
        {
            ctx.Msg("DIMDEC: giá trị phải từ 0 đến 8.");
            return CommandResult.Continue;
        }

        // The value is written to the style table and to the settings, so readers of either store
        // see the same precision.
        ctx.Document.DimStyles.DatDe("DIMDEC", dec);
        ctx.Settings.DimDec = dec;
        ctx.Msg("DIMDEC: " + FormatDimDec(dec));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Enter completes with no change.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
        => CommandResult.Completed;

    public static bool IsValidDimDec(int dec) => dec is >= 0 and <= 8;

    /// <summary>
    /// The invariant culture is tried first, then the current culture. Either success counts, and
    /// the result is not range checked here.
    /// </summary>
    public static bool TryParseDimDec(string input, out int dec)
    {
        dec = 0;
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dec)
               || int.TryParse(input, out dec);
    }

    public static string FormatDimDec(int dec) => dec.ToString(CultureInfo.InvariantCulture);
}
