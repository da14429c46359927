/*
 * Edits the Brightness, Contrast and Fade values of one CadPdfUnderlay through a short prompt
 * sequence. Start uses a single preselected PDF, if there is one, or else waits for a pick.
 * BeginAdjust loads the PDF's current values into the fields, so Enter at any step keeps the
 * current value. OnText and OnEnter move through Brightness, then Contrast, then Fade, and the
 * last step calls ApplyAdjust. ApplyAdjust checks all three values again, writes them, and pushes
 * a before/after clone pair as one undo step.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>PDFADJUST</c> — chỉnh Brightness/Contrast/Fade của <see cref="CadPdfUnderlay"/>.
/// <para>
/// Vùng vẽ hiện chưa áp B/C/F.
/// Giá trị B/C/F của entity được lưu vào tệp nền và undo được.
/// </para>
/// </summary>
public sealed class PdfAdjustCommand : CadCommandBase
{
    public override string Name => "PDFADJUST";

    /// <summary>
    /// Steps in order. Pick is the only step that accepts points; the other three accept text or
    /// Enter.
    /// </summary>
    private enum Step
    {
        Pick,
        Brightness,
        Contrast,
        Fade
    }

    /// <summary>
    /// Working values, seeded from the target in BeginAdjust. They are written to the entity only
    /// by ApplyAdjust.
    /// </summary>
    private Step _step = Step.Pick;
    private CadPdfUnderlay? _target;
    private int _brightness;
    private int _contrast;
    private int _fade;

    public override void Start(CommandContext ctx)
    {
        // Exactly one selected PDF skips the pick step. Two or more, or none, fall back to
        // picking.
        _target = GetPreselectedPdf(ctx.Document);
        if (_target != null)
        {
            BeginAdjust(_target, ctx);
            return;
        }

        _step = Step.Pick;
        _target = null;
        RubberBandFrom = null;
        Prompt = "Chọn PDF underlay:";
        ctx.Msg("PDFADJUST — chỉnh độ sáng/tương phản/mờ của PDF nền (giá trị được lưu vào tệp nền; vùng vẽ chưa áp khi hiện).");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Points after a PDF has been chosen are ignored, so a stray click cannot switch the
        // target partway through.
        if (_step != Step.Pick)
            return CommandResult.Continue;

        // A miss, or a hit on something that is not a PDF, keeps the command in Pick. TryPickPdf
        // has already reported the wrong type.
        var picked = TryPickPdf(point, ctx, out _);
        if (picked == null)
            return CommandResult.Continue;

        BeginAdjust(picked, ctx);
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter keeps the current working value and moves on. Only the Fade step writes to the
        // entity.
        switch (_step)
        {
            case Step.Pick:
                ctx.Msg("PDFADJUST: cần chọn CadPdfUnderlay.");
                return CommandResult.Cancelled;

            case Step.Brightness:
                return AdvanceFromBrightness(ctx, _brightness);

            case Step.Contrast:
                return AdvanceFromContrast(ctx, _contrast);

            case Step.Fade:
                if (_target != null)
                    return ApplyAdjust(ctx, _target, _brightness, _contrast, _fade);
                // Fade with no target falls out of the switch and the command simply continues.
                break;
        }

        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Text typed during Pick is ignored because there is no target yet.
        if (_target == null)
            return CommandResult.Continue;

        switch (_step)
        {
            case Step.Brightness:
                // An invalid entry keeps the same step and prompt, so the user can retype. Empty
                // text counts as valid and keeps the value.
                if (!TryParseAdjustValue(text, _brightness, out var brightness))
                {
                    ctx.Msg("PDFADJUST: brightness phải từ 0 đến 100.");
                    return CommandResult.Continue;
                }
                return AdvanceFromBrightness(ctx, brightness);

            case Step.Contrast:
                if (!TryParseAdjustValue(text, _contrast, out var contrast))
                {
                    ctx.Msg("PDFADJUST: contrast phải từ 0 đến 100.");
                    return CommandResult.Continue;
                }
                return AdvanceFromContrast(ctx, contrast);

            case Step.Fade:
                if (!TryParseAdjustValue(text, _fade, out var fade))
                {
                    ctx.Msg("PDFADJUST: fade phải từ 0 đến 100.");
                    return CommandResult.Continue;
                }
                // The final step passes the parsed fade directly, while brightness and contrast
                // come from the fields.
                return ApplyAdjust(ctx, _target, _brightness, _contrast, fade);
        }

        return CommandResult.Continue;
    }

    private void BeginAdjust(CadPdfUnderlay pdf, CommandContext ctx)
    {
        _target = pdf;
        _brightness = pdf.Brightness;
        _contrast = pdf.Contrast;
        _fade = pdf.Fade;
        _step = Step.Brightness;
        RubberBandFrom = null;
        Prompt = FormatBrightnessPrompt(_brightness);
        ctx.Msg($"PDFADJUST — {DescribePdf(pdf)}; nhập brightness/contrast/fade (Enter = giữ nguyên).");
    }

    private CommandResult AdvanceFromBrightness(CommandContext ctx, int brightness)
    {
        _brightness = brightness;
        _step = Step.Contrast;
        // The prompt shows the contrast loaded by BeginAdjust, or the value still held from an
        // earlier step.
        Prompt = FormatContrastPrompt(_contrast);
        return CommandResult.Continue;
    }

    private CommandResult AdvanceFromContrast(CommandContext ctx, int contrast)
    {
        _contrast = contrast;
        _step = Step.Fade;
        Prompt = FormatFadePrompt(_fade);
        return CommandResult.Continue;
    }

    /// <summary>Một PDF underlay được chọn trước lệnh.</summary>
    public static CadPdfUnderlay? GetPreselectedPdf(ProjectDocument doc)
    {
        // Other selected entities that are not PDFs do not block the preselection.
        var selected = doc.SelectedEntities().OfType<CadPdfUnderlay>().ToList();
        return selected.Count == 1 ? selected[0] : null;
    }

    /// <summary>Chọn PDF underlay bằng con trỏ.</summary>
    public static CadPdfUnderlay? TryPickPdf(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // The pick tolerance grows in proportion to Camera.Scale.
        var tol = ctx.Camera.Scale * 8.0;
        var picked = SelectionService.PickEntity(
            ctx.Document,
            point,
            tol,
            ctx.Settings,
            false,
            false,
            false);
        if (picked is null)
            return null;

        if (picked is CadPdfUnderlay pdf)
            return pdf;

        ctx.Msg("PDFADJUST: chọn CadPdfUnderlay.");
        // rejected separates a hit on a wrong entity from no hit at all. Callers in this file
        // discard it.
        rejected = true;
        return null;
    }

    /// <summary>Giá trị Adjust hợp lệ (0..100) cho Brightness/Contrast/Fade.</summary>
    public static bool IsValidAdjustValue(int value) => value is >= 0 and <= 100;

    /// <summary>
    /// Parse giá trị Adjust từ chuỗi nhập.
    /// Giá trị hợp lệ là số nguyên 0..100. Chuỗi rỗng → true, giữ <paramref name="current"/>.
    /// </summary>
    public static bool TryParseAdjustValue(string text, int current, out int value)
    {
        // value starts at current so that empty input returns true with it unchanged. A failed
        // parse overwrites value, but the method returns false in that case.
        value = current;
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return true;

        // Invariant culture is tried first, then the current culture. "150" or "-5" parse but fail
        // the 0..100 range check below.
        if (!int.TryParse(
                trimmed,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out value) &&
            !int.TryParse(trimmed, out value))
        {
            return false;
        }

        return IsValidAdjustValue(value);
    }

    /// <summary>Áp Brightness/Contrast/Fade lên <paramref name="pdf"/> với undo.</summary>
    public static CommandResult ApplyAdjust(
        CommandContext ctx,
        CadPdfUnderlay pdf,
        int brightness,
        int contrast,
        int fade)
    {
        // Checked again here because this is a public entry point that callers can reach without
        // the parsing above.
        if (!IsValidAdjustValue(brightness) ||
            !IsValidAdjustValue(contrast) ||
            !IsValidAdjustValue(fade))
        {
            ctx.Msg("PDFADJUST: brightness/contrast/fade phải từ 0 đến 100.");
            return CommandResult.Continue;
        }

        // The clones are taken before and after the mutation so PushGeometryUndo can restore
        // either state. Both clones must bracket the three assignments.
        var before = pdf.CloneEntity();
        pdf.Brightness = brightness;
        pdf.Contrast = contrast;
        pdf.Fade = fade;
        var after = pdf.CloneEntity();

        ctx.PushGeometryUndo(pdf, before, after, "PDFADJUST");
        ctx.Msg(FormatAdjustMessage(pdf, brightness, contrast, fade));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Chuỗi phản hồi sau khi áp.</summary>
    public static string FormatAdjustMessage(CadPdfUnderlay pdf, int brightness, int contrast, int fade)
    {
        return $"PDFADJUST — {DescribePdf(pdf)}: brightness={brightness}, contrast={contrast}, fade={fade}.";
    }

    public static string FormatBrightnessPrompt(int current) => $"Brightness (0–100) <{current}>:";
    public static string FormatContrastPrompt(int current) => $"Contrast (0–100) <{current}>:";
    public static string FormatFadePrompt(int current) => $"Fade (0–100) <{current}>:";

    /// <summary>
    /// An empty path is shown as "(pdf)". Otherwise only the file name part is shown.
    /// </summary>
    private static string DescribePdf(CadPdfUnderlay pdf) =>
        Path.GetFileName(string.IsNullOrEmpty(pdf.Path) ? "(pdf)" : pdf.Path);
}
