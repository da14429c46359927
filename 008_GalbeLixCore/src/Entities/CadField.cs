/*
 * Places a text value that FieldEvaluator derives from the project document and a caller-supplied
 * local time. CachedText keeps the last evaluated value: DisplayText prefers it, and Refresh
 * re-evaluates and stores the result. RefreshRevision increases only when a refresh changes the
 * text. The geometry is just Position, with Height used as the pick radius.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>Field: gia tri dong (ngay, ten file...) tinh tu tai lieu, co the refresh.</summary>
public sealed class CadField : Entity
{
    public Vec2 Position { get; set; }
    public FieldKind Kind { get; set; }
    public double Height { get; set; } = 250;
    public TextJustify Justify { get; set; }
    /// <summary>Ban hien thi da luu (null: tinh lai khi hien thi).</summary>
    public string? CachedText { get; set; }

    /// <summary>
    /// Copied by cloning and by ApplyGeometryFrom, so copies start from the same revision number.
    /// </summary>
    public int RefreshRevision { get; set; }

    /// <summary>
    /// While a cached value exists, doc and localNow are ignored until the next Refresh.
    /// </summary>
    public string DisplayText(ProjectDocument doc, DateTime localNow) =>
        CachedText ?? FieldEvaluator.Evaluate(doc, Kind, localNow);

    /// <summary>Tinh lai gia tri – tra true neu noi dung doi.</summary>
    public bool Refresh(ProjectDocument doc, DateTime localNow)
    {
        var next = FieldEvaluator.Evaluate(doc, Kind, localNow);
        var old = CachedText;
        CachedText = next;
        // For example, going from null to "A" increases the revision and returns true; an
        // identical string leaves the revision alone and returns false.
        if (old != next)
            RefreshRevision++;
        return old != next;
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        yield return Position;
    }

    public override bool HitTest(Vec2 world, double tol)
    {
        // The pick radius is the larger of tol and Height, e.g. 250 with tol 5, measured from
        // Position only, regardless of text extent or Justify.
        if (Vec2.Distance(world, Position) <= Math.Max(tol, Height))
            return true;
        return false;
    }

    public override void Transform(Func<Vec2, Vec2> map)
    {
        // Only Position is mapped; Height is not scaled.
        Position = map(Position);
    }

    protected override Entity CloneCore()
    {
        var copy = new CadField();
        CopyBaseFieldsTo(copy);
        copy.Position = Position;
        copy.Kind = Kind;
        copy.Height = Height;
        copy.Justify = Justify;
        copy.CachedText = CachedText;
        copy.RefreshRevision = RefreshRevision;
        return copy;
    }

    public override void ApplyGeometryFrom(Entity source)
    {
        base.ApplyGeometryFrom(source);
        if (source is CadField f)
        {
            Position = f.Position;
            Kind = f.Kind;
            Height = f.Height;
            Justify = f.Justify;
            CachedText = f.CachedText;
            RefreshRevision = f.RefreshRevision;
        }
    }
}
