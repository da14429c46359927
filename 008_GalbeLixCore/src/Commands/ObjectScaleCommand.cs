/*
 * Adds, removes or lists the annotation scales attached to annotative-like entities; each entity's
 * scale list is held by ObjectAnnotationScaleLibrary in the document. A run starts in the Option
 * phase when annotative entities are already selected. Otherwise it starts in the Pick phase,
 * where clicks collect entities until Enter copies them into _targets. In the Option phase,
 * TryParseOption splits each typed line into an option letter and scale text and routes it to
 * ApplyAdd, ApplyDelete or ListScales. Those validate the input and call the public static
 * AddScale, DeleteScale or ListScales against _targets. Enter in the Option phase ends the
 * command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// OBJECTSCALE — Add / Delete / List annotation scales on selected Annotative objects.
/// Parity with CAD <c>Annotation Scales</c> dialog (Add, Delete, List of names).
/// </summary>
public sealed class ObjectScaleCommand : CadCommandBase
{
    private enum Phase
    {
        Pick,
        Option
    }

    private Phase _phase;
    /// <summary>
    /// _picked accumulates clicks during Pick, and _targets is the fixed list that every option
    /// acts on once the Option phase begins.
    /// </summary>
    private readonly List<Entity> _picked = new();
    private IReadOnlyList<Entity> _targets = Array.Empty<Entity>();

    /// <summary>
    /// Full keywords are checked before the single-letter fallback in TryParseOption. List is
    /// handled separately because it takes no scale.
    /// </summary>
    private static readonly (string Keyword, char Option)[] KeywordOptions =
    {
        ("Add", 'A'),
        ("Delete", 'D')
    };

    public override string Name => "OBJECTSCALE";

    public override void Start(CommandContext ctx)
    {
        // Pre-selected annotative entities skip picking entirely.
        var selected = GetSelectedAnnotative(ctx).ToList();
        if (selected.Count > 0)
        {
            _targets = selected;
            _phase = Phase.Option;
            Prompt = "OBJECTSCALE [Add/Delete/List] <scale>:";
            ctx.Msg($"OBJECTSCALE — {selected.Count} đối tượng annotative đã chọn.");
            return;
        }

        _phase = Phase.Pick;
        // Both lists are cleared so nothing from an earlier run of this instance is acted on.
        _picked.Clear();
        _targets = Array.Empty<Entity>();
        Prompt = "Chọn đối tượng annotative (Enter khi xong):";
        ctx.Msg(
            "OBJECTSCALE — thêm/bớt/liệt kê tỉ lệ chú thích gắn trên đối tượng (danh sách được lưu vào đối tượng; vùng vẽ chưa đổi cỡ theo tỉ lệ).");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_phase != Phase.Pick)
            return CommandResult.Continue;

        var tol = ctx.Camera.Scale * 8;
        var ent = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings);
        // Misses and entities that fail IsAnnotativeLikeEntity are ignored without a message.
        if (ent is null || !AnnoUpdateCommand.IsAnnotativeLikeEntity(ent))
            return CommandResult.Continue;

        // Clicking only ever selects, never toggles, and the Contains check keeps an entity
        // clicked twice from being processed twice.
        ent.IsSelected = true;
        if (!_picked.Contains(ent))
            _picked.Add(ent);
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_phase != Phase.Option)
            return CommandResult.Continue;

        var input = text.Trim();
        // Blank text keeps the prompt open; only Enter completes the command.
        if (input.Length == 0)
            return CommandResult.Continue;

        if (!TryParseOption(input, out var option, out var scaleText))
        {
            ctx.Msg("OBJECTSCALE: dùng A (Add), D (Delete), hoặc L (List).");
            return CommandResult.Continue;
        }

        return option switch
        {
            'A' => ApplyAdd(ctx, scaleText),
            'D' => ApplyDelete(ctx, scaleText),
            'L' => ListScales(ctx),
            _ => UnknownOption(ctx)
        };
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_phase == Phase.Pick)
        {
            if (_picked.Count == 0)
            {
                ctx.Msg("OBJECTSCALE: chưa chọn đối tượng annotative.");
                return CommandResult.Cancelled;
            }

            // The list is copied, so _targets stays fixed even if _picked changes later.
            _targets = _picked.ToList();
            _phase = Phase.Option;
            Prompt = "OBJECTSCALE [Add/Delete/List] <scale>:";
            ctx.Msg($"OBJECTSCALE — {_targets.Count} đối tượng annotative.");
            return CommandResult.Continue;
        }

        // Enter in the Option phase completes the command whether or not any option ran.
        return CommandResult.Completed;
    }

    public static IEnumerable<Entity> GetSelectedAnnotative(CommandContext ctx) =>
        ctx.Document.SelectedEntities().Where(AnnoUpdateCommand.IsAnnotativeLikeEntity);

    public static CommandResult ListScales(
        CommandContext ctx,
        IReadOnlyList<Entity> targets)
    {
        if (targets.Count == 0)
        {
            ctx.Msg("OBJECTSCALE: chưa chọn đối tượng annotative.");
            return CommandResult.Cancelled;
        }

        foreach (var target in targets)
        {
            // Each target is reported on its own line. Entities without scales are named as such
            // rather than skipped.
            var scales = ObjectAnnotationScaleLibrary.GetScales(ctx.Document, target.Id);
            if (scales.Count == 0)
            {
                ctx.Msg($"OBJECTSCALE: {DescribeEntity(target)} — chưa có annotation scale.");
                continue;
            }

            var names = string.Join(", ", scales.Select(AnnoUpdateCommand.FormatAnnotationScale));
            ctx.Msg($"OBJECTSCALE: {DescribeEntity(target)} — {names}");
        }

        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult AddScale(
        CommandContext ctx,
        IReadOnlyList<Entity> targets,
        double scale)
    {
        if (targets.Count == 0)
        {
            ctx.Msg("OBJECTSCALE: chưa chọn đối tượng annotative.");
            return CommandResult.Cancelled;
        }

        // An invalid scale returns Continue instead of Cancelled, so the prompt stays open for
        // another value.
        if (!ObjectAnnotationScaleLibrary.IsValidScale(scale))
        {
            ctx.Msg("OBJECTSCALE: annotation scale phải > 0.");
            return CommandResult.Continue;
        }

        var added = 0;
        foreach (var target in targets)
        {
            // Only targets for which Add returns true are counted, and the message reports that
            // count as new. The total in the message still includes every target.
            if (ObjectAnnotationScaleLibrary.Add(ctx.Document, target.Id, scale))
                added++;
        }

        ctx.Msg(
            $"OBJECTSCALE: ADD {AnnoUpdateCommand.FormatAnnotationScale(scale)} trên {targets.Count} đối tượng ({added} mới).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult DeleteScale(
        CommandContext ctx,
        IReadOnlyList<Entity> targets,
        double scale)
    {
        if (targets.Count == 0)
        {
            ctx.Msg("OBJECTSCALE: chưa chọn đối tượng annotative.");
            return CommandResult.Cancelled;
        }

        if (!ObjectAnnotationScaleLibrary.IsValidScale(scale))
        {
            ctx.Msg("OBJECTSCALE: annotation scale phải > 0.");
            return CommandResult.Continue;
        }

        var removed = 0;
        foreach (var target in targets)
        {
            // Only targets for which Remove returns true are counted as deleted. The message still
            // shows the full target count beside it.
            if (ObjectAnnotationScaleLibrary.Remove(ctx.Document, target.Id, scale))
                removed++;
        }

        ctx.Msg(
            $"OBJECTSCALE: DELETE {AnnoUpdateCommand.FormatAnnotationScale(scale)} trên {targets.Count} đối tượng ({removed} đã xóa).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private CommandResult ListScales(CommandContext ctx)
    {
        return ListScales(ctx, _targets);
    }

    private CommandResult ApplyAdd(CommandContext ctx, string scaleText)
    {
        // "Add 2" and "A2" both reach here with scaleText "2". A bare "Add" arrives with empty
        // scaleText and is prompted again.
        if (string.IsNullOrEmpty(scaleText))
        {
            ctx.Msg("OBJECTSCALE Add: cần annotation scale (> 0).");
            return CommandResult.Continue;
        }

        if (!ObjectAnnotationScaleLibrary.TryParseScale(scaleText, out var scale))
        {
            ctx.Msg("OBJECTSCALE Add: nhập số annotation scale (> 0).");
            return CommandResult.Continue;
        }

        return AddScale(ctx, _targets, scale);
    }

    private CommandResult ApplyDelete(CommandContext ctx, string scaleText)
    {
        if (string.IsNullOrEmpty(scaleText))
        {
            ctx.Msg("OBJECTSCALE Delete: cần annotation scale (> 0).");
            return CommandResult.Continue;
        }

        if (!ObjectAnnotationScaleLibrary.TryParseScale(scaleText, out var scale))
        {
            ctx.Msg("OBJECTSCALE Delete: nhập số annotation scale (> 0).");
            return CommandResult.Continue;
        }

        return DeleteScale(ctx, _targets, scale);
    }

    private static CommandResult UnknownOption(CommandContext ctx)
    {
        ctx.Msg("OBJECTSCALE: dùng A (Add), D (Delete), hoặc L (List).");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Traces: "l" gives L. "Delete 0.5" matches the keyword-plus-space branch with scaleText
    /// "0.5". "d 0.5" falls to the leading-letter branch and gives D and "0.5" after TrimStart.
    /// "Lx" fails because only A and D have a one-letter prefix form.
    /// </summary>
    private static bool TryParseOption(string input, out char option, out string scaleText)
    {
        option = '\0';
        scaleText = "";

        if (input.Equals("List", StringComparison.OrdinalIgnoreCase) ||
            input.Equals("L", StringComparison.OrdinalIgnoreCase))
        {
            option = 'L';
            return true;
        }

        foreach (var (keyword, opt) in KeywordOptions)
        {
            if (input.Equals(keyword, StringComparison.OrdinalIgnoreCase))
            {
                option = opt;
                return true;
            }

            // The trailing space in this test keeps a word such as "Addx" out of this branch. Such
            // a word then reaches the leading-letter check with scaleText "ddx".
            if (input.StartsWith(keyword + " ", StringComparison.OrdinalIgnoreCase))
            {
                option = opt;
                scaleText = input[(keyword.Length + 1)..].Trim();
                return true;
            }
        }

        if (input.Length == 0)
            return false;

        var leading = char.ToUpperInvariant(input[0]);
        if (leading is not ('A' or 'D'))
            return false;

        option = leading;
        scaleText = input.Length > 1 ? input[1..].TrimStart() : "";
        return true;
    }

    /// <summary>
    /// Short label for List output. Text and attribute definitions show their content or tag, so
    /// several targets can be told apart.
    /// </summary>
    private static string DescribeEntity(Entity ent) =>
        ent switch
        {
            CadText t => $"TEXT '{t.Content}'",
            CadAttributeDef a => $"ATTDEF '{a.Tag}'",
            CadDimension => "DIMENSION",
            CadLeader => "LEADER",
            _ => ent.GetType().Name
        };
}
