/*
 * Sets a rectangular clip (ClipMin/ClipMax) on one CadPdfUnderlay. Start uses a single preselected
 * PDF, or else waits for a pick. BeginCornerPick then asks for two opposite corners, and the first
 * corner anchors the rubber band. ApplyClip orders the corners into min/max and rejects a
 * rectangle with zero width or height. It then writes both bounds and pushes a before/after clone
 * pair as one undo step.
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
/// <c>PDFCLIP</c> — cắt <see cref="CadPdfUnderlay"/> theo hình chữ nhật phạm vi
/// (<c>ClipMin</c>/<c>ClipMax</c>).
/// </summary>
public sealed class PdfClipCommand : CadCommandBase
{
    public override string Name => "PDFCLIP";

    private enum Phase
    {
        Pick,
        Corner1,
        Corner2
    }

    /// <summary>
    /// _corner1 is only meaningful during Corner2. BeginCornerPick clears it.
    /// </summary>
    private Phase _phase = Phase.Pick;
    private CadPdfUnderlay? _target;
    private Vec2? _corner1;

    public override void Start(CommandContext ctx)
    {
        // Exactly one selected PDF skips the pick phase. Otherwise the user must pick one.
        _target = GetPreselectedPdf(ctx.Document);
        if (_target != null)
        {
            BeginCornerPick(ctx);
            return;
        }

        _phase = Phase.Pick;
        _corner1 = null;
        RubberBandFrom = null;
        Prompt = "Chọn PDF underlay:";
        ctx.Msg("PDFCLIP — cắt PDF underlay theo hình chữ nhật.");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.Pick:
                // A miss or a wrong entity type leaves the phase at Pick, so the user can click
                // again.
                var picked = TryPickPdf(point, ctx, out _);
                if (picked == null)
                    return CommandResult.Continue;

                _target = picked;
                BeginCornerPick(ctx);
                return CommandResult.Continue;

            case Phase.Corner1:
                // Anchoring the rubber band at the first corner gives a preview while the opposite
                // corner is chosen.
                _corner1 = point;
                RubberBandFrom = point;
                _phase = Phase.Corner2;
                Prompt = "Chỉ góc đối diện (clip rect):";
                return CommandResult.Continue;

            case Phase.Corner2:
                // This guard only fails if the phase state and the fields disagree. The command
                // then cancels.
                if (_target == null || _corner1 is not { } corner1)
                    return CommandResult.Cancelled;

                return ApplyClip(ctx, _target, corner1, point);
        }

        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter cancels in every phase. During corner picking it also explains that two corners
        // are needed.
        if (_phase == Phase.Pick)
            return CommandResult.Cancelled;

        ctx.Msg("PDFCLIP: cần hai góc đối diện.");
        return CommandResult.Cancelled;
    }

    private void BeginCornerPick(CommandContext ctx)
    {
        _phase = Phase.Corner1;
        _corner1 = null;
        RubberBandFrom = null;
        Prompt = "Chỉ góc thứ nhất (clip rect):";
        // This relies on _target having been set before the call; both call sites set it.
        ctx.Msg($"PDFCLIP — {Path.GetFileName(_target!.Path)} — chọn hai góc đối diện.");
    }

    /// <summary>Một PDF underlay được chọn trước lệnh.</summary>
    public static CadPdfUnderlay? GetPreselectedPdf(ProjectDocument doc)
    {
        // Two or more selected PDFs give null, so the command does not guess which one to use.
        var selected = doc.SelectedEntities().OfType<CadPdfUnderlay>().ToList();
        return selected.Count == 1 ? selected[0] : null;
    }

    /// <summary>Chọn PDF underlay bằng con trỏ.</summary>
    public static CadPdfUnderlay? TryPickPdf(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // The tolerance scales with Camera.Scale. rejected marks a hit on an entity that is not a
        // PDF.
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

        ctx.Msg("PDFCLIP: chọn CadPdfUnderlay.");
        rejected = true;
        return null;
    }

    /// <summary>Chuẩn hoá hai góc thành hình chữ nhật <c>Min</c>/<c>Max</c> trên mặt phẳng.</summary>
    public static (Vec2 Min, Vec2 Max) NormalizeClipRect(Vec2 a, Vec2 b) =>
        (
            new Vec2(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)),
            new Vec2(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));

    /// <summary>Áp hình chữ nhật clip lên <paramref name="pdf"/> với undo.</summary>
    public static CommandResult ApplyClip(
        CommandContext ctx,
        CadPdfUnderlay pdf,
        Vec2 cornerA,
        Vec2 cornerB)
    {
        var (min, max) = NormalizeClipRect(cornerA, cornerB);
        // Two corners that share an X or a Y produce a zero-area rectangle, which is refused with
        // no change to the PDF.
        if (min.X >= max.X || min.Y >= max.Y)
        {
            ctx.Msg("PDFCLIP: vùng clip quá nhỏ.");
            return CommandResult.Cancelled;
        }

        // The clones around the two assignments let PushGeometryUndo restore the previous clip
        // bounds.
        var before = pdf.CloneEntity();
        pdf.ClipMin = min;
        pdf.ClipMax = max;
        var after = pdf.CloneEntity();
        ctx.PushGeometryUndo(pdf, before, after, "PDFCLIP");

        var width = max.X - min.X;
        var height = max.Y - min.Y;
        ctx.Msg(
            $"PDFCLIP — {Path.GetFileName(pdf.Path)}: clip {FormatCoord(min)} → {FormatCoord(max)} " +
            $"({FormatSize(width)}×{FormatSize(height)}).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// At most three decimals in invariant culture, so 2.50001 prints as "2.5".
    /// </summary>
    private static string FormatCoord(Vec2 v) =>
        $"({v.X.ToString("0.###", CultureInfo.InvariantCulture)},{v.Y.ToString("0.###", CultureInfo.InvariantCulture)})";

    private static string FormatSize(double v) =>
        v.ToString("0.###", CultureInfo.InvariantCulture);
}
