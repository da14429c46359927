using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AUTOCONSTRAIN — heuristically infers geometric constraints already present
/// in the model (parallel lines, perpendicular lines, coincident endpoints)
/// over the selection (or the whole drawing when nothing is selected) and
/// records them in the shared <see cref="Document.ConstraintLibrary"/>.
/// The geometry is already in the correct final placement: this command only
/// records the relationship.
/// </summary>
public sealed class AutoConstrainCommand : CadCommandBase
{
    /// <summary>Angle tolerance (degrees) to treat two lines as parallel.</summary>
    public const double AngleToleranceDeg = 1.0;

    /// <summary>Distance tolerance (mm) to treat two endpoints as coincident.</summary>
    public const double PointToleranceMm = 1.0;

    public override string Name => "AUTOCONSTRAIN";

    public override void Start(CommandContext ctx)
    {
        Prompt = "Chọn đối tượng rồi Enter (Enter ngay = cả bản vẽ):";
        ctx.Msg("AUTOCONSTRAIN — tự dò quan hệ có sẵn giữa các đối tượng");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // The pick tolerance is eight screen units converted to drawing units through the camera
        // scale, so picking feels the same at any zoom.
        double tol = ctx.Camera.Scale * 8;
        var hit = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings);
        if (hit != null)
        {
            hit.IsSelected = true;
            ctx.Redraw();
        }
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        var targets = ctx.Document.SelectedEntities().ToList();
        if (targets.Count == 0)
            targets = ctx.Document.ActiveEntities.ToList();

        // Detection runs before anything is added to the store, so an empty result leaves the
        // document and the undo stack untouched.
        var found = Detect(targets);
        if (found.Count == 0)
        {
            ctx.Msg("AUTOCONSTRAIN: không tìm thấy quan hệ nào đủ gần để ghi nhận.");
            return CommandResult.Completed;
        }

        var store = ctx.Document.Constraints;
        foreach (var c in found) store.Add(c);

        // Undo removes by Id rather than by reference, so it still matches the recorded
        // constraints if the store holds copies; redo re-adds the same instances with the same
        // Ids.
        ctx.Undo.Push(new Undo.LambdaUndo("AUTOCONSTRAIN",
            () =>
                {
                    store.Geometric.RemoveAll(c => found.Any(f => f.Id == c.Id));
                },
            () =>
                {
                    foreach (var c in found)
                        store.Add(c);
                }));

        ctx.Msg($"AUTOCONSTRAIN: ghi nhận {found.Count} ràng buộc.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Pure detection used by <see cref="OnEnter"/>: walks every
    /// pair of eligible line-like entities and emits a constraint when two
    /// segments are parallel (<see cref="GeometricConstraintKind.Parallel"/>),
    /// mutually perpendicular (<see cref="GeometricConstraintKind.Perpendicular"/>),
    /// or share an almost-identical endpoint
    /// (<see cref="GeometricConstraintKind.Coincident"/>).
    /// </summary>
    public static List<GeometricConstraint> Detect(IReadOnlyList<Entity> entities)
    {
        var found = new List<GeometricConstraint>();
        var lines = entities.OfType<CadLine>().ToList();

        // Starting j at i + 1 visits each unordered pair once, so n lines give n(n-1)/2 pairs, for
        // example 45 pairs for 10 lines, and no line is paired with itself.
        for (int i = 0; i < lines.Count; i++)
        {
            for (int j = i + 1; j < lines.Count; j++)
            {
                var a = lines[i];
                var b = lines[j];

                double angA = Math.Atan2(a.End.Y - a.Start.Y, a.End.X - a.Start.X);
                double angB = Math.Atan2(b.End.Y - b.Start.Y, b.End.X - b.Start.X);
                // Atan2 gives direction angles, so a line and its reversed copy differ by 180
                // degrees; the normalised absolute difference in degrees is folded next.
                double diff = Math.Abs(GeometricConstraintCommand.NormalizeAngle(angA - angB)) * 180.0 / Math.PI;
                // Folding into 0..90 makes direction irrelevant: a difference of 179.5 degrees
                // becomes 0.5 and counts as parallel.
                if (diff > 90.0)
                    diff = 180.0 - diff;

                // Parallel and perpendicular are exclusive because the 1-degree tolerance keeps
                // the two bands apart, but a pair can also gain a coincident constraint, so one
                // pair may yield two constraints.
                if (diff <= AngleToleranceDeg)
                    found.Add(New(GeometricConstraintKind.Parallel, a.Id, b.Id));
                else if (Math.Abs(diff - 90.0) <= AngleToleranceDeg)
                    found.Add(New(GeometricConstraintKind.Perpendicular, a.Id, b.Id));

                // Any of the four endpoint pairings within the tolerance is enough, so collinear
                // lines that overlap or touch end to end are reported as coincident as well as
                // parallel.
                if (HasSharedEndpoint(a, b))
                    found.Add(New(GeometricConstraintKind.Coincident, a.Id, b.Id));
            }
        }
        return found;
    }

    private static bool HasSharedEndpoint(CadLine a, CadLine b)
    {
        var pa = new[] { a.Start, a.End };
        var pb = new[] { b.Start, b.End };
        foreach (var p in pa)
            foreach (var q in pb)
                if (Vec2.Distance(p, q) <= PointToleranceMm)
                    return true;
        return false;
    }

    private static GeometricConstraint New(GeometricConstraintKind kind, Guid a, Guid b)
        => new() { Kind = kind, FirstId = a, SecondId = b };
}
