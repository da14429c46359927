/*
 * Keeps the default height for new text in DraftingSettings.TextSize. Whenever the stored value is
 * not positive, it is read through a 250 mm fallback. Typed text is parsed by TryParseTextSize and
 * applied by SetTextSize, which records an undo step that swaps the old and new values; Enter just
 * ends the command. ResolveNewTextHeight turns the stored size into a height through the
 * document's text styles.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TEXTSIZE — đặt chiều cao text mặc định (mm) cho TEXT/MTEXT mới.
/// Mặc định 250 mm. Lưu <see cref="DraftingSettings.TextSize"/>.
/// </summary>
public sealed class TextSizeCommand : CadCommandBase
{
    public const double DefaultTextSizeMm = 250d;

    public override string Name => "TEXTSIZE";

    public override void Start(CommandContext ctx)
    {
        double current = ResolveStoredTextSize(ctx.Settings);
        Prompt = "TEXTSIZE (chiều cao text mặc định mm > 0) <" + FormatTextSize(current) + ">:";
        ctx.Msg("TEXTSIZE hiện tại: " + FormatTextSize(current) + " mm");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = text.Trim();
        if (string.IsNullOrEmpty(t)) return CommandResult.Continue;

        if (!TryParseTextSize(t, out double size)) {
            ctx.Msg("TEXTSIZE: nhập số chiều cao text (> 0 mm).");
            return CommandResult.Continue;
        }

        return SetTextSize(size, ctx);
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>Áp dụng chiều cao text mặc định — có Undo.</summary>
    public static CommandResult SetTextSize(double textSizeMm, CommandContext ctx)
    {
        // SetTextSize is public, so it checks the range itself rather than relying on
        // TryParseTextSize.
        if (textSizeMm <= 0) {
            ctx.Msg("TEXTSIZE: chiều cao text phải > 0 mm.");
            return CommandResult.Continue;
        }

        DraftingSettings settings = ctx.Settings;
        double before = ResolveStoredTextSize(settings);
        // The check compares against the resolved value. With TextSize stored as 0, an input of
        // 250 counts as unchanged: no undo entry is pushed and the stored 0 stays.
        if (Math.Abs(before - textSizeMm) < 1e-12) {
            ctx.Msg("TEXTSIZE: " + FormatTextSize(textSizeMm) + " mm");
            return CommandResult.Completed;
        }

        settings.TextSize = textSizeMm;
        // The lambdas capture this settings object and both heights, so undo and redo restore
        // exactly these values and then redraw.
        ctx.Undo.Push(new LambdaUndo("TEXTSIZE", () => {
            settings.TextSize = before;
            ctx.Redraw();
        }, () => {
            settings.TextSize = textSizeMm;
            ctx.Redraw();
        }));

        ctx.Msg("TEXTSIZE: " + FormatTextSize(textSizeMm) + " mm");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Chiều cao cho chữ mới: TEXTSIZE đã lưu, quy đổi qua text style của bản vẽ.
    /// </summary>
    public static double ResolveNewTextHeight(CommandContext ctx)
    {
        double baseH = ResolveStoredTextSize(ctx.Settings);
        return ctx.Document.TextStyles.GetEffectiveHeightMm(baseH);
    }

    public static double ResolveStoredTextSize(DraftingSettings settings)
        => settings.TextSize > 0 ? settings.TextSize : DefaultTextSizeMm;

    public static bool TryParseTextSize(string input, out double textSizeMm)
    {
        textSizeMm = 0;
        // Invariant parsing is tried first; if it fails, the current culture is tried. So "2,5"
        // can read as 2.5 where comma is the decimal separator.
        if (!double.TryParse(input.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out textSizeMm) &&
            !double.TryParse(input.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out textSizeMm))
            return false;

        return textSizeMm > 0;
    }

    /// <summary>
    /// Shows up to four decimals with trailing zeros dropped: 2.50 shows as 2.5 and 1.23456 as
    /// 1.2346.
    /// </summary>
    public static string FormatTextSize(double textSizeMm)
        => textSizeMm.ToString("0.####", CultureInfo.InvariantCulture);
}
