using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>Reference to an external raster image. Image bytes are not stored in the document.</summary>
public sealed class CadImageReference : Entity
{
    public const double DefaultWidthMm = 1000;
    public const double DefaultHeightMm = 1000;
    public const int DefaultBrightness = 50;
    public const int DefaultContrast = 50;
    public const int DefaultFade = 0;

    /// <summary>Network or local path to the image file.</summary>
    public string Path { get; set; } = "";

    /// <summary>Bottom-left corner of the unclipped image rectangle in world space.</summary>
    public Vec2 Insertion { get; set; }

    /// <summary>Uniform scale factor. <c>1.0</c> means Width x Height are used as-is.</summary>
    public double Scale { get; set; } = 1.0;

    public double Width { get; set; } = DefaultWidthMm;
    public double Height { get; set; } = DefaultHeightMm;

    /// <summary>True when the raster file has been loaded.</summary>
    public bool IsLoaded { get; set; }

    /// <summary>Optional visible rectangle min corner. Null means no clip.</summary>
    public Vec2? ClipMin { get; set; }

    /// <summary>Optional visible rectangle max corner. Null means no clip.</summary>
    public Vec2? ClipMax { get; set; }

    public int Brightness { get; set; } = DefaultBrightness;
    public int Contrast { get; set; } = DefaultContrast;
    public int Fade { get; set; } = DefaultFade;
    public double PixelWidth { get; set; }
    public double PixelHeight { get; set; }

    /// <summary>
    /// A clip needs both corners. One corner alone counts as no clip.
    /// </summary>
    public bool HasClip => ClipMin.HasValue && ClipMax.HasValue;
    /// <summary>
    /// The effective size is the stored size times Scale. Width 1000 at Scale 0.5 gives 500 mm.
    /// </summary>
    public double EffectiveWidth => Width * Scale;
    public double EffectiveHeight => Height * Scale;
    public Vec2 CornerMax => Insertion + new Vec2(EffectiveWidth, EffectiveHeight);

    public bool TryGetVisibleRect(out Vec2 min, out Vec2 max)
        => RectClip.TryVisibleFrame(Insertion, EffectiveWidth, EffectiveHeight, ClipMin, ClipMax, out min, out max);

    /// <summary>Resolves relative xref path against the open document file.</summary>
    public string ResolvedPath(string? documentFilePath) => CadXref.ResolvePath(Path, documentFilePath);

    /// <summary>True when the resolved path points to an existing file on disk.</summary>
    public bool TryCheckExists(string? documentFilePath, out string resolvedPath)
    {
        // resolvedPath is filled even when the file is missing, so callers can show the path that
        // was tried.
        resolvedPath = ResolvedPath(documentFilePath);
        return System.IO.File.Exists(resolvedPath);
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        // With no visible rectangle the insertion point is the only snap point.
        if (!TryGetVisibleRect(out Vec2 min, out Vec2 max))
        {
            yield return Insertion;
            yield break;
        }

        // Corners run min, lower-right, max, upper-left, then the centre. For min (0,0) and max
        // (500,300) the centre is (250,150).
        yield return min;
        yield return new Vec2(max.X, min.Y);
        yield return max;
        yield return new Vec2(min.X, max.Y);
        yield return new Vec2((min.X + max.X) * 0.5, (min.Y + max.Y) * 0.5);
    }

    /// <summary>
    /// Hit testing fails whenever there is no visible rectangle, and window selection below does
    /// the same.
    /// </summary>
    public override bool HitTest(Vec2 world, double tol)
        => TryGetVisibleRect(out Vec2 min, out Vec2 max) && RectClip.Contains(min, max, world, tol);

    public override bool IntersectsRect(Vec2 min, Vec2 max)
        => TryGetVisibleRect(out Vec2 imageMin, out Vec2 imageMax) && RectClip.Intersects(imageMin, imageMax, min, max);

    /// <summary>
    /// Only the insertion point is mapped. Scale, Width, Height and the clip corners stay as they
    /// are.
    /// </summary>
    public override void Transform(Func<Vec2, Vec2> map)
        => Insertion = map(Insertion);

    protected override Entity CloneCore()
    {
        // Every field is copied. A new property must be added here and in ApplyGeometryFrom.
        CadImageReference c = new();
        CopyBaseFieldsTo(c);
        c.Path = Path;
        c.Insertion = Insertion;
        c.Scale = Scale;
        c.Width = Width;
        c.Height = Height;
        c.IsLoaded = IsLoaded;
        c.ClipMin = ClipMin;
        c.ClipMax = ClipMax;
        c.Brightness = Brightness;
        c.Contrast = Contrast;
        c.Fade = Fade;
        c.PixelWidth = PixelWidth;
        c.PixelHeight = PixelHeight;
        return c;
    }

    public override void ApplyGeometryFrom(Entity source)
    {
        base.ApplyGeometryFrom(source);
        // A source of another type gets only the base fields applied.
        if (source is not CadImageReference img)
            return;
        Path = img.Path;
        Insertion = img.Insertion;
        Scale = img.Scale;
        Width = img.Width;
        Height = img.Height;
        IsLoaded = img.IsLoaded;
        ClipMin = img.ClipMin;
        ClipMax = img.ClipMax;
        Brightness = img.Brightness;
        Contrast = img.Contrast;
        Fade = img.Fade;
        PixelWidth = img.PixelWidth;
        PixelHeight = img.PixelHeight;
    }
}
