/*
 * Places a PDF page in the drawing as a rectangle anchored at Insertion, sized as the fixed
 * default page size times Scale and optionally cut down to a clip window. Snapping, hit testing
 * and rectangle intersection all go through TryGetVisibleRect. When no visible rectangle can be
 * formed, the underlay offers only its insertion point for snapping and cannot be picked. The
 * stored path is resolved against the drawing's own file by the same rule used for xrefs.
 */
namespace GalbeLix.Core.Entities;

using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

public sealed class CadPdfUnderlay : Entity
{
    public const double DefaultWidthMm = 210.0;
    public const double DefaultHeightMm = 297.0;
    public const int DefaultBrightness = 50;
    public const int DefaultContrast = 50;
    public const int DefaultFade = 0;

    public string Path { get; set; } = "";
    public Vec2 Insertion { get; set; }
    public double Scale { get; set; } = 1.0;
    public int? Page { get; set; }
    public Vec2? ClipMin { get; set; }
    public Vec2? ClipMax { get; set; }
    public int Brightness { get; set; } = DefaultBrightness;
    public int Contrast { get; set; } = DefaultContrast;
    public int Fade { get; set; } = DefaultFade;

    /// <summary>
    /// Clipping applies only when both corners are set; a single corner alone counts as no clip.
    /// </summary>
    public bool HasClip => ClipMin.HasValue && ClipMax.HasValue;

    /// <summary>
    /// The page size does not depend on the PDF itself; for example, Scale 2 gives 420 by 594.
    /// </summary>
    public double EffectiveWidth => DefaultWidthMm * Scale;
    public double EffectiveHeight => DefaultHeightMm * Scale;

    public bool TryGetVisibleRect(out Vec2 min, out Vec2 max)
    {
        return RectClip.TryVisibleFrame(Insertion, EffectiveWidth, EffectiveHeight, ClipMin, ClipMax, out min, out max);
    }

    public static string ResolvePath(string path, string? documentFilePath) =>
        CadXref.ResolvePath(path, documentFilePath);

    public string ResolvedPath(string? documentFilePath) =>
        ResolvePath(Path, documentFilePath);

    public bool TryCheckExists(string? documentFilePath, out string resolvedPath)
    {
        resolvedPath = ResolvedPath(documentFilePath);
        // resolvedPath is set even when the file is missing, so callers can report which location
        // was tried.
        return File.Exists(resolvedPath);
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        if (!TryGetVisibleRect(out var min, out var max))
        {
            yield return Insertion;
            yield break;
        }
        yield return min;
        // The corners are returned in order around the rectangle, starting at min.
        yield return new Vec2(max.X, min.Y);
        yield return max;
        yield return new Vec2(min.X, max.Y);
    }

    public override bool HitTest(Vec2 world, double tol)
    {
        return TryGetVisibleRect(out var min, out var max) && RectClip.Contains(min, max, world, tol);
    }

    public override bool IntersectsRect(Vec2 min, Vec2 max)
    {
        return TryGetVisibleRect(out var visibleMin, out var visibleMax)
               && RectClip.Intersects(visibleMin, visibleMax, min, max);
    }

    public override void Transform(Func<Vec2, Vec2> map)
    {
        // Only the insertion point goes through map; Scale and the clip corners keep their values.
        Insertion = map(Insertion);
    }

    protected override Entity CloneCore()
    {
        var clone = new CadPdfUnderlay();
        CopyBaseFieldsTo(clone);
        clone.Path = Path;
        clone.Insertion = Insertion;
        clone.Scale = Scale;
        clone.Page = Page;
        clone.ClipMin = ClipMin;
        clone.ClipMax = ClipMax;
        clone.Brightness = Brightness;
        clone.Contrast = Contrast;
        clone.Fade = Fade;
        return clone;
    }

    public override void ApplyGeometryFrom(Entity source)
    {
        base.ApplyGeometryFrom(source);
        // The display settings and the page number are copied along with the geometry.
        if (source is CadPdfUnderlay underlay)
        {
            Path = underlay.Path;
            Insertion = underlay.Insertion;
            Scale = underlay.Scale;
            Page = underlay.Page;
            ClipMin = underlay.ClipMin;
            ClipMax = underlay.ClipMax;
            Brightness = underlay.Brightness;
            Contrast = underlay.Contrast;
            Fade = underlay.Fade;
        }
    }
}
