/*
 * Copies one entity out of a block definition into the drawing, placed where the block reference
 * puts it, and leaves the reference unchanged. The PickBlock step accepts a single preselected
 * reference or a picked one. In the PickNested step, an index typed as text or a point pick
 * chooses an entity of the definition. TryBeginNestedPick fills _insert and _def and lists the
 * nested labels. CopyNestedEntity looks the definition up again, clones the entity through
 * CloneNestedAtInsert, adds it and pushes an undo step.
 */
using System;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>NCOPY — copy one nested block entity into the drawing (AutoCAD-style, without EXPLODE).</summary>
public sealed class NCopyCommand : CadCommandBase
{
    public override string Name => "NCOPY";

    private enum Step
    {
        PickBlock,
        PickNested
    }

    /// <summary>
    /// _insert and _def are set together, and only by TryBeginNestedPick, which also switches _step
    /// to PickNested.
    /// </summary>
    private Step _step;
    private CadBlockReference? _insert;
    private BlockDefinition? _def;

    public override void Start(CommandContext ctx)
    {
        var sel = ctx.Document.SelectedEntities().OfType<CadBlockReference>().ToList();
        // Exactly one selected block reference skips the PickBlock step. Zero or several selected
        // references fall through to the PickBlock prompt.
        if (sel.Count == 1 && TryBeginNestedPick(ctx, sel[0]))
            return;

        _step = Step.PickBlock;
        _insert = null;
        _def = null;
        Prompt = "Chọn block insert (INSERT):";
        ctx.Msg("NCOPY — sao chép một entity lồng trong block ra bản vẽ");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_step == Step.PickBlock)
        {
            var sel = ctx.Document.SelectedEntities().OfType<CadBlockReference>().ToList();
            if (sel.Count == 1 && TryBeginNestedPick(ctx, sel[0]))
                return CommandResult.Continue;

            ctx.Msg("NCOPY: chọn một block insert.");
            return CommandResult.Continue;
        }

