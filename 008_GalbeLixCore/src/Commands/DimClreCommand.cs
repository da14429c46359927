/*
 * Edits the stored DIMCLRE colour value in the same flow as the other dimension colour commands.
 * Start displays the current value. OnText validates trimmed input through TrySetDimClre, writes
 * Settings.DimClre on success and redraws; otherwise it keeps prompting.
 */
using System;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMERIES — DimClre: màu mũi tên (DIMCLRE), BYLAYER / BYBLOCK / ACI 1–255.
/// </summary>
public sealed class DimClreCommand : CadCommandBase
{
    /// <summary>
    /// TrySetDimClre returns this value through its out parameter on every failed parse.
    /// </summary>
    public const int DefaultDimClre = 0;

    public override string Name => "DIMCLRE";

    public override void Start(CommandContext ctx)
    {
        int current = ctx.Settings.DimClre;
        Prompt = "DIMCLRE [BYLAYER / BYBLOCK / ACI 1-255]:";
        ctx.Msg("DIMCLRE hiện tại: " + FormatDimClre(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        // If TrySetDimClre fails with no error text, this line supplies a message listing the
        // accepted forms.
        if (!TrySetDimClre(trimmed, out int newValue, out string? error))
        {
            ctx.Msg(error ?? $"DIMCLRE: không hợp lệ '{trimmed}'. Dùng BYLAYER, BYBLOCK, hoặc ACI 1–255.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimClre = newValue;
        ctx.Msg("DIMCLRE: " + FormatDimClre(newValue));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Enter finishes without touching Settings.DimClre.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static string FormatDimClre(int dimClre) => AciColor.Describe(dimClre);

    public static bool TrySetDimClre(string input, out int dimClre, out string? error)
    {
        dimClre = DefaultDimClre;
        error = null;
        // Whitespace-only input is rejected before parsing. The parser then receives the string as
        // passed in; OnText always passes it already trimmed.
        if (string.IsNullOrEmpty(input.Trim()))
            return false;

        if (!AciColor.TryParseCeColor(input, out dimClre, out error))
        {
            // The shared parser's CECOLOR prefix is replaced so the message names DIMCLRE. A null
            // error becomes a generic text.
            error = error?.Replace("CECOLOR:", "DIMCLRE:", StringComparison.Ordinal)
                    ?? "DIMCLRE: không hợp lệ.";
            return false;
        }
        return true;
    }
}
