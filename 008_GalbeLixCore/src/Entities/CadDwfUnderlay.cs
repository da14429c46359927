/*
 * Places a referenced DWF/DWG sheet as a background frame. The frame is a fixed A4 rectangle
 * scaled by Scale and anchored at Insertion, and it can be cut down by two optional clip corners.
 * Snapping, picking and box selection all go through TryGetVisibleRect, which hands the frame and
 * clip to RectClip. Path lookup is delegated to CadXref.ResolvePath, using the owning document's
 * file path.
 */
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>Tham chieu ban ve CAD cu (DWF/DWG) lam nen.</summary>
public sealed class CadDwfUnderlay : Entity
{
    /// <summary>Tro tuyet doi hoac tuong doi (resolve theo file chu).</summary>
    public string Path { get; set; } = "";

    /// <summary>Goc trai-duoi cua khung hien thi (mm, mat phang).</summary>
    public Vec2 Insertion { get; set; }

    /// <summary>
    /// Multiplies the A4 default size, e.g. Scale 2 gives a 420 x 594 mm frame through
    /// EffectiveWidth and EffectiveHeight.
    /// </summary>
    public double Scale { get; set; } = 1.0;

    public int? Page { get; set; }

    /// <summary>Khung cat XREF (CLIP/XCLIPFRAME): goc tu (mm).</summary>
    public Vec2? ClipMin { get; set; }

    /// <summary>Khung cat XREF: goc den (mm).</summary>
    public Vec2? ClipMax { get; set; }

    /// <summary>
    /// A clip counts only when both corners are set; a single corner on its own reports false here.
    /// </summary>
    public bool HasClip => ClipMin.HasValue && ClipMax.HasValue;

    // Kich thuoc nen: A4 1:1 truoc khi scale.
    public const double DefaultWidthMm = 210.0;
    public const double DefaultHeightMm = 297.0;

    /// <summary>
    /// For example, Scale 0.5 gives 105 x 148.5 mm.
    /// </summary>
    public double EffectiveWidth => DefaultWidthMm * Scale;
    public double EffectiveHeight => DefaultHeightMm * Scale;

    /// <summary>Khung hien thi da xet XCLIP (vung nen con nhin thay).</summary>
    public bool TryGetVisibleRect(out Vec2 min, out Vec2 max) =>
        RectClip.TryVisibleFrame(Insertion, EffectiveWidth, EffectiveHeight, ClipMin, ClipMax, out min,
            out max);

    public static string? ResolvePath(string? path, string? documentFilePath) =>
        CadXref.ResolvePath(path, documentFilePath);

    public string? ResolvedPath(string? documentFilePath) =>
        ResolvePath(Path, documentFilePath);

    public bool TryCheckExists(string? documentFilePath, out string? resolvedPath)
    {
        // resolvedPath is set even when the file is missing, so callers can still show the path
        // that was tried; File.Exists returns false rather than throwing.
        resolvedPath = ResolvedPath(documentFilePath);
        return resolvedPath != null && File.Exists(resolvedPath);
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        if (!TryGetVisibleRect(out var min, out var max))
        {
            // When no visible frame can be computed, the insertion point is the only snap point.
            yield return Insertion;
            yield break;
        }

        // Corners in order: min, then +X, then max, then +Y, walking around the visible frame.
        yield return new Vec2(min.X, min.Y);
        yield return new Vec2(max.X, min.Y);
        yield return new Vec2(max.X, max.Y);
        yield return new Vec2(min.X, max.Y);
    }

    /// <summary>
    /// Fails whenever there is no visible frame, so an underlay that is entirely clipped away
    /// cannot be picked.
    /// </summary>
    public override bool HitTest(Vec2 world, double tol) =>
        TryGetVisibleRect(out var min, out var max) &&
        RectClip.Contains(min, max, world, tol);

    public override bool IntersectsRect(Vec2 min, Vec2 max) =>
        TryGetVisibleRect(out var bMin, out var bMax) &&
        RectClip.Intersects(bMin, bMax, min, max);

    /// <summary>
    /// Only Insertion goes through map; Scale, ClipMin and ClipMax are left as they are, so the
    /// frame keeps its size and stays axis-aligned.
    /// </summary>
    public override void Transform(Func<Vec2, Vec2> map) => Insertion = map(Insertion);

    protected override Entity CloneCore()
    {
        var copy = new CadDwfUnderlay();
        CopyBaseFieldsTo(copy);
        copy.Path = Path;
        copy.Insertion = Insertion;
        copy.Scale = Scale;
        copy.Page = Page;
        copy.ClipMin = ClipMin;
        copy.ClipMax = ClipMax;
        return copy;
    }

    public override void ApplyGeometryFrom(Entity source)
    {
        // Common fields come from the base class; the underlay fields are copied only when the
        // source is also an underlay, and otherwise stay untouched.
        base.ApplyGeometryFrom(source);
        if (source is CadDwfUnderlay u)
        {
            Path = u.Path;
            Insertion = u.Insertion;
            Scale = u.Scale;
            Page = u.Page;
            ClipMin = u.ClipMin;
            ClipMax = u.ClipMax;
        }
    }
}
