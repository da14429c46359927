/*
 * Reads and sets the DIMTMOVE mode (0, 1 or 2) through two paths: the interactive command and the
 * static DatQuaSetVar entry. The value shown as current comes from the document's dim style
 * library through Hien. Writing through Dat updates both ctx.Settings.DimTmove and the library's
 * DIMTMOVE entry via DatDe. Both paths share TryParseDimTmove and IsValidDimTmove, so parsing and
 * the 0–2 range are checked the same way. Only the SETVAR path pushes an undo step.
 */
using System.Globalization;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMTMOVE — kiểu di chuyển chữ kích thước / đường leader (AutoCAD: 0 / 1 / 2).
/// </summary>
public sealed class DimTmoveCommand : CadCommandBase
{
    public const int DefaultDimTmove = 0;

    public override string Name => "DIMTMOVE";

    public override void Start(CommandContext ctx)
    {
        // The current value comes from the style's TextMoveMode cast to int, not from
        // Settings.DimTmove, so the two can differ.
        int current = Hien(ctx);
        Prompt = "DIMTMOVE (0=Move dim line with text, 1=Add leader, 2=Free without leader):";
        ctx.Msg("DIMTMOVE hiện tại: " + FormatDimTmove(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();
        if (string.IsNullOrEmpty(input))
        {
            return CommandResult.Continue;
        }

        // Parsing and the range check are separate steps. "5" parses but fails IsValidDimTmove and
        // gets the range message, while "abc" gets the integer message.
        if (!TryParseDimTmove(input, out int parsed))
        {
            ctx.Msg("DIMTMOVE: nhập số nguyên (0–2).");
            return CommandResult.Continue;
        }

        if (!IsValidDimTmove(parsed))
        {
            ctx.Msg("DIMTMOVE: giá trị phải từ 0 đến 2.");
            return CommandResult.Continue;
        }

        Dat(ctx, parsed);
        ctx.Msg("DIMTMOVE: " + FormatDimTmove(parsed));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return CommandResult.Completed;
    }

    /// <summary>
    /// Casts the TextMoveMode of the style returned by KieuThucDung to int.
    /// </summary>
    public static int Hien(CommandContext ctx)
        => (int)ctx.Document.DimStyles.KieuThucDung().TextMoveMode;

    /// <summary>
    /// Settings and the style library are written together. A caller that wants undo must capture
    /// both beforehand, as DatQuaSetVar does.
    /// </summary>
    public static void Dat(CommandContext ctx, int dimTmove)
    {
        ctx.Settings.DimTmove = dimTmove;
        ctx.Document.DimStyles.DatDe("DIMTMOVE", dimTmove);
    }

    /// <summary>SETVAR DIMTMOVE — giá trị hợp lệ 0–2.</summary>
    public static CommandResult DatQuaSetVar(CommandContext ctx, string input, string tenHienThi)
    {
        if (!TryParseDimTmove(input.Trim(), out int moi))
        {
            ctx.Msg("DIMTMOVE: nhập số nguyên (0–2).");
            return CommandResult.Continue;
        }

        if (!IsValidDimTmove(moi))
        {
            ctx.Msg("DIMTMOVE: giá trị phải từ 0 đến 2.");
            return CommandResult.Continue;
        }

        var lib = ctx.Document.DimStyles;
        int cu = Hien(ctx);
        int settingsCu = ctx.Settings.DimTmove;
        // Keeps the prior pending DIMTMOVE entry as its stored string, or null when there is none.
        // This lets undo tell "was absent" apart from "had a value".
        string? deCu = lib.PendingOverrides.TryGetValue("DIMTMOVE", out string? giaTriDeCu) ? giaTriDeCu : null;

        // Counts as no change only when the style value, the settings value and the lack of a
        // pending entry all agree. E.g. style 1, settings 1, no pending entry, input 1 → reported
        // unchanged, with no undo step.
        if (cu == moi && deCu == null && settingsCu == moi)
        {
            ctx.Msg($"SETVAR {tenHienThi}: không thay đổi ({FormatDimTmove(moi)}).");
            return CommandResult.Completed;
        }

        Dat(ctx, moi);
        // Undo puts back the old settings value. It then either removes the pending entry with
        // BoDe or restores the captured string. Redo runs Dat again with the new value.
        ctx.Undo.Push(new Undo.LambdaUndo(
            "SETVAR",
            () =>
            {
                ctx.Settings.DimTmove = settingsCu;
                if (deCu == null)
                {
                    lib.BoDe("DIMTMOVE");
                }
                else
                {
                    lib.PendingOverrides["DIMTMOVE"] = deCu;
                }
            },
            () => Dat(ctx, moi)));

        ctx.Msg("SETVAR " + tenHienThi + ": " + FormatDimTmove(moi));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool IsValidDimTmove(int dimTmove)
        => dimTmove is >= 0 and <= 2;

    public static bool TryParseDimTmove(string input, out int dimTmove)
    {
        dimTmove = 0;
        // Tries the invariant culture first, then the current culture, both as integers.
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimTmove)
            || int.TryParse(input, out dimTmove);
    }

    /// <summary>
    /// Values outside 0–2 are shown as the bare number.
    /// </summary>
    public static string FormatDimTmove(int dimTmove) => dimTmove switch
    {
        0 => "0 (Move dim line with text)",
        1 => "1 (Add leader)",
        2 => "2 (Free without leader)",
        _ => dimTmove.ToString(CultureInfo.InvariantCulture),
    };
}
