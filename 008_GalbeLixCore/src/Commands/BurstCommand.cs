/*
 * Replaces selected block inserts with world-placed copies of their definition's entities, and
 * turns attribute definitions into text filled with the insert's values. OnEnter keeps only block
 * references from the selection and passes them to BurstBlockReferences. That method adds the new
 * entities, removes the sources in one call, and pushes one undo step that swaps the two lists
 * within the construct captured at the start. Clones and attribute positions both go through
 * ExplodeCommand.BlockInsertTransform.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh <c>BURST</c> — phá vỡ block insert thành các đối tượng rời (giữ hiển thị): geometry
/// biến đổi vào thế giới như EXPLODE; <see cref="CadAttributeDef"/> sinh ra <see cref="CadText"/>
/// đã điền giá trị insert (MVP). Một bước hoàn tác.
/// </summary>
public sealed class BurstCommand : CadCommandBase
{
    /// <summary>Tên hiển thị.</summary>
    public override string Name => "BURST";

    /// <summary>Bắt đầu — yêu cầu chọn block insert.</summary>
    public override void Start(CommandContext ctx)
    {
        ExpectsSelection = true;
        Prompt = "Chọn block insert rồi Enter (BURST):";
        ctx.Msg("BURST — block insert → geometry; attribute → text (MVP)");
    }

    /// <inheritdoc />
    public override CommandResult OnEnter(CommandContext ctx)
    {
        var inserts = ctx.Document.SelectedEntities().OfType<CadBlockReference>().ToList();
        if (inserts.Count == 0)
        {
            ctx.Msg("Chọn ít nhất một block insert.");
            return CommandResult.Cancelled;
        }
        return BurstBlockReferences(ctx, inserts);
    }

    /// <summary>Burst các block insert đã chọn.</summary>
    public static CommandResult BurstBlockReferences(
        CommandContext ctx, IReadOnlyList<CadBlockReference> inserts)
    {
        // Undo and redo act on this captured construct, not on whatever construct is active when
        // they run.
        var construct = ctx.Document.ActiveConstruct
                        ?? throw new InvalidOperationException("Không có construct active.");
        var added = new List<Entity>();
        var removed = new List<Entity>();
        int attCount = 0;
        foreach (var insert in inserts)
        {
            // An insert without a definition is neither removed nor expanded; if every insert is
            // skipped, the command cancels at the removed-count check.
            if (!ctx.Document.Blocks.TryGetValue(insert.BlockName, out var def))
            {
                ctx.Msg($"BURST: block '{insert.BlockName}' không có định nghĩa — bỏ qua.");
                continue;
            }
            removed.Add(insert);
            // The whole entity list is cloned so clones[i] lines up with def.Entities[i]; the
            // clones of attribute definitions are left unused.
            var clones = Entity.CloneSet(def.Entities);
            for (int i = 0; i < def.Entities.Count; i++)
            {
                if (def.Entities[i] is CadAttributeDef attdef)
                {
                    var a = AttributeDefToText(attdef, insert);
                    ctx.Document.AddEntity(a);
                    added.Add(a);
                    attCount++;
                    continue;
                }
                var clone = clones[i];
                // Each clone takes its layer, level and phase from the insert, not from the
                // definition.
                clone.LayerId = insert.LayerId;
                clone.LevelId = insert.LevelId;
                clone.PhaseName = insert.PhaseName;
                clone.Transform(p => ExplodeCommand.BlockInsertTransform(p, insert));
                ctx.Document.AddEntity(clone);
                added.Add(clone);
            }
        }
        if (removed.Count == 0)
        {
            ctx.Msg("BURST: không có block insert để burst.");
            return CommandResult.Cancelled;
        }
        // The returned detach record is replayed by undo after the inserts are restored.
        var detachSrc = ctx.Document.RemoveEntities(removed, true);
        // Starts empty; each undo replaces it with the detach made while removing the added
        // entities, so redo reverses the latest one.
        var detachDerived = ReferenceDetach.Empty;
        ctx.Undo.Push(new LambdaUndo("BURST", () =>
        {
            detachDerived = ctx.Document.RemoveEntitiesIn(construct, added, false);
            ctx.Document.RestoreEntities(construct, removed);
            detachSrc.Undo();
            ctx.Redraw();
        }, () =>
        {
            ctx.Document.RemoveEntitiesIn(construct, removed, false);
            ctx.Document.RestoreEntities(construct, added);
            detachDerived.Undo();
            ctx.Redraw();
        }));

        string msg = attCount > 0
            ? $"BURST: {removed.Count} block insert → {added.Count} đối tượng ({attCount} attribute → text)."
            : $"BURST: {removed.Count} block insert → {added.Count} đối tượng.";
        ctx.Msg(msg);
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Chuyển <see cref="CadAttributeDef"/> đã transform thành <see cref="CadText"/> đã điền.</summary>
    internal static CadText AttributeDefToText(
        CadAttributeDef attdef, CadBlockReference insert)
    {
        // Insert rotation is converted to degrees and added to the attribute's own rotation, e.g.
        // π/2 rad plus 10° gives 100°.
        double rotDeg = insert.RotationRad * 180 / Math.PI;
        // If the insert has no value for the tag, the definition's default text is used.
        string value = insert.AttributeValues.TryGetValue(attdef.Tag, out var v)
                       ? v : attdef.DefaultValue;
        // Height scales by ScaleY only, e.g. 2.5 × 2 = 5; Mirror comes from the attribute
        // definition.
        return new CadText
        {
            LayerId = insert.LayerId,
            LevelId = insert.LevelId,
            PhaseName = insert.PhaseName,
            Position = ExplodeCommand.BlockInsertTransform(attdef.Position, insert),
            Content = value,
            Height = attdef.Height * insert.ScaleY,
            Justify = attdef.Justify,
            RotationDeg = attdef.RotationDeg + rotDeg,
            Mirror = attdef.Mirror
        };
    }
}
