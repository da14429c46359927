/*
 * Runs the TABLESTYLE command. Each line of input is sent to one action: list the styles, set the
 * current style's text height (H) or row height (R), save the current effective heights under a
 * new name (S), or switch the current style (C). The checks run in a fixed order: list keywords
 * first, then H and R assignments, then one-letter options. The public static helpers work
 * directly on the document's table style library and can be called without the command.
 * ApplyCurrentStyle copies the current style onto a table.
 */
using System.Globalization;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TABLESTYLE bảng — tham số kích thước text (H) và hàng (R), Save / Current / List.
/// </summary>
public sealed class TableStyleCommand : CadCommandBase
{
    public override string Name => "TABLESTYLE";

    public override void Start(CommandContext ctx)
    {
        Prompt = "TABLESTYLE [H=mm / R=mm / S tên / C tên / L]:";
        EchoCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed)) return CommandResult.Continue;

        // Only these uppercase keywords are checked here. Lower-case "l" or "list" still reach
        // List through TrySplitOption, since its first letter is upper-cased there.
        if (trimmed is "?" or "??" or "L" or "LIST") return List(ctx);
        // A rejected assignment such as "H=0" falls through to TrySplitOption. 'H' is not an
        // option there, so it ends in UnknownOption.
        if (TryParseHeightAssignment(trimmed, out double h)) return SetTextHeight(h, ctx);
        if (TryParseRowAssignment(trimmed, out double r)) return SetRowHeight(r, ctx);
        if (TrySplitOption(trimmed, out char option, out string remainder))
        {
            return option switch
            {
                'C' => SetCurrent(remainder, ctx),
                'L' => List(ctx),
                'S' => SaveStyle(remainder, ctx),
                _ => UnknownOption(ctx),
            };
        }
        return UnknownOption(ctx);
    }

    /// <summary>In style hiện tại.</summary>
    public static void EchoCurrent(CommandContext ctx)
    {
        TableStyleLibrary lib = ctx.Document.TableStyles;
        lib.EnsureStandard();
        string name = lib.CurrentStyleName;
        // The same arguments, 250.0 and 500.0, are passed in SaveStyle and ApplyCurrentStyle, so
        // the echoed values match the saved or applied ones.
        double h = lib.GetEffectiveTextHeightMm(250.0);
        double r = lib.GetEffectiveRowHeightMm(500.0);
        ctx.Msg($"TABLESTYLE current: {name} — H={h:0.###} mm, R={r:0.###} mm");
    }

    public static bool TryParseHeightAssignment(string input, out double textHeightMm)
    {
        textHeightMm = 0;
        if (!TryParseAssignment(input, 'H', out double v)) return false;
        if (v <= 0) return false;
        textHeightMm = v;
        return true;
    }

    public static bool TryParseRowAssignment(string input, out double rowHeightMm)
    {
        rowHeightMm = 0;
        if (!TryParseAssignment(input, 'R', out double v)) return false;
        if (v <= 0) return false;
        rowHeightMm = v;
        return true;
    }

    /// <summary>
    /// Only the first character is upper-cased before it is compared, so key must be passed in
    /// upper case. "H=2.5", "h 2.5" and "H2.5" all give 2.5.
    /// </summary>
    public static bool TryParseAssignment(string input, char key, out double value)
    {
        value = 0;
        if (input.Length < 2) return false;
        if (char.ToUpperInvariant(input[0]) != key) return false;
        string rest = input[1..].TrimStart();
        if (rest.StartsWith('='))
            rest = rest[1..].TrimStart();
        else if (rest.Length > 0 && !char.IsDigit(rest[0]) && rest[0] != '.' && rest[0] != '-')
            return false;

        // Invariant culture is tried first, then the current culture. Under a comma-decimal
        // culture, "2,5" fails the invariant parse (Float allows no group separators) and then
        // parses as 2.5.
        return double.TryParse(rest,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value)
            || double.TryParse(rest,
                NumberStyles.Float,
                CultureInfo.CurrentCulture,
                out value);
    }

    /// <summary>
    /// No separator is needed after the letter: "CStandard" gives option 'C' with remainder
    /// "Standard", and "Schedule" gives 'S' with remainder "chedule".
    /// </summary>
    public static bool TrySplitOption(string input, out char option, out string remainder)
    {
        option = '\0';
        remainder = "";
        if (input.Length == 0) return false;
        char c = char.ToUpperInvariant(input[0]);
        if (c is not ('C' or 'L' or 'S')) return false;
        option = c;
        remainder = input.Length > 1 ? input[1..].TrimStart() : "";
        return true;
    }

    public static CommandResult SetTextHeight(double textHeightMm, CommandContext ctx)
    {
        // Repeats the positive check so that direct callers passing zero or a negative value get a
        // message instead of a change.
        if (textHeightMm <= 0)
        {
            ctx.Msg("TABLESTYLE H=: chiều cao text phải là số dương (mm).");
            return CommandResult.Continue;
        }
        ctx.Document.TableStyles.SetCurrentTextHeight(textHeightMm);
        ctx.Msg($"TABLESTYLE: H={textHeightMm:0.###} mm (style {ctx.Document.TableStyles.CurrentStyleName}).");
        return CommandResult.Completed;
    }

    public static CommandResult SetRowHeight(double rowHeightMm, CommandContext ctx)
    {
        if (rowHeightMm <= 0)
        {
            ctx.Msg("TABLESTYLE R=: chiều cao hàng phải là số dương (mm).");
            return CommandResult.Continue;
        }
        ctx.Document.TableStyles.SetCurrentRowHeight(rowHeightMm);
        ctx.Msg($"TABLESTYLE: R={rowHeightMm:0.###} mm (style {ctx.Document.TableStyles.CurrentStyleName}).");
        return CommandResult.Completed;
    }

    public static CommandResult SaveStyle(string remainder, CommandContext ctx)
    {
        TableStyleLibrary lib = ctx.Document.TableStyles;
        lib.EnsureStandard();
        if (string.IsNullOrWhiteSpace(remainder))
        {
            ctx.Msg("TABLESTYLE Save: cần tên style, ví dụ S Schedule.");
            return CommandResult.Continue;
        }

        // The new style takes the current effective heights, not values typed on this line.
        string name = remainder.Trim();
        double h = lib.GetEffectiveTextHeightMm(250.0);
        double r = lib.GetEffectiveRowHeightMm(500.0);
        lib.Save(name, h, r);
        ctx.Msg($"Table style đã lưu: {name} (H={h:0.###} mm, R={r:0.###} mm).");
        return CommandResult.Completed;
    }

    public static CommandResult SetCurrent(string name, CommandContext ctx)
    {
        name = name.Trim();
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("TABLESTYLE Current: cần tên table style.");
            return CommandResult.Continue;
        }

        // An unknown name prints a hint but still returns Completed, not Continue.
        if (!ctx.Document.TableStyles.SetCurrent(name))
        {
            ctx.Msg($"TABLESTYLE: không có table style '{name}'. Gõ L để xem danh sách.");
            return CommandResult.Completed;
        }

        EchoCurrent(ctx);
        return CommandResult.Completed;
    }

    public static CommandResult List(CommandContext ctx)
    {
        TableStyleLibrary lib = ctx.Document.TableStyles;
        lib.EnsureStandard();
        // The names are read into a list first so the count can be printed before the loop.
        List<string> names = lib.Names().ToList();
        ctx.Msg($"Table styles ({names.Count}):");
        foreach (string name in names)
        {
            TableStyleDefinition def = lib.Styles[name];
            // The current style is marked by a case-insensitive comparison, so a difference in
            // casing still shows the star.
            string mark = string.Equals(name, lib.CurrentStyleName, StringComparison.OrdinalIgnoreCase) ? " *" : "";
            ctx.Msg($"  {name} — H={def.TextHeightMm:0.###} mm, R={def.RowHeightMm:0.###} mm{mark}");
        }
        // The legend line is printed only when a current style name is set.
        if (!string.IsNullOrEmpty(lib.CurrentStyleName))
            ctx.Msg($"  (* = current: {lib.CurrentStyleName})");
        return CommandResult.Completed;
    }

    /// <summary>Áp current style lên bảng.</summary>
    public static void ApplyCurrentStyle(CadTable table, CommandContext ctx)
    {
        TableStyleLibrary lib = ctx.Document.TableStyles;
        // The text height is set to 0 and the cell height to the effective row height.
        // EnsureCurrent is called only after that height has been read.
        table.TextHeightMm = 0;
        table.CellHeight = lib.GetEffectiveRowHeightMm(500.0);
        table.StyleName = lib.EnsureCurrent().Name;
    }

    private static CommandResult UnknownOption(CommandContext ctx)
    {
        // Returns Continue, unlike the successful actions, which return Completed.
        ctx.Msg("TABLESTYLE: dùng H=, R=, S (Save), C (Current), hoặc L (List).");
        return CommandResult.Continue;
    }
}
