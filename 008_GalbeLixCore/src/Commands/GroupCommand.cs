/*
 * Builds a named group of entity ids in the document through prompts: a typed name, then picks,
 * then Enter. When the name is accepted, the working list is seeded with the current selection.
 * Later picks append to it without duplicates. ApplyCreate saves the ids and pushes an undo step.
 * ApplyCreate is static and also takes a ready target list. It records any group already held
 * under the same name, so undo can put that group back instead of only removing the name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// GROUP — create named group via command line. name → pick targets → Enter.
/// Undo reverses creation or restores the replaced group.
/// </summary>
public sealed class GroupCommand : CadCommandBase
{
    /// <summary>
    /// Working target list in pick order; Start clears it and so does each accepted name.
    /// </summary>
    private readonly List<Entity> _picked = new();
    private Phase _phase;
    private string? _name;

    public override string Name => "GROUP";

    public override void Start(CommandContext ctx)
    {
        _phase = Phase.Name;
        _name = null;
        _picked.Clear();
        Prompt = "Tên group:";
        ctx.Msg("GROUP — tên → chọn đối tượng (Enter khi xong, hoặc dùng chọn sẵn)");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Text is only read as the group name; once the command is in the Pick phase, typed text
        // is ignored.
        if (_phase != Phase.Name)
        {
            return CommandResult.Continue;
        }

        _name = text.Trim();
        if (string.IsNullOrEmpty(_name))
        {
            ctx.Msg("GROUP: cần tên group.");
            return CommandResult.Continue;
        }

        _picked.Clear();
        // Pre-selected entities seed the list, so a user can select first and then just press
        // Enter.
        foreach (var e in ctx.Document.SelectedEntities())
        {
            if (!_picked.Contains(e))
            {
                _picked.Add(e);
            }
        }

        _phase = Phase.Pick;
        Prompt = _picked.Count > 0
            ? $"Đã có {_picked.Count} đối tượng — thêm hoặc Enter:"
            : "Chọn đối tượng (Enter khi xong):";
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_phase != Phase.Pick || _name == null)
        {
            return CommandResult.Continue;
        }

        // Hit tolerance grows with the camera scale: 8 times the scale, so a scale of 0.5 gives a
        // radius of 4.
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

        // The hit is also marked selected, so it shows as a chosen target.
        hit.IsSelected = true;
        if (!_picked.Contains(hit))
        {
            _picked.Add(hit);
        }

        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_phase == Phase.Name)
        {
            ctx.Msg("GROUP: nhập tên group trước.");
            return CommandResult.Continue;
        }

        // If no name is stored, the command ends as cancelled instead of creating anything.
        if (_name == null)
        {
            return CommandResult.Cancelled;
        }

        return ApplyCreate(ctx, _name, ResolveTargets(ctx));
    }

    public static CommandResult ApplyCreate(
        CommandContext ctx,
        string name,
        IReadOnlyList<Entity> targets)
    {
        name = name.Trim();
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("GROUP: cần tên group.");
            return CommandResult.Continue;
        }

        // Fewer than two targets end the command as cancelled rather than prompting again.
        if (targets.Count < 2)
        {
            ctx.Msg("GROUP: cần ít nhất 2 đối tượng.");
            return CommandResult.Cancelled;
        }

        var doc = ctx.Document;
        // Duplicate entities collapse to one id: targets A, B, A give two ids, and that count is
        // what the message reports.
        var ids = targets.Select(e => e.Id).Distinct().ToList();
        // Looked up before Save, so the undo action still has the group that held this name
        // beforehand.
        var replaced = doc.Groups.Groups.TryGetValue(name, out var prior);
        doc.Groups.Save(name, ids);

        ctx.Undo.Push(new LambdaUndo(
            "GROUP",
            () =>
            {
                // Undo action: saves the previous group's ids back under this name, or removes the
                // name if there was no previous group.
                if (replaced && prior != null)
                {
                    doc.Groups.Save(name, prior.EntityIds);
                }
                else
                {
                    doc.Groups.Remove(name);
                }

                ctx.Redraw();
            },
            () =>
            {
                // Redo action: saves the same captured id list again under the name.
                doc.Groups.Save(name, ids);
                ctx.Redraw();
            }));

        ctx.Msg($"GROUP '{name}' — {ids.Count} đối tượng.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private List<Entity> ResolveTargets(CommandContext ctx)
    {
        // Entities picked or pre-selected at name time take precedence; only when that list is
        // empty is the selection at Enter time used.
        if (_picked.Count > 0)
        {
            return _picked.ToList();
        }

        return ctx.Document.SelectedEntities().ToList();
    }

    private enum Phase
    {
        Name,
        Pick,
    }
}
