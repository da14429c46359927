/*
 * Turns selected hatches into closed polylines that follow each hatch boundary, then removes the
 * converted hatches. Targets come from the current selection, and clicks toggle the selection of
 * picked hatches or polylines until Enter calls ApplyConvert. Polylines are counted as skipped
 * rather than changed, as are hatches with fewer than three boundary vertices. A run that converts
 * anything adds the new polylines, removes the hatches and pushes one undo step that swaps the two
 * sets.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SA-195 — CONVERT: mỗi <see cref="CadHatch"/> chọn được → <see cref="CadPolyline"/>
/// đóng với chính biên đó (MVP: bỏ qua mọi <see cref="CadPolyline"/> đã là polylines nhẹ).
/// </summary>
public sealed class ConvertCommand : CadCommandBase
{
    public override string Name => "CONVERT";

    public override void Start(CommandContext ctx)
    {
        var existing = CollectTargets(ctx.Document.SelectedEntities());
        // With hatches or polylines already selected the user can press Enter at once; otherwise
        // the prompt asks for picks first.
        if (existing.Count >= 1)
        {
            Prompt = "Enter để CONVERT (hoặc chọn thêm hatch/pline):";
            ctx.Msg("CONVERT — hatch → pline đóng (MVP)");
            return;
        }
        Prompt = "Chọn CadHatch/CadPolyline rồi Enter (CONVERT):";
        ctx.Msg("CONVERT — hatch → pline đóng; pline bỏ qua (đã lightweight)");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        var ent = TryPickTarget(point, ctx, out _);
        if (ent is null)
        {
            return CommandResult.Continue;
        }
        // Picking toggles selection, so a second click on the same entity drops it from the
        // targets.
        ent.IsSelected = !ent.IsSelected;
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        var targets = CollectTargets(ctx.Document.SelectedEntities());
        if (targets.Count == 0)
        {
            ctx.Msg("CONVERT: chọn ít nhất một CadHatch hoặc CadPolyline.");
            // Cancelled ends the command when nothing valid is selected.
            return CommandResult.Cancelled;
        }
        return ApplyConvert(ctx, targets);
    }

    public static bool IsConvertTarget(Entity entity) => entity is CadHatch or CadPolyline;

    public static List<Entity> CollectTargets(IEnumerable<Entity> selected)
        => selected.Where(IsConvertTarget).ToList();

    public static Entity? TryPickTarget(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // Pick tolerance scales linearly with the camera: a Camera.Scale of 0.5 gives 4.0.
        double tol = ctx.Camera.Scale * 8.0;
        var picked = SelectionService.PickEntity(
            ctx.Document,
            point,
            tol,
            ctx.Settings,
            false,
            false,
            false);
        if (picked is null)
        {
            return null;
        }
        if (IsConvertTarget(picked))
        {
            return picked;
        }
        ctx.Msg("CONVERT: chọn CadHatch hoặc CadPolyline.");
        // rejected tells the caller that something was hit but was not a hatch or polyline; a miss
        // returns null with rejected false.
        rejected = true;
        return null;
    }

    public static bool TryConvertHatch(CadHatch hatch, out CadPolyline? pline)
    {
        pline = null;
        // Fewer than three boundary points cannot enclose an area, so such a hatch produces no
        // polyline.
        if (hatch.Boundary.Count < 3)
        {
            return false;
        }
        pline = NewPolylineFromHatch(hatch);
        return true;
    }

    /// <summary>
    /// The polyline gets a fresh Id and copies layer, level and phase; ToList gives it its own
    /// vertex list rather than the hatch's list.
    /// </summary>
    public static CadPolyline NewPolylineFromHatch(CadHatch hatch)
        => new()
        {
            Id = Guid.NewGuid(),
            LayerId = hatch.LayerId,
            LevelId = hatch.LevelId,
            PhaseName = hatch.PhaseName,
            IsClosed = true,
            Vertices = hatch.Boundary.ToList()
        };

    public static CommandResult ApplyConvert(CommandContext ctx, IReadOnlyList<Entity> targets)
    {
        var added = new List<Entity>();
        var removed = new List<Entity>();
        int skippedPline = 0;
        int skippedHatch = 0;

        foreach (Entity ent in targets)
        {
            if (ent is CadPolyline)
            {
                skippedPline++;
                continue;
            }
            // Entities other than hatches and polylines are ignored without being counted.
            if (ent is not CadHatch hatch)
            {
                continue;
            }
            if (!TryConvertHatch(hatch, out CadPolyline? pline) || pline is null)
            {
                skippedHatch++;
                continue;
            }
            // Each polyline enters the document inside the loop, while the hatches are removed in
            // one batch after it.
            ctx.Document.AddEntity(pline);
            added.Add(pline);
            removed.Add(hatch);
        }

        if (added.Count == 0)
        {
            // When entities were only skipped, the run reports Completed but pushes no undo step,
            // since the document was not changed.
            if (skippedPline + skippedHatch > 0)
            {
                ctx.Msg(FormatEcho(0, skippedPline, skippedHatch));
                ctx.Redraw();
                return CommandResult.Completed;
            }
            ctx.Msg("CONVERT: không có hatch hợp lệ để chuyển.");
            return CommandResult.Cancelled;
        }

        ctx.Document.RemoveEntities(removed, true);

        // The closures keep the same entity objects, so undo restores the original hatches with
        // their Ids and redo re-adds the same polylines.
        ctx.Undo.Push(new LambdaUndo(
            "CONVERT",
            () =>
            {
                ctx.Document.RemoveEntities(added, true);
                foreach (Entity ent in removed)
                {
                    ctx.Document.AddEntity(ent);
                }
                ctx.Redraw();
            },
            () =>
            {
                ctx.Document.RemoveEntities(removed, true);
                foreach (Entity ent in added)
                {
                    ctx.Document.AddEntity(ent);
                }
                ctx.Redraw();
            }));

        ctx.Msg(FormatEcho(added.Count, skippedPline, skippedHatch));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// With skips the echo lists each kind; for example, 2 converted and 1 polyline skipped gives
    /// "CONVERT: 2 chuyển đổi; bỏ qua 1 pline (đã lightweight)."
    /// </summary>
    public static string FormatEcho(int converted, int skippedPline, int skippedHatch)
    {
        if (skippedPline + skippedHatch == 0)
        {
            return $"CONVERT: {converted} hatch → pline đóng.";
        }
        var parts = new List<string>();
        if (skippedPline > 0)
        {
            parts.Add($"{skippedPline} pline (đã lightweight)");
        }
        if (skippedHatch > 0)
        {
            parts.Add($"{skippedHatch} hatch (biên <3 đỉnh)");
        }
        return $"CONVERT: {converted} chuyển đổi; bỏ qua {string.Join(", ", parts)}.";
    }
}
