/*
 * Edits the stored DIMCLRT colour value. Start shows the current value through AciColor.Describe.
 * OnText passes trimmed input to TrySetDimClrt. A valid value is written to Settings.DimClrt and
 * the view is redrawn; an invalid one produces a message while the prompt stays open.
 */
using System;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMERIES — DimClrt: màu văn bản (DIMCLRT), BYLAYER / BYBLOCK / ACI 1–255.
/// </summary>
public sealed class DimClrtCommand : CadCommandBase
{
    /// <summary>
    /// TrySetDimClrt reports this value through its out parameter when it returns false.
    /// </summary>
    public const int DefaultDimClrt = 0;

    public override string Name => "DIMCLRT";

    public override void Start(CommandContext ctx)
    {
        int current = ctx.Settings.DimClrt;
        Prompt = "DIMCLRT [BYLAYER / BYBLOCK / ACI 1-255]:";
        ctx.Msg("DIMCLRT hiện tại: " + FormatDimClrt(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        // An error from the parser is shown as is. Only a null error falls back to the message
        // listing BYLAYER, BYBLOCK and ACI 1–255.
        if (!TrySetDimClrt(trimmed, out int newValue, out string? error))
        {
            ctx.Msg(error ?? $"DIMCLRT: không hợp lệ '{trimmed}'. Dùng BYLAYER, BYBLOCK, hoặc ACI 1–255.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimClrt = newValue;
        ctx.Msg("DIMCLRT: " + FormatDimClrt(newValue));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Enter completes the command and leaves the setting unchanged.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static string FormatDimClrt(int dimClrt) => AciColor.Describe(dimClrt);

    public static bool TrySetDimClrt(string input, out int dimClrt, out string? error)
    {
        // Defaults are assigned up front so that the empty-input path returns false with a null
        // error.
        dimClrt = DefaultDimClrt;
        error = null;
        string trimmed = input.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return false;

        if (!AciColor.TryParseCeColor(trimmed, out dimClrt, out error))
        {
            // The parser's CECOLOR prefix is rewritten to DIMCLRT so feedback names the variable
            // being set.
            error = error?.Replace("CECOLOR:", "DIMCLRT:", StringComparison.Ordinal)
                    ?? "DIMCLRT: không hợp lệ.";
            return false;
        }
        return true;
    }
}
