/*
 * Rewrites the text of selected CadText and CadAttributeDef entities as prefix + number + suffix,
 * counting up by one from a start value. The steps run Select, StartNumber, Prefix, Suffix, and
 * Enter or blank input at an early step applies the defaults at once. ApplyTCount writes each
 * value with SetContent in list order. It snapshots clones before and after the change and pushes
 * an undo entry that copies those snapshots back onto the same live targets.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TCOUNT: nhập số thứ tự cho text đã chọn CadText, có prefix/suffix.
/// </summary>
public sealed class TCountCommand : CadCommandBase
{
    private enum Step
    {
        Select,
        StartNumber,
        Prefix,
        Suffix,
    }

    private Step _step;
    private int _startNumber = 1;
    private string _prefix = "";

    public override string Name => "TCOUNT";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Select;
        _startNumber = 1;
        _prefix = "";

        // Countable entities already selected skip the picking step.
        if (GetCountableSelected(ctx).Count > 0)
        {
            _step = Step.StartNumber;
            Prompt = "Số bắt đầu <1>:";
        }
        else
        {
            Prompt = "Chọn TEXT/ATTDEF (Enter khi xong):";
        }

        ctx.Msg("TCOUNT — đánh số thứ tự text đã chọn (CadText / CadAttributeDef)");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step != Step.Select) return CommandResult.Continue;

        var hit = TryPickCountableEntity(point, ctx, out _);
        if (hit is not null)
        {
            // Picking only ever selects, so a click cannot deselect an entity that was picked by
            // mistake.
            hit.IsSelected = true;
        }

        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Select:
            {
                var entities = GetCountableSelected(ctx);
                if (entities.Count == 0)
                {
                    ctx.Msg("TCOUNT: chọn ít nhất một TEXT/ATTDEF.");
                    return CommandResult.Cancelled;
                }

                _step = Step.StartNumber;
                Prompt = "Số bắt đầu <1>:";
                return CommandResult.Continue;
            }

            case Step.StartNumber:
            {
                // Enter at the start prompt applies at once with 1 and no prefix or suffix,
                // skipping the later prompts.
                return ApplyTCount(ctx, GetCountableSelected(ctx), 1, "", "");
            }

            case Step.Prefix:
            {
                // Enter at the prefix prompt means no prefix.
                _prefix = "";
                _step = Step.Suffix;
                Prompt = "Suffix <none>:";
                return CommandResult.Continue;
            }

            case Step.Suffix:
            {
                var entities = GetCountableSelected(ctx);
                return ApplyTCount(ctx, entities, _startNumber, _prefix, "");
            }

            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Input is not trimmed, so spaces typed into the prefix or suffix are kept: prefix "P "
        // gives "P 1".
        string t = text;

        switch (_step)
        {
            case Step.StartNumber:
            {
                if (string.IsNullOrWhiteSpace(t))
                {
                    return ApplyTCount(ctx, GetCountableSelected(ctx), 1, "", "");
                }

                // A leading sign is accepted, so a start of -1 numbers the targets -1, 0, 1 and so
                // on. Non-integers keep this prompt open.
                if (!int.TryParse(t.Trim(), out int start))
                {
                    ctx.Msg("TCOUNT: số bắt đầu phải là số nguyên.");
                    return CommandResult.Continue;
                }

                _startNumber = start;
                _step = Step.Prefix;
                Prompt = "Prefix <none>:";
                return CommandResult.Continue;
            }

            case Step.Prefix:
            {
                _prefix = t;
                _step = Step.Suffix;
                Prompt = "Suffix <none>:";
                return CommandResult.Continue;
            }

            case Step.Suffix:
            {
                return ApplyTCount(ctx, GetCountableSelected(ctx), _startNumber, _prefix, t);
            }

            default:
                return CommandResult.Continue;
        }
    }

    public static bool IsCountableEntity(Entity entity)
        => entity is CadText or CadAttributeDef;

    public static IReadOnlyList<Entity> GetCountableSelected(CommandContext ctx)
        => ctx.Document.SelectedEntities().Where(IsCountableEntity).ToList();

    public static Entity? TryPickCountableEntity(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        double tol = ctx.Camera.Scale * 8.0;
        var hit = SelectionService.PickEntity(
            ctx.Document,
            point,
            tol,
            ctx.Settings,
            false,
            false,
            false);
        if (hit is null) return null;

        if (IsCountableEntity(hit))
        {
            return hit;
        }

        ctx.Msg("TCOUNT: chọn CadText (TEXT/MTEXT) hoặc CadAttributeDef (ATTDEF).");
        rejected = true;
        return null;
    }

    /// <summary>
    /// Reads the field that SetContent writes; any other entity type yields an empty string.
    /// </summary>
    public static string GetContent(Entity entity)
        => entity switch
        {
            CadText text => text.Content,
            CadAttributeDef attr => attr.DefaultValue,
            _ => "",
        };

    /// <summary>
    /// Entity types other than these two are left unchanged.
    /// </summary>
    public static void SetContent(Entity entity, string content)
    {
        switch (entity)
        {
            case CadText text:
                text.Content = content;
                break;
            case CadAttributeDef attr:
                attr.DefaultValue = content;
                break;
        }
    }

    /// <summary>
    /// For example FormatNumber(7, "P-", "a") gives "P-7a".
    /// </summary>
    public static string FormatNumber(int value, string prefix, string suffix)
        => $"{prefix}{value}{suffix}";

    public static CommandResult ApplyTCount(
        CommandContext ctx,
        IReadOnlyList<Entity> entities,
        int start,
        string prefix,
        string suffix)
    {
        // Numbering follows the order of the selection list after filtering out entities that
        // cannot be counted.
        var targets = entities.Where(IsCountableEntity).ToList();
        if (targets.Count == 0)
        {
            ctx.Msg("TCOUNT: không có đối tượng text hợp lệ.");
            return CommandResult.Cancelled;
        }

        // Clones are taken before any edit, so undo can restore the old contents onto the same
        // entity objects.
        var before = targets.Select(e => e.CloneEntity()).ToList();
        int n = start;
        foreach (var entity in targets)
        {
            SetContent(entity, FormatNumber(n, prefix, suffix));
            n++;
        }

        // A second snapshot after editing lets redo reapply the new text without numbering again.
        var after = targets.Select(e => e.CloneEntity()).ToList();
        ctx.Undo.Push(new LambdaUndo(
            "TCOUNT",
            () =>
            {
                EntityGeometry.CopyAll(before, targets);
                ctx.Redraw();
            },
            () =>
            {
                EntityGeometry.CopyAll(after, targets);
                ctx.Redraw();
            }));

        ctx.Msg($"TCOUNT: {targets.Count} đối tượng, bắt đầu {start}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
