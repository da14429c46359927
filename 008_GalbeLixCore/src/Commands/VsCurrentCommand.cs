/*
 * Stores the current visual style as a string in DraftingSettings.VisualStyle. It accepts
 * single-letter shortcuts, compacted aliases and the six full style names. OnText parses with
 * TryParseInput and passes the canonical name to SetVisualStyle, which writes the setting, prints
 * the status and redraws. NormalizeCanonical reuses TryParseInput, so a direct call to
 * SetVisualStyle also maps aliases but keeps unrecognized non-empty text as given. Empty text
 * leaves the command waiting, while Enter completes with no change.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// VSCURRENT — sets the current visual style.
/// </summary>
public sealed partial class VsCurrentCommand : CadCommandBase
{
    public override string Name => "VSCURRENT";

    public const string DefaultVisualStyle = "2D Wireframe";

    /// <summary>MVP palette.</summary>
    public static readonly string[] MvpStyles =
    {
        "2D Wireframe",
        "Wireframe",
        "Hidden",
        "Realistic",
        "Shaded",
        "Conceptual",
    };

    public override void Start(CommandContext ctx)
    {
        var current = ResolveVisualStyle(ctx.Settings);
        Prompt = "VSCURRENT [2Dwireframe/Wireframe/Hidden/Realistic/Shaded/Conceptual]:";
        ctx.Msg($"VSCURRENT hiện tại: {current}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string raw = (text ?? "").Trim();
        // Unlike the other setting commands, empty text does not route to OnEnter. It returns
        // Continue with no message and no change.
        if (raw.Length == 0)
            return CommandResult.Continue;

        if (!TryParseInput(raw, out var style))
        {
            ctx.Msg("VSCURRENT: dùng 2/W/H/R/S/C hoặc tên kiểu (2D Wireframe, Wireframe, Hidden, Realistic, Shaded, Conceptual).");
            return CommandResult.Continue;
        }

        return SetVisualStyle(style, ctx);
    }

    /// <summary>ENTER completes without changing the visual style.</summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static CommandResult SetVisualStyle(string style, CommandContext ctx)
    {
        string canonical = NormalizeCanonical(style);
        ctx.Settings.VisualStyle = canonical;
        ctx.Msg(FormatStatus(canonical));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Accepts AutoCAD shortcuts (single letter), abbreviations, or full MVP style names.
    /// </summary>
    public static bool TryParseInput(string? input, out string style)
    {
        // style is preset to the default so callers see a defined value even when this returns
        // false.
        style = DefaultVisualStyle;
        string t = (input ?? "").Trim();
        if (t.Length == 0)
            return false;

        // Single-letter AutoCAD shortcuts.
        if (t.Length == 1)
        {
            // Upper-casing makes 'w' and 'W' equivalent. Any other single character, such as 'x',
            // is rejected without trying the longer aliases.
            switch (char.ToUpperInvariant(t[0]))
            {
                case '2': style = DefaultVisualStyle; return true;
                case 'W': style = "Wireframe"; return true;
                case 'H': style = "Hidden"; return true;
                case 'R': style = "Realistic"; return true;
                case 'S': style = "Shaded"; return true;
                case 'C': style = "Conceptual"; return true;
                default: return false;
            }
        }

        // Compacting lets spacing and separators vary: "2d-wireframe" and "2D_Wireframe" both
        // become "2DWIREFRAME". "w-" compacts to "W" and matches the single-letter aliases below.
        string key = Compact(t);
        if (key is "2" or "2D" or "2DWIREFRAME")
        {
            style = DefaultVisualStyle;
            return true;
        }

        if (key is "WIREFRAME" or "W")
        {
            style = "Wireframe";
            return true;
        }
        if (key is "HIDDEN" or "H")
        {
            style = "Hidden";
            return true;
        }
        if (key is "REALISTIC" or "R")
        {
            style = "Realistic";
            return true;
        }
        if (key is "SHADED" or "S")
        {
            style = "Shaded";
            return true;
        }
        if (key is "CONCEPTUAL" or "C")
        {
            style = "Conceptual";
            return true;
        }

        return false;
    }

    /// <summary>Khoá so sánh: chữ hoa, bỏ khoảng trắng, '_' và '-' ("2d wireframe" → "2DWIREFRAME").</summary>
    private static string Compact(string s)
        => new string(s.Where(c => !char.IsWhiteSpace(c) && c is not '_' and not '-').ToArray()).ToUpperInvariant();

    public static string ResolveVisualStyle(DraftingSettings settings)
    {
        // Returns the stored text trimmed but not mapped to a canonical name, so a stored "w" is
        // returned as "w". It falls back to the default only when the value is null or blank.
        string? trimmed = (settings.VisualStyle ?? "").Trim();
        return trimmed.Length > 0 ? trimmed : DefaultVisualStyle;
    }

    public static string FormatVisualStyle(string? style) => NormalizeCanonical(style);

    public static string FormatStatus(string? style) =>
        $"VSCURRENT: {NormalizeCanonical(style)} — kiểu hiển thị hiện hành (vùng vẽ tô kín hình đóng theo kiểu này).";

    /// <summary>Normalize shortcuts and aliases to the exact MVP style string.</summary>
    private static string NormalizeCanonical(string? style)
    {
        // Recognized input maps to its canonical name, e.g. "h" → "Hidden". Anything else, such as
        // "Sketchy", is returned trimmed, and null or blank input becomes "2D Wireframe".
        if (TryParseInput(style, out string canon))
            return canon;
        string s = (style ?? "").Trim();
        return s.Length > 0 ? s : DefaultVisualStyle;
    }
}
