/*
 * Interprets each MLSTYLE input line against the document's multiline style library
 * (ctx.Document.MlStyles). OnText tries, in order, a list request, a W width assignment and a
 * one-letter C, L or S option, and routes the match to a static handler that reads or changes the
 * library and reports through ctx.Msg. Unusable input returns Continue so the user can type again,
 * while a handled request mostly returns Completed. Every width shown or saved comes from
 * GetEffectiveWidthMm(100). GetDefaultWidth and ApplyCurrentStyle hand that same value to other
 * commands such as MLINE.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>MLSTYLE — multiline style: W=mm, S (save), C (current), L/? (list).</summary>
public sealed class MlStyleCommand : CadCommandBase
{
    public override string Name => "MLSTYLE";

    public override void Start(CommandContext ctx)
    {
        Prompt = "MLSTYLE [W=mm / S tên / C tên / L]:";
        EchoCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        // These patterns are case-sensitive, so lowercase 'l' or 'list' reaches List through
        // TrySplitOption instead, while '?' and '??' match only here.
        if (trimmed is "?" or "??" or "L" or "LIST")
            return List(ctx);

        // Width assignment is tried before the option split. 'W' is not an option letter, so a
        // rejected assignment such as 'W=-5' falls through to UnknownOption.
        if (TryParseWidthAssignment(trimmed, out var width))
            return SetWidth(width, ctx);

        if (TrySplitOption(trimmed, out var flag, out var rest))
        {
            return flag switch
            {
                'C' => SetCurrent(rest, ctx),
                'L' => List(ctx),
                'S' => SaveStyle(rest, ctx),
                _ => UnknownOption(ctx)
            };
        }

        return UnknownOption(ctx);
    }

    public static void EchoCurrent(CommandContext ctx)
    {
        var lib = ctx.Document.MlStyles;
        lib.EnsureStandard();
        var name = lib.CurrentStyleName;
        var w = lib.GetEffectiveWidthMm(100);
        ctx.Msg($"MLSTYLE current: {name} — W={w:0.###} mm");
    }

    public static bool TryParseWidthAssignment(string input, out double widthMm)
    {
        widthMm = 0;
        if (!TryParseAssignment(input, 'W', out var v))
            return false;

        // Zero and negative widths are refused here, so 'W=0' is reported as an unknown option
        // rather than with the positive-width message in SetWidth.
        if (v <= 0)
            return false;

        widthMm = v;
        return true;
    }

    public static bool TryParseAssignment(string input, char key, out double value)
    {
        value = 0;
        // A key with nothing after it, such as 'W' alone, is rejected here; 'W=' passes this check
        // but fails the number parse below.
        if (input.Length < 2)
            return false;
        if (char.ToUpperInvariant(input[0]) != key)
            return false;

        // An optional '=' after the key is skipped; without it the text must start like a number,
        // so 'W 150' and 'W150' give 150 while 'WIDTH' is rejected.
        var rest = input[1..].TrimStart();
        if (rest.StartsWith('='))
            rest = rest[1..].TrimStart();
        else if (rest.Length > 0 && !char.IsDigit(rest[0]) && rest[0] != '.' && rest[0] != '-')
            return false;

        // Invariant culture is tried first so '1.5' always parses; Float style allows no thousands
        // separator, so '1,5' fails there and gets a second try under the current culture.
        return double.TryParse(rest, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out value)
               || double.TryParse(rest, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.CurrentCulture, out value);
    }

    public static bool TrySplitOption(string input, out char option, out string remainder)
    {
        option = '\0';
        remainder = "";
        if (input.Length == 0)
            return false;

        char flag;
        switch (char.ToUpperInvariant(input[0]))
        {
            case 'C':
            case 'L':
            case 'S':
                flag = char.ToUpperInvariant(input[0]);
                break;
            default:
                return false;
        }

        option = flag;
        // The remainder is everything after the first character, minus leading spaces, so 'S
        // Wall200' yields 'Wall200'.
        remainder = input.Length > 1 ? input[1..].TrimStart() : "";
        return true;
    }

    public static CommandResult SetWidth(double widthMm, CommandContext ctx)
    {
        // Checked again because this public method can be called without going through
        // TryParseWidthAssignment.
        if (widthMm <= 0)
        {
            ctx.Msg("MLSTYLE W=: width phải là số dương (mm).");
            return CommandResult.Continue;
        }

        ctx.Document.MlStyles.SetCurrentWidth(widthMm);
        ctx.Msg($"MLSTYLE: W={widthMm:0.###} mm (style {ctx.Document.MlStyles.CurrentStyleName}).");
        return CommandResult.Completed;
    }

    public static CommandResult SaveStyle(string remainder, CommandContext ctx)
    {
        var lib = ctx.Document.MlStyles;
        lib.EnsureStandard();
        if (string.IsNullOrWhiteSpace(remainder))
        {
            ctx.Msg("MLSTYLE Save: cần tên style, ví dụ S Wall200.");
            return CommandResult.Continue;
        }

        var name = remainder.Trim();
        // The new style takes the width now in effect, and the current style is not switched to
        // the new name.
        var width = lib.GetEffectiveWidthMm(100);
        lib.Save(name, width);
        ctx.Msg($"Ml style đã lưu: {name} (W={width:0.###} mm).");
        return CommandResult.Completed;
    }

    public static CommandResult SetCurrent(string name, CommandContext ctx)
    {
        name = name.Trim();
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("MLSTYLE Current: cần tên ml style.");
            return CommandResult.Continue;
        }

        // An unknown name ends the command with Completed, unlike an empty name, which keeps
        // prompting.
        if (!ctx.Document.MlStyles.SetCurrent(name))
        {
            ctx.Msg("MLSTYLE: không có ml style '" + name + "'. Gõ L để xem danh sách.");
            return CommandResult.Completed;
        }

        EchoCurrent(ctx);
        return CommandResult.Completed;
    }

    public static CommandResult List(CommandContext ctx)
    {
        var lib = ctx.Document.MlStyles;
        lib.EnsureStandard();
        // Names are materialised once so the count in the header matches the lines printed after
        // it.
        var names = lib.Names().ToList();
        ctx.Msg($"Ml styles ({names.Count}):");
        foreach (var n in names)
        {
            var rec = lib.Styles[n];
            // The match against the current style ignores case, so a differently cased stored name
            // still gets the star.
            var star = string.Equals(n, lib.CurrentStyleName, StringComparison.OrdinalIgnoreCase)
                ? " *"
                : "";
            ctx.Msg($"  {n} — W={rec.WidthMm:0.###} mm{star}");
        }

        if (!string.IsNullOrEmpty(lib.CurrentStyleName))
            ctx.Msg("  (* = current: " + lib.CurrentStyleName + ")");

        return CommandResult.Completed;
    }

    /// <summary>Sets <see cref="CadMline.Width"/> from the current Ml style.</summary>
    public static void ApplyCurrentStyle(CadMline mline, CommandContext ctx)
    {
        var lib = ctx.Document.MlStyles;
        // Only the width is taken from the style; no other property of the multiline is set.
        mline.Width = lib.GetEffectiveWidthMm(100);
    }

    public static double GetDefaultWidth(CommandContext ctx) =>
        ctx.Document.MlStyles.GetEffectiveWidthMm(100);

    private static CommandResult UnknownOption(CommandContext ctx)
    {
        ctx.Msg("MLSTYLE: dùng W=, S (Save), C (Current), hoặc L (List).");
        return CommandResult.Continue;
    }
}