        ctx.Msg("NCOPY: nhập chỉ số entity hoặc pick trên geometry lồng trong block.");
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step == Step.PickBlock)
        {
            var ins = PickBlockReference(ctx, point);
            if (ins is null)
                return CommandResult.Continue;
            // A reference was hit, but its definition is missing or empty, so the command cancels
            // instead of waiting for another pick.
            if (!TryBeginNestedPick(ctx, ins))
                return CommandResult.Cancelled;
            return CommandResult.Continue;
        }

        if (_insert is null || _def is null)
            return CommandResult.Cancelled;

        // The pick tolerance is 8 × Camera.Scale. For example, a scale of 0.5 gives 4 world units.
        var tol = ctx.Camera.Scale * 8;
        var idx = PickNestedIndexByPoint(_insert, _def, point, tol);
        if (idx is not null)
            return CopyNestedEntity(ctx, _insert, idx.Value);

        ctx.Msg("NCOPY: không trúng entity lồng trong block — thử chỉ số.");
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Text typed before a block is chosen is ignored.
        if (_step != Step.PickNested || _insert is null || _def is null)
            return CommandResult.Continue;

        // Valid indices run from 0 to Count − 1. With 5 nested entities, 0–4 are accepted and 5 or
        // −1 are refused while the step stays open.
        if (!int.TryParse(text.Trim(), out var idx) || idx < 0 || idx >= _def.Entities.Count)
        {
            ctx.Msg($"NCOPY: chỉ số hợp lệ 0–{_def.Entities.Count - 1}.");
            return CommandResult.Continue;
        }

        return CopyNestedEntity(ctx, _insert, idx);
    }

    /// <summary>Hit-test a block insert in model space.</summary>
    public static CadBlockReference? PickBlockReference(CommandContext ctx, Vec2 point)
    {
        var tol = ctx.Camera.Scale * 8;
        // Only a CadBlockReference hit is accepted. Any other entity, or no hit, gives a message
        // and returns null.
        if (SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings, false, false, false) is CadBlockReference br)
            return br;

        ctx.Msg("NCOPY: chọn block insert (INSERT).");
        return null;
    }

    /// <summary>World point → block local coordinates.</summary>
    public static Vec2 BlockInsertInverseTransform(Vec2 world, CadBlockReference insert) =>
        insert.VeHeToaDoKhoi(world);

    /// <summary>Label for a nested entity — for CLI / tests.</summary>
    public static string FormatNestedEntityLabel(Entity ent, int index)
    {
        // Builds labels such as "[2] CIRCLE". For types not listed, the class name is used with
        // every "Cad" removed.
        return ent switch
        {
            CadLine => $"[{index}] LINE",
            CadPolyline => $"[{index}] PLINE",
            CadCircle => $"[{index}] CIRCLE",
            CadArc => $"[{index}] ARC",
            CadText t => $"[{index}] TEXT \"{Truncate(t.Content)}\"",
            CadAttributeDef def => $"[{index}] ATTDEF {def.Tag}",
            CadHatch => $"[{index}] HATCH",
            CadPoint => $"[{index}] POINT",
            _ => $"[{index}] {ent.GetType().Name.Replace("Cad", "", StringComparison.Ordinal)}"
        };
    }

    /// <summary>Hit-test nested geometry in world space (local → insert transform).</summary>
    public static int? PickNestedIndexByPoint(CadBlockReference insert, BlockDefinition def, Vec2 world, double worldTol)
    {
        // Every entity is tested and the last hit wins, so where entities overlap, the highest
        // index is chosen.
        int? best = null;
        for (var i = 0; i < def.Entities.Count; i++)
        {
            if (ChamKhoi.ChamLaTrongChuoi(def.Entities[i], new[] { insert }, world, worldTol))
                best = i;
        }

        return best;
    }

    /// <summary>Clone nested entity placed like EXPLODE — scale/rotate/mirror from insert.</summary>
    public static Entity CloneNestedAtInsert(Entity nested, CadBlockReference insert)
    {
        // Attribute definitions are not cloned. They become text through
        // BurstCommand.AttributeDefToText.
        if (nested is CadAttributeDef def)
            return BurstCommand.AttributeDefToText(def, insert);

        var clone = nested.CloneEntity();
        // The copy takes its layer, level and phase from the insert, not from the nested entity.
        clone.LayerId = insert.LayerId;
        clone.LevelId = insert.LevelId;
        clone.PhaseName = insert.PhaseName;
        clone.Transform(p => ExplodeCommand.BlockInsertTransform(p, insert));
        // Text height follows ScaleY only when ScaleY differs from 1 by more than 1e-9. For
        // example, ScaleY 2 turns a height of 2.5 into 5.
        if (clone is CadText bt && Math.Abs(insert.ScaleY - 1) > 1e-9)
            bt.Height *= insert.ScaleY;

        return clone;
    }

    /// <summary>Copy one nested entity to drawing — no EXPLODE.</summary>
    public static CommandResult CopyNestedEntity(CommandContext ctx, CadBlockReference insert, int index)
    {
        // The definition is resolved again by name because this static method can be called with
        // any insert and index.
        if (!ctx.Document.Blocks.TryGetValue(insert.BlockName, out var def))
        {
            ctx.Msg("NCOPY: block '" + insert.BlockName + "' không có định nghĩa.");
            return CommandResult.Cancelled;
        }

        if (index < 0 || index >= def.Entities.Count)
        {
            ctx.Msg($"NCOPY: chỉ số hợp lệ 0–{def.Entities.Count - 1}.");
            return CommandResult.Cancelled;
        }

        var nested = def.Entities[index];
        var clone = CloneNestedAtInsert(nested, insert);
        if (clone is null)
        {
            ctx.Msg("NCOPY: không thể sao chép entity lồng.");
            return CommandResult.Cancelled;
        }

        ctx.Document.AddEntity(clone);
        // The undo and redo lambdas capture the same clone. Undo removes it by Id, and redo adds
        // that same instance back.
        ctx.Undo.Push(new LambdaUndo("NCOPY",
            undo: () =>
            {
                ctx.Document.RemoveEntity(clone.Id);
                ctx.Redraw();
            },
            redo: () =>
            {
                ctx.Document.AddEntity(clone);
                ctx.Redraw();
            }));

        var label = FormatNestedEntityLabel(nested, index);
        ctx.Msg($"NCOPY: {label} từ block '{insert.BlockName}' → bản vẽ (insert giữ nguyên).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private bool TryBeginNestedPick(CommandContext ctx, CadBlockReference insert)
    {
        if (!ctx.Document.Blocks.TryGetValue(insert.BlockName, out var def))
        {
            ctx.Msg("NCOPY: block '" + insert.BlockName + "' không có định nghĩa.");
            return false;
        }

        if (def.Entities.Count == 0)
        {
            ctx.Msg("NCOPY: block '" + insert.BlockName + "' không có entity lồng.");
            return false;
        }

        _insert = insert;
        _def = def;
        _step = Step.PickNested;

        var labels = def.Entities.Select(FormatNestedEntityLabel).ToList();
        ctx.Msg($"NCOPY block '{insert.BlockName}' — {def.Entities.Count} entity lồng:");
        foreach (var line in labels)
            ctx.Msg("  " + line);
        Prompt = "Nhập chỉ số entity hoặc pick trên geometry lồng:";
        return true;
    }

    private static string Truncate(string s, int max = 24)
    {
        // Newlines become spaces. Text longer than max is cut to max − 3 characters plus "...", so
        // with the default of 24, the result is at most 24 characters.
        s = s.Replace('\n', ' ');
        return s.Length <= max ? s : s[..(max - 3)] + "...";
    }
}
