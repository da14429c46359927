using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>Tham chieu ban ve DGN lam nen (nhu <see cref="CadDwfUnderlay"/>, khong co trang).</summary>
public sealed class CadDgnUnderlay : Entity
{
    /// <summary>Tro tuyet doi hoac tuong doi (resolve theo file chu).</summary>
    public string Path { get; set; } = "";

    /// <summary>Goc trai-duoi cua khung hien thi (mm, mat phang).</summary>
    public Vec2 Insertion { get; set; }

    public double Scale { get; set; } = 1.0;

    /// <summary>Khung cat (DGNCLIP): goc tu / goc den (mm).</summary>
    public Vec2? ClipMin { get; set; }
    public Vec2? ClipMax { get; set; }

    public bool HasClip => ClipMin.HasValue && ClipMax.HasValue;

    // Kich thuoc nen: A4 1:1 truoc khi scale.
    public const double DefaultWidthMm = 210.0;
    public const double DefaultHeightMm = 297.0;

    public double EffectiveWidth => DefaultWidthMm * Scale;
    public double EffectiveHeight => DefaultHeightMm * Scale;

    /// <summary>Khung hien thi da xet DGNCLIP.</summary>
    public bool TryGetVisibleRect(out Vec2 min, out Vec2 max) =>
        RectClip.TryVisibleFrame(Insertion, EffectiveWidth, EffectiveHeight, ClipMin, ClipMax, out min, out max);

    public static string ResolvePath(string? path, string? documentFilePath) =>
        CadXref.ResolvePath(path, documentFilePath);

    public string ResolvedPath(string? documentFilePath) => ResolvePath(Path, documentFilePath);

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        if (!TryGetVisibleRect(out var min, out var max))
        {
            yield return Insertion;
            yield break;
        }
        yield return min;
        yield return new Vec2(max.X, min.Y);
        yield return max;
        yield return new Vec2(min.X, max.Y);
    }

    public override bool HitTest(Vec2 world, double tol) =>
        TryGetVisibleRect(out var min, out var max) && RectClip.Contains(min, max, world, tol);

    public override bool IntersectsRect(Vec2 min, Vec2 max) =>
        TryGetVisibleRect(out var bMin, out var bMax) && RectClip.Intersects(bMin, bMax, min, max);

    /// <summary>Chi diem chen di theo phep bien doi (nhu DWF): khung khong xoay, khong co gian.</summary>
    public override void Transform(Func<Vec2, Vec2> map) => Insertion = map(Insertion);

    protected override Entity CloneCore()
    {
        var copy = new CadDgnUnderlay();
        CopyBaseFieldsTo(copy);
        copy.Path = Path;
        copy.Insertion = Insertion;
        copy.Scale = Scale;
        copy.ClipMin = ClipMin;
        copy.ClipMax = ClipMax;
        return copy;
    }

    public override void ApplyGeometryFrom(Entity source)
    {
        base.ApplyGeometryFrom(source);
        if (source is CadDgnUnderlay u)
        {
            Path = u.Path;
            Insertion = u.Insertion;
            Scale = u.Scale;
            ClipMin = u.ClipMin;
            ClipMax = u.ClipMax;
        }
    }
}
