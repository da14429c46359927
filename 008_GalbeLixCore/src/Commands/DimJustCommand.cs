using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD-style <c>DIMJUST</c>: horizontal justification of dimension text.
/// Stored in <see cref="DraftingSettings.DimJust"/> and in the document dimension styles.
/// </summary>
public sealed class DimJustCommand : CadCommandBase
{
    public override string Name => "DIMJUST";

    /// <summary>Default AutoCAD value (centered).</summary>
    public const int DefaultDimJust = 0;

    public override void Start(CommandContext ctx)
    {
        int current = ctx.Settings.DimJust;
        // Codes 0–4 follow the DIMJUST system variable: centered, beside the first or second
        // extension line, or above either one.
        Prompt = "DIMJUST (0=centered, 1=next first ext, 2=next second, 3=above first, 4=above second):";
        ctx.Msg("DIMJUST hiện tại: " + FormatDimJust(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = text.Trim();
        if (string.IsNullOrEmpty(t))
            return CommandResult.Continue;

        if (!TryParseDimJust(t, out int dimJust))
        {
            ctx.Msg("DIMJUST: nhập số nguyên (0–4).");
            return CommandResult.Continue;
        }

        if (!IsValidDimJust(dimJust))
        {
            ctx.Msg("DIMJUST: giá trị phải từ 0 đến 4.");
            return CommandResult.Continue;
        }

        // The value is written both to the session settings and to the document dimension styles,
        // so new dimensions and the saved drawing agree.
        ctx.Settings.DimJust = dimJust;
        ctx.Document.DimStyles.DatDe("DIMJUST", dimJust);
        ctx.Msg("DIMJUST: " + FormatDimJust(dimJust));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter keeps the current value and ends without changing anything.
        return CommandResult.Completed;
    }

    /// <summary>
    /// AutoCAD-style validate for <c>DIMJUST</c>: integer in [0, 4].
    /// </summary>
    public static bool IsValidDimJust(int dimJust)
    {
        return dimJust >= 0 && dimJust <= 4;
    }

    /// <summary>
    /// Parse an integer. On failure the only false values are non-numeric
    /// strings — out-of-range integers parse fine and are reported as
    /// invalid by the caller so the user sees a precise diagnostic.
    /// </summary>
    public static bool TryParseDimJust(string input, out int dimJust)
    {
        dimJust = 0;
        // The invariant culture is tried first, then the current culture, so locale-specific
        // integer forms are still accepted.
        if (int.TryParse(input,
                NumberStyles.Integer, CultureInfo.InvariantCulture,
                out dimJust))
            return true;
        // Any value outside 0–4 is not rejected here; the caller reports range errors separately.
        return int.TryParse(input, out dimJust);
    }

    /// <summary>
    /// Short human label for status messages and the prompt buffer.
    /// </summary>
    public static string FormatDimJust(int dimJust) => dimJust switch
    {
        0 => "0 (centered)",
        1 => "1 (next first ext)",
        2 => "2 (next second)",
        3 => "3 (above first)",
        4 => "4 (above second)",
        _ => dimJust.ToString(CultureInfo.InvariantCulture),
    };
}
