/*
 * Lets the user set a rectangular clip on one CadXref. Start takes a single pre-selected xref;
 * failing that, OnPoint picks one by a hit test, and two further points then give opposite
 * corners. _step, _target and _clipCorner1 carry this state between calls, and a corner is only
 * recorded once a target exists. ApplyClip orders the corners, rejects a rectangle with no area,
 * writes ClipMin and ClipMax, records an undo entry and reports the result. Enter at any step
 * cancels.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>XCLIP — xref clipping (requires selected CadXref or prompts for one).</summary>
public sealed class XClipCommand : CadCommandBase
{
    public override string Name => "XCLIP";

    /// <summary>
    /// Pick waits for an xref hit; ClipRect collects the two corners for _target.
    /// </summary>
    private enum Step { Pick, ClipRect }

    private Step _step;
    private CadXref? _target;
    /// <summary>
    /// First corner while the second is awaited; null means the next point becomes the first
    /// corner.
    /// </summary>
    private Vec2? _clipCorner1;

    public override void Start(CommandContext ctx)
    {
        // Skips the Pick step when the selection already holds exactly one xref.
        _target = GetPreselectedXref(ctx.Document);
        if (_target != null)
        {
            _step = Step.ClipRect;
            _clipCorner1 = null;
            RubberBandFrom = null;
            Prompt = "Chỉ góc thứ nhất (clip rect):";
            ctx.Msg("XCLIP — " + DescribeXref(_target) + "; chọn hai góc clip rect.");
            return;
        }

        // Every field is reset here, so this path always begins at Pick with no corner or rubber
        // band left over.
        _step = Step.Pick;
        _target = null;
        _clipCorner1 = null;
        RubberBandFrom = null;
        Prompt = "Chọn xref:";
        ctx.Msg("XCLIP — cắt khung xref theo hình chữ nhật (khung cắt được lưu vào xref; vùng vẽ có thể vẫn hiện trọn xref).");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step == Step.Pick)
        {
            // A miss or a non-xref hit returns null and the step stays Pick; the rejected flag is
            // discarded because TryPickXref has already printed its message.
            var xref = TryPickXref(point, ctx, out _);
            if (xref == null)
                return CommandResult.Continue;

            _target = xref;
            _step = Step.ClipRect;
            _clipCorner1 = null;
            RubberBandFrom = null;
            Prompt = "Chỉ góc thứ nhất (clip rect):";
            ctx.Msg("XCLIP — " + DescribeXref(xref) + "; chọn hai góc clip rect.");
            return CommandResult.Continue;
        }

        if (_step == Step.ClipRect && _target != null)
        {
            if (_clipCorner1 == null)
            {
                _clipCorner1 = point;
                // Anchors the rubber band at the first corner so the rectangle previews while the
                // second corner is chosen.
                RubberBandFrom = point;
                Prompt = "Chỉ góc đối diện (clip rect):";
                return CommandResult.Continue;
            }

            // If the rectangle is rejected, _clipCorner1 is kept, so the next point is tried again
            // against the same first corner.
            return ApplyClip(ctx, _target, _clipCorner1.Value, point);
        }

        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Every branch returns Cancelled; Enter never completes the clip.
        if (_step == Step.Pick)
        {
            ctx.Msg("XCLIP: cần chọn CadXref.");
            return CommandResult.Cancelled;
        }

        if (_step == Step.ClipRect)
        {
            ctx.Msg(_clipCorner1 == null ? "XCLIP: cần hai góc clip rect." : "XCLIP: cần hai góc clip rect.");
            return CommandResult.Cancelled;
        }

        ctx.Msg("XCLIP: cần hai góc clip rect.");
        return CommandResult.Cancelled;
    }

    public static CadXref? GetPreselectedXref(Document.ProjectDocument doc)
    {
        // OfType ignores non-xref entities, so one xref among other selected items still counts;
        // zero xrefs, or two or more, give null.
        var selected = doc.SelectedEntities().OfType<CadXref>().ToList();
        return selected.Count == 1 ? selected[0] : null;
    }

    public static CadXref? TryPickXref(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // Pick tolerance scales with the camera: a Scale of 0.5 gives 4.
        var tol = ctx.Camera.Scale * 8;
        var hit = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings, false);
        if (hit == null)
            return null;

        if (hit is CadXref xref)
            return xref;

        ctx.Msg("XCLIP: chọn CadXref.");
        // Set only when something was hit that is not an xref; a plain miss leaves it false and
        // prints nothing.
        rejected = true;
        return null;
    }

    /// <summary>
    /// Orders each axis so either diagonal works: a=(5,1), b=(2,4) gives Min (2,1) and Max (5,4).
    /// </summary>
    public static (Vec2 Min, Vec2 Max) NormalizeClipRect(Vec2 a, Vec2 b) =>
        (new Vec2(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)), new Vec2(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));

    /// <summary>
    /// Both width and height must reach minSize; two clicks on the same point give 0 by 0 and fail.
    /// </summary>
    public static bool IsValidClipRect(Vec2 min, Vec2 max, double minSize = 1e-6) =>
        (max.X - min.X) >= minSize && (max.Y - min.Y) >= minSize;

    public static CommandResult ApplyClip(CommandContext ctx, CadXref xref, Vec2 cornerA, Vec2 cornerB)
    {
        var (clipMin, clipMax) = NormalizeClipRect(cornerA, cornerB);
        if (!IsValidClipRect(clipMin, clipMax))
        {
            ctx.Msg("XCLIP: clip rect phải có diện tích dương.");
            return CommandResult.Continue;
        }

        // CloneEntity is called once before and once after the clip fields are assigned, and both
        // results go to PushGeometryUndo under the label XCLIP.
        var before = xref.CloneEntity();
        xref.ClipMin = clipMin;
        xref.ClipMax = clipMax;
        var after = xref.CloneEntity();

        ctx.PushGeometryUndo(xref, before, after, "XCLIP");
        ctx.Msg(FormatClipMessage(xref, clipMin, clipMax));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static string FormatClipMessage(CadXref xref, Vec2 clipMin, Vec2 clipMax) =>
        $"XCLIP — {DescribeXref(xref)}: ({FormatCoord(clipMin.X)},{FormatCoord(clipMin.Y)})–({FormatCoord(clipMax.X)},{FormatCoord(clipMax.Y)}).";

    /// <summary>
    /// Up to three decimals in invariant culture: 12.34567 prints as 12.346 and 3 prints as 3.
    /// </summary>
    private static string FormatCoord(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// An empty or null Path shows as (xref); otherwise only the file-name part is shown.
    /// </summary>
    private static string DescribeXref(CadXref xref) =>
        Path.GetFileName(string.IsNullOrEmpty(xref.Path) ? "(xref)" : xref.Path);
}
