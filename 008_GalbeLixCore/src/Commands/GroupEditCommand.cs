/*
 * Edits the members of an existing named group in three steps. First the group is chosen, by
 * typing its name or by picking one of its members. Next A or R picks add or remove mode, and then
 * entities are picked until Enter. `_phase`, `_group`, `_adding` and `_touched` carry the state
 * across the `OnText`/`OnPoint`/`OnEnter` callbacks, and `Start` resets them. Enter in the Pick
 * phase hands the collected ids to the static `Apply`, which builds the new member list, saves it
 * and pushes an undo entry that restores the previous list.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// GROUPEDIT — sửa thành viên của một group mà không phải giải nhóm rồi tạo lại.
/// Pick group bằng cách chỉ vào một thành viên của nó, hoặc gõ tên. Sau đó chọn
/// "Add" để thêm đối tượng hoặc "Remove" để bỏ ra, pick các đối tượng rồi Enter
/// để áp dụng. Undo phục hồi danh sách thành viên trước đó.
/// </summary>
public sealed class GroupEditCommand : CadCommandBase
{
    public override string Name => "GROUPEDIT";

    /// <summary>
    /// Phases only move forward, Name then Mode then Pick; no handler steps back.
    /// </summary>
    private enum Phase { Name, Mode, Pick }

    private Phase _phase;
    private string? _group;
    private bool _adding = true;
    /// <summary>
    /// Ids picked during the Pick phase, in pick order and without duplicates; they become the
    /// `ids` argument of `Apply`.
    /// </summary>
    private readonly List<Guid> _touched = new();

    public override void Start(CommandContext ctx)
    {
        // Reset every field so a reused instance never carries the previous run's group, mode or
        // picks.
        _phase = Phase.Name;
        _group = null;
        _adding = true;
        _touched.Clear();
        Prompt = "Tên group (Enter = pick thành viên):";
        ctx.Msg("GROUPEDIT — sửa thành viên group");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        if (input.Length == 0) return CommandResult.Continue;
        switch (_phase)
        {
            case Phase.Name:
                // An unknown name keeps the same prompt open so the user can type again.
                if (!ctx.Document.Groups.Groups.ContainsKey(input))
                {
                    ctx.Msg($"GROUPEDIT: không có group '{input}'.");
                    return CommandResult.Continue;
                }
                _group = input;
                _phase = Phase.Mode;
                Prompt = "Thêm hay bớt [A(dd)/R(emove)]:";
                return CommandResult.Continue;
            case Phase.Mode:
                // Only the first letter is checked, case-insensitively: "a", "Add" and "all"
                // choose add mode, and "rem" chooses remove.
                if (input.StartsWith("A", StringComparison.OrdinalIgnoreCase)) _adding = true;
                else if (input.StartsWith("R", StringComparison.OrdinalIgnoreCase)) _adding = false;
                else
                {
                    ctx.Msg("GROUPEDIT: gõ A để thêm hoặc R để bớt.");
                    return CommandResult.Continue;
                }
                _phase = Phase.Pick;
                Prompt = _adding ? "Chọn đối tượng thêm vào (Enter xong):"
                                 : "Chọn đối tượng bỏ ra (Enter xong):";
                return CommandResult.Continue;
        }
        // In the Pick phase typed text is ignored; entities are collected only through `OnPoint`.
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // The pick tolerance scales with `Camera.Scale`: at scale 0.5 it is 4 drawing units.
        var tol = ctx.Camera.Scale * 8.0;
        Entity? picked = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings);
        if (picked is null) return CommandResult.Continue;

        // In the Name phase a pick identifies the group that contains the entity; the entity
        // itself is not collected.
        if (_phase == Phase.Name)
        {
            var g = DocumentGroups.FindGroupContaining(ctx.Document, picked.Id);
            if (g is null) { ctx.Msg("GROUPEDIT: đối tượng không thuộc group nào."); return CommandResult.Continue; }
            _group = g.Name;
            _phase = Phase.Mode;
            Prompt = "Thêm hay bớt [A(dd)/R(emove)]:";
            ctx.Msg($"GROUPEDIT: group '{g.Name}'.");
            return CommandResult.Continue;
        }
        // Picks made while waiting for A/R are ignored.
        if (_phase != Phase.Pick) return CommandResult.Continue;

        if (!_touched.Contains(picked.Id)) _touched.Add(picked.Id);
        picked.IsSelected = true;
        ctx.Redraw();
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter in the Name phase only switches the prompt to member picking; it does not end the
        // command.
        if (_phase == Phase.Name)
        {
            Prompt = "Chọn một thành viên group:";
            return CommandResult.Continue;
        }
        // Enter in the Mode phase keeps waiting for A or R.
        if (_phase == Phase.Mode || _group is null) return CommandResult.Continue;
        return Apply(ctx, _group, _adding, _touched);
    }

    /// <summary>
    /// Áp dụng thêm/bớt vào group và đẩy một entry undo.
    /// </summary>
    public static CommandResult Apply(CommandContext ctx, string groupName,
        bool adding, IReadOnlyList<Guid> ids)
    {
        var doc = ctx.Document;
        if (!doc.Groups.Groups.TryGetValue(groupName, out var group))
        {
            ctx.Msg($"GROUPEDIT: không có group '{groupName}'.");
            return CommandResult.Cancelled;
        }
        if (ids.Count == 0)
        {
            ctx.Msg("GROUPEDIT: chưa chọn đối tượng nào.");
            return CommandResult.Cancelled;
        }
        // `before` is a separate copy, so saving `after` cannot change it; the undo closures
        // capture both lists.
        var before = group.EntityIds.ToList();
        var after = before.ToList();
        if (adding)
        {
            // Ids that are already members are skipped, so adding never creates duplicate members.
            foreach (var id in ids)
                if (!after.Contains(id)) after.Add(id);
        }
        else
        {
            // Removing an id that is not a member changes nothing, because `List.Remove` just
            // returns false.
            foreach (var id in ids) after.Remove(id);
        }
        // Only the remove path checks for no change; an add whose ids are all existing members
        // still saves, pushes undo and reports 0 added.
        if (after.Count == before.Count && !adding)
        {
            ctx.Msg("GROUPEDIT: không có thành viên nào bị bỏ ra.");
            return CommandResult.Cancelled;
        }
        // A removal cannot empty the group: a 2-member group with both members removed gives a
        // count of 0, and nothing is saved.
        if (after.Count < 1)
        {
            ctx.Msg("GROUPEDIT: group phải còn ít nhất 1 đối tượng.");
            return CommandResult.Cancelled;
        }
        // Save first, then push the undo entry; undo and redo re-save the captured lists and
        // redraw.
        doc.Groups.Save(groupName, after);
        ctx.Undo.Push(new LambdaUndo("GROUPEDIT",
            () => { doc.Groups.Save(groupName, before); ctx.Redraw(); },
            () => { doc.Groups.Save(groupName, after); ctx.Redraw(); }));
        // Example: 3 members with 2 new ids added gives after 5, so changed is 2; removing 1 of 3
        // gives 3 − 2 = 1.
        var changed = adding ? after.Count - before.Count : before.Count - after.Count;
        ctx.Msg($"GROUPEDIT '{groupName}' — {(adding ? "thêm" : "bớt")} {changed}, còn {after.Count} đối tượng.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
