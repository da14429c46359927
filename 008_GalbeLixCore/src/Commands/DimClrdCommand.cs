/*
 * Edits the stored DIMCLRD colour value. Start shows the current value formatted by
 * AciColor.Describe. OnText trims the input and validates it through TrySetDimClrd. It writes
 * Settings.DimClrd only on success; otherwise it keeps prompting. TrySetDimClrd reuses the shared
 * colour parser and rewrites its message prefix.
 */
using System;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMERIES — DimClrd: màu đường gióng (DIMCLRD), BYLAYER / BYBLOCK / ACI 1–255.
/// </summary>
public sealed class DimClrdCommand : CadCommandBase
{
    /// <summary>
    /// This value is what TrySetDimClrd places in its out parameter whenever it returns false.
    /// </summary>
    public const int DefaultDimClrd = 0;

    public override string Name => "DIMCLRD";

    public override void Start(CommandContext ctx)
    {
        int current = ctx.Settings.DimClrd;
        Prompt = "DIMCLRD [BYLAYER / BYBLOCK / ACI 1-255]:";
        ctx.Msg("DIMCLRD hiện tại: " + FormatDimClrd(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        // The fallback message covers a failure with a null error, such as input that is empty
        // after trimming.
        if (!TrySetDimClrd(trimmed, out int newValue, out string? error))
        {
            ctx.Msg(error ?? $"DIMCLRD: không hợp lệ '{trimmed}'. Dùng BYLAYER, BYBLOCK, hoặc ACI 1–255.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimClrd = newValue;
        ctx.Msg("DIMCLRD: " + FormatDimClrd(newValue));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Enter ends the command without changing the setting.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static string FormatDimClrd(int dimClrd) => AciColor.Describe(dimClrd);

    public static bool TrySetDimClrd(string input, out int dimClrd, out string? error)
    {
        // The out values are set first so that every false return carries the default and a null
        // or replaced error.
        dimClrd = DefaultDimClrd;
        error = null;
        string trimmed = input.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return false;

        if (!AciColor.TryParseCeColor(trimmed, out dimClrd, out error))
        {
            // The parser's messages start with the CECOLOR prefix. Swapping it makes them name
            // this variable. A null error becomes a generic message.
            error = error?.Replace("CECOLOR:", "DIMCLRD:", StringComparison.Ordinal)
                    ?? "DIMCLRD: không hợp lệ.";
            return false;
        }
        return true;
    }
}
