/*
 * Runs WALLCLEANUP: picking a point cleans and joins only the nearest wall, while Enter, empty
 * text, "A" or "ALL" process every wall, and other text prompts again. Both paths go through
 * Commit, which clones all active entities before and after the change, diffs the two lists by id,
 * and pushes one undo step that restores both entity membership and geometry.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Aec.Commands;

/// <summary>WALLCLEANUP — nối góc + gộp tường thẳng hàng (undo một bước).</summary>
public sealed class WallCleanupCommand : CadCommandBase
{
    public override string Name => "WALLCLEANUP";

    public override void Start(CommandContext ctx)
    {
        Prompt = "Chọn tường hoặc [All]:";
        ctx.Msg("WALLCLEANUP — nối góc và gộp tường thẳng hàng");
    }

    public override CommandResult OnEnter(CommandContext ctx) => RunAll(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = text.Trim();
        if (t.Length == 0 || IsAll(t)) return RunAll(ctx);
        ctx.Msg("WALLCLEANUP: chọn tường hoặc All.");
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // When no wall is found, the command ends as Cancelled rather than prompting again.
        var wall = AecDimensionCommand.FindNearestWall(ctx, point);
        if (wall == null)
        {
            ctx.Msg("WALLCLEANUP: không tìm thấy tường.");
            return CommandResult.Cancelled;
        }

        int joined = Commit(ctx, () =>
        {
            WallCleanup.CleanupAround(ctx.Document, wall);
            return WallCleanup.JoinColinear(ctx.Document, wall);
        });
        ctx.Msg($"WALLCLEANUP: cleaned 1 wall, joined {joined}.");
        return CommandResult.Completed;
    }

    private static CommandResult RunAll(CommandContext ctx)
    {
        // The walls are counted before the change, so the message reports the count from before
        // joins removed any.
        int walls = ctx.Document.ActiveEntities.OfType<AecWall>().Count();
        int joined = Commit(ctx, () =>
        {
            WallCleanup.CleanupAll(ctx.Document);
            return WallCleanup.JoinColinear(ctx.Document);
        });
        ctx.Msg($"WALLCLEANUP: cleaned {walls} wall(s), joined {joined}.");
        return CommandResult.Completed;
    }

    public static bool IsAll(string input)
    {
        // The check trims and ignores case, so " all " is accepted.
        var t = input.Trim().ToUpperInvariant();
        return t is "A" or "ALL";
    }

    /// <summary>Một undo cho batch cleanup (ghi graph snapshot, không remove-all/add-all).</summary>
    private static int Commit(CommandContext ctx, Func<int> mutate)
    {
        // Live references are kept because undo and redo copy the cloned geometry back onto these
        // same objects.
        var live = ctx.Document.ActiveEntities.ToList();
        var before = Snapshot(live);
        int result = mutate();
        var afterLive = ctx.Document.ActiveEntities.ToList();
        var after = Snapshot(afterLive);
        // Removed holds ids present before but not after, and added holds the reverse; redo swaps
        // the roles of the two lists.
        var removed = live.Where(e => afterLive.All(a => a.Id != e.Id)).ToList();
        var added = afterLive.Where(e => live.All(b => b.Id != e.Id)).ToList();

        ctx.Undo.Push(new LambdaUndo("WALLCLEANUP",
            undo: () => Restore(ctx, live, before, removed, added),
            redo: () => Restore(ctx, afterLive, after, added, removed)));
        ctx.Redraw();
        return result;
    }

    private static List<Entity> Snapshot(IReadOnlyList<Entity> live)
        => live.Select(e =>
        {
            var c = e.CloneEntity();
            // The Id is copied from the source, so each clone pairs with its live entity.
            c.Id = e.Id;
            return c;
        }).ToList();

    private static void Restore(CommandContext ctx,
        IReadOnlyList<Entity> originals, IReadOnlyList<Entity> clones,
        IReadOnlyList<Entity> toAdd, IReadOnlyList<Entity> toRemove)
    {
        ctx.Document.RemoveEntities(toRemove, datTayCam: true);
        foreach (var e in toAdd)
            if (ctx.Document.ActiveEntities.All(x => x.Id != e.Id))
                ctx.Document.AddEntity(e);
        // Clones and originals are paired by index, which holds because both lists were built from
        // the same list in the same order. Entities that are not active are skipped.
        for (int i = 0; i < originals.Count && i < clones.Count; i++)
        {
            if (!ctx.Document.ActiveEntities.Any(e => e.Id == originals[i].Id)) continue;
            EntityGeometry.CopyGeom(clones[i], originals[i]);
        }
        ctx.Redraw();
    }
}
