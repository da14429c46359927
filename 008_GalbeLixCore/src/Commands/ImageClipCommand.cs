/*
 * Picks one raster image reference and stores a rectangular clip region on it from two clicked
 * corners. The command moves from Pick to ClipRect, skipping Pick when exactly one image is
 * preselected. The first corner is kept and anchors the rubber band, and the second corner goes to
 * ApplyClip. ApplyClip orders the corners into Min and Max, rejects a rectangle with no area, and
 * writes ClipMin and ClipMax between two clones pushed as one undo step. Enter cancels at either
 * step.
 */
using System.Globalization;
using System.IO;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>IMAGECLIP — cắt khung ảnh raster theo hình chữ nhật (Min/Max trong
/// đúng tọa độ tài liệu của ảnh). Khung cắt lưu vào ảnh; vùng vẽ có thể vẫn hiện
/// trọn ảnh.</summary>
public sealed class ImageClipCommand : CadCommandBase
{
    private enum Step
    {
        Pick,
        ClipRect,
    }

    private Step _step = Step.Pick;
    private CadImageReference? _target;
    /// <summary>
    /// First corner of the clip rectangle; null means the next point in ClipRect is taken as the
    /// first corner.
    /// </summary>
    private Vec2? _clipCorner1;

    public override string Name => "IMAGECLIP";

    public override void Start(CommandContext ctx)
    {
        _target = GetPreselectedImage(ctx.Document);
        if (_target is not null)
        {
            _step = Step.ClipRect;
            _clipCorner1 = null;
            RubberBandFrom = null;
            Prompt = "Chỉ góc thứ nhất (clip rect):";
            ctx.Msg($"IMAGECLIP — {DescribeImage(_target)}; chọn hai góc clip rect.");
            return;
        }

        _step = Step.Pick;
        _target = null;
        _clipCorner1 = null;
        RubberBandFrom = null;
        Prompt = "Chọn image reference:";
        ctx.Msg("IMAGECLIP — cắt khung ảnh raster theo hình chữ nhật (khung cắt được lưu vào ảnh; vùng vẽ có thể vẫn hiện trọn ảnh).");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Pick:
            {
                var image = TryPickImage(point, ctx, out _);
                if (image is null)
                    return CommandResult.Continue;

                _target = image;
                _step = Step.ClipRect;
                _clipCorner1 = null;
                RubberBandFrom = null;
                Prompt = "Chỉ góc thứ nhất (clip rect):";
                ctx.Msg($"IMAGECLIP — {DescribeImage(image)}; chọn hai góc clip rect.");
                return CommandResult.Continue;
            }

            // The when guard sends ClipRect points to the default branch if no target is set.
            case Step.ClipRect when _target is not null:
                if (_clipCorner1 is null)
                {
                    _clipCorner1 = point;
                    // The rubber band is anchored at the first corner while the second corner is
                    // being picked.
                    RubberBandFrom = point;
                    Prompt = "Chỉ góc đối diện (clip rect):";
                    return CommandResult.Continue;
                }

                // If ApplyClip rejects the rectangle, it returns Continue and _clipCorner1 stays
                // set, so the next click is paired with the same first corner.
                return ApplyClip(ctx, _target, _clipCorner1.Value, point);

            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Pick:
                ctx.Msg("IMAGECLIP: cần chọn CadImageReference.");
                return CommandResult.Cancelled;

            default:
                // Enter cancels whether or not the first corner has been chosen, and no clip is
                // written.
                ctx.Msg("IMAGECLIP: cần hai góc clip rect.");
                return CommandResult.Cancelled;
        }
    }

    /// <summary>Exactly one selected image reference counts as pre-selection.</summary>
    public static CadImageReference? GetPreselectedImage(ProjectDocument doc)
    {
        var picked = doc.SelectedEntities().OfType<CadImageReference>().ToList();
        return picked.Count == 1 ? picked[0] : null;
    }

    /// <summary>Pick a viewport entity; only an image reference advances.</summary>
    public static CadImageReference? TryPickImage(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // Same tolerance rule as in ImageAdjustCommand: eight times Camera.Scale.
        var pickTol = ctx.Camera.Scale * 8.0;
        var hit = SelectionService.PickEntity(ctx.Document, point, pickTol, ctx.Settings);
        if (hit is null)
            return null;

        if (hit is CadImageReference image)
            return image;

        ctx.Msg("IMAGECLIP: chọn CadImageReference.");
        rejected = true;
        return null;
    }

    /// <summary>Sắp Min/Max để Min.X ≤ Max.X và Min.Y ≤ Max.Y trong cùng hệ
    /// tọa độ tài liệu của ảnh.</summary>
    public static (Vec2 Min, Vec2 Max) NormalizeClipRect(Vec2 a, Vec2 b)
    {
        // Corners (10,2) and (4,8) give Min (4,2) and Max (10,8), so the corners can be clicked in
        // either diagonal order.
        var minX = System.Math.Min(a.X, b.X);
        var maxX = System.Math.Max(a.X, b.X);
        var minY = System.Math.Min(a.Y, b.Y);
        var maxY = System.Math.Max(a.Y, b.Y);
        return (new Vec2(minX, minY), new Vec2(maxX, maxY));
    }

    /// <summary>
    /// Both sides must reach minSize. Corners (0,0) and (5,0) give a height of 0 and fail.
    /// </summary>
    public static bool IsValidClipRect(Vec2 min, Vec2 max, double minSize = 1e-6) =>
        max.X - min.X >= minSize && max.Y - min.Y >= minSize;

    public static CommandResult ApplyClip(CommandContext ctx, CadImageReference image, Vec2 cornerA, Vec2 cornerB)
    {
        var (min, max) = NormalizeClipRect(cornerA, cornerB);
        if (!IsValidClipRect(min, max))
        {
            ctx.Msg("IMAGECLIP: clip rect phải có diện tích dương.");
            return CommandResult.Continue;
        }

        // The two clones bracket the assignments, so one undo entry restores the clip values the
        // image had before.
        var before = image.CloneEntity();
        image.ClipMin = min;
        image.ClipMax = max;
        var after = image.CloneEntity();

        ctx.PushGeometryUndo(image, before, after, "IMAGECLIP");

        ctx.Msg(FormatClipMessage(image, min, max));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static string FormatClipMessage(CadImageReference image, Vec2 clipMin, Vec2 clipMax) =>
        $"IMAGECLIP — {DescribeImage(image)}: ({FormatCoord(clipMin.X)},{FormatCoord(clipMin.Y)})–({FormatCoord(clipMax.X)},{FormatCoord(clipMax.Y)}).";

    private static string DescribeImage(CadImageReference image) =>
        Path.GetFileName(string.IsNullOrEmpty(image.Path) ? "(image)" : image.Path);

    /// <summary>
    /// Prints up to three decimals with invariant formatting: 1.23456 prints as 1.235 and 2.0 as 2.
    /// </summary>
    private static string FormatCoord(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);
}
