/*
 * Removes a named group from the document, chosen either by typing its name or by picking an
 * entity that belongs to it. Both paths end in ApplyDissolveByName. It copies the group's ids
 * before removing the group and pushes an undo step that saves the copy back. The phase value only
 * changes the prompt, because picking is accepted in either phase.
 */
using System;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// UNGROUP — dissolve a named group by typing the name or picking a member.
/// </summary>
public sealed class UngroupCommand : CadCommandBase
{
    private Phase _phase;

    public override string Name => "UNGROUP";

    public override void Start(CommandContext ctx)
    {
        _phase = Phase.Input;
        Prompt = "Tên group hoặc chọn thành viên (Enter = chọn):";
        ctx.Msg("UNGROUP — tên hoặc pick thành viên");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var name = text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            // Blank text is ignored, and the command keeps waiting.
            return CommandResult.Continue;
        }

        return ApplyDissolveByName(ctx, name);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_phase == Phase.Input)
        {
            // Enter only switches the prompt to picking; a second Enter does nothing.
            _phase = Phase.Pick;
            Prompt = "Chọn một thành viên group:";
            return CommandResult.Continue;
        }

        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Same tolerance as GROUP: 8 times the camera scale.
        var pickRadius = ctx.Camera.Scale * 8.0;
        var hit = SelectionService.PickEntity(
            ctx.Document,
            point,
            pickRadius,
            ctx.Settings);
        if (hit == null)
        {
            return CommandResult.Continue;
        }

        var group = DocumentGroups.FindGroupContaining(ctx.Document, hit.Id);
        // A hit that belongs to no group prints a message, and the command keeps waiting for
        // another pick.
        if (group == null)
        {
            ctx.Msg("UNGROUP: đối tượng không thuộc group nào.");
            return CommandResult.Continue;
        }

        return ApplyDissolveByName(ctx, group.Name);
    }

    public static CommandResult ApplyDissolveByName(CommandContext ctx, string name)
    {
        name = name.Trim();
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("UNGROUP: cần tên group.");
            return CommandResult.Continue;
        }

        var doc = ctx.Document;
        if (!doc.Groups.Groups.TryGetValue(name, out var existing))
        {
            ctx.Msg($"UNGROUP: không có group '{name}'.");
            // An unknown name ends the command as completed with a message, not as cancelled.
            return CommandResult.Completed;
        }

        // Copies the ids into a new list, so the undo and redo steps keep their own copy apart
        // from the removed group object.
        var snapshot = new EntityGroup
        {
            Name = existing.Name,
            EntityIds = existing.EntityIds.ToList(),
        };
        doc.Groups.Remove(name);

        ctx.Undo.Push(new LambdaUndo(
            "UNGROUP",
            () =>
            {
                // Undo saves the copied group back under its name; the second action, redo,
                // removes it again.
                doc.Groups.Save(snapshot.Name, snapshot.EntityIds);
                ctx.Redraw();
            },
            () =>
            {
                doc.Groups.Remove(snapshot.Name);
                ctx.Redraw();
            }));

        ctx.Msg($"UNGROUP '{name}' — {snapshot.EntityIds.Count} đối tượng tách.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private enum Phase
    {
        Input,
        Pick,
    }
}
