/*
 * Toggles the inspection flag on a linear dimension and records an optional inspection label. A
 * preselected linear dimension is used at once; otherwise the user picks one. A dimension that is
 * already flagged is switched off in one step. An unflagged one is switched on straight away, and
 * the command moves to a label step whose text or Enter finishes it. The snapshot taken before the
 * flag changes and the one taken after the label is set form a single geometry undo entry. The
 * static Apply methods do the same on/off changes for other callers without any prompting.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMINSPECT — bật/tắt checking flag trên dim và lưu tolerance label.
/// </summary>
public sealed class DimInspectCommand : CadCommandBase
{
    /// <summary>
    /// Pick waits for a point on a dimension; Label waits for the optional text after inspection
    /// has been switched on.
    /// </summary>
    private enum Step
    {
        Pick,
        Label,
    }

    /// <summary>
    /// The state below is reset in Start, and BeginInspect sets the step, so these fields can be
    /// reused between runs.
    /// </summary>
    private Step _step;
    private CadDimension? _target;
    /// <summary>
    /// Snapshot taken before InspectEnabled changes; CommitLabel pairs it with the final state so
    /// one undo reverts both the flag and the label.
    /// </summary>
    private Entity? _beforeUndo;
    /// <summary>
    /// Set after an undo entry is pushed, so later points or Enter just report completion.
    /// </summary>
    private bool _done;

    public override string Name => "DIMINSPECT";

    public override void Start(CommandContext ctx)
    {
        _target = null;
        _beforeUndo = null;
        _done = false;

        // With a linear dimension already selected, the pick step is skipped entirely.
        var preselected = DimJoglineCommand.GetPreselectedLinear(ctx.Document.SelectedEntities());
        if (preselected is not null)
        {
            BeginInspect(preselected, ctx);
            return;
        }

        _step = Step.Pick;
        Prompt = "Chọn dim linear:";
        ctx.Msg("DIMINSPECT — bật/tắt cờ kiểm tra trên kích thước (dung sai chỉ được lưu, chưa vẽ ra); nhãn tùy chọn khi bật.");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_done)
            return CommandResult.Completed;

        // Points are ignored once the label step has begun.
        if (_step != Step.Pick)
            return CommandResult.Continue;

        var dim = DimJoglineCommand.TryPickLinearDimension(point, ctx, out _);
        // A miss keeps waiting for another pick instead of cancelling.
        if (dim is null)
            return CommandResult.Continue;

        return BeginInspect(dim, ctx);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_done)
            return CommandResult.Completed;

        // At the pick step Enter cancels; at the label step it commits an empty label, which
        // NormalizeLabel turns into null.
        return _step switch
        {
            Step.Pick => CommandResult.Cancelled,
            Step.Label => CommitLabel(string.Empty, ctx),
            _ => CommandResult.Continue,
        };
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Text is only meaningful once a dimension has been chosen and switched on.
        if (_step != Step.Label || _target is null)
            return CommandResult.Continue;

        return CommitLabel(text, ctx);
    }

    public static CommandResult ApplyDisableInspect(CommandContext ctx, CadDimension dim)
    {
        // Nothing changes and no undo entry is pushed when the flag is already off.
        if (!dim.InspectEnabled)
        {
            ctx.Msg("DIMINSPECT: kiểm tra dim chưa bật.");
            return CommandResult.Completed;
        }

        // Clones taken before and after the change give the undo stack a full before/after pair
        // for this dimension.
        var beforeUndo = dim.CloneEntity();
        dim.InspectEnabled = false;
        var afterUndo = dim.CloneEntity();
        ctx.PushGeometryUndo(dim, beforeUndo, afterUndo, "DIMINSPECT off");
        ctx.Msg(DescribeState(dim));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult ApplyEnableInspect(CommandContext ctx, CadDimension dim, string label)
    {
        if (!dim.IsLinear)
        {
            ctx.Msg("DIMINSPECT: chỉ dim linear.");
            return CommandResult.Cancelled;
        }

        var normalized = NormalizeLabel(label);
        // Labels are compared after normalizing and with an ordinal comparison, so "h7" and "H7"
        // count as different. Re-applying an identical label is a no-op with no undo entry.
        if (dim.InspectEnabled && string.Equals(dim.InspectLabel, normalized, System.StringComparison.Ordinal))
        {
            ctx.Msg("DIMINSPECT: trạng thái kiểm tra không đổi.");
            return CommandResult.Completed;
        }

        var beforeUndo = dim.CloneEntity();
        dim.InspectEnabled = true;
        dim.InspectLabel = normalized;
        var afterUndo = dim.CloneEntity();
        ctx.PushGeometryUndo(dim, beforeUndo, afterUndo, "DIMINSPECT");
        ctx.Msg(DescribeState(dim));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private CommandResult BeginInspect(CadDimension dim, CommandContext ctx)
    {
        // An already-flagged dimension is switched off right away; _done makes later input finish
        // the command.
        if (dim.InspectEnabled)
        {
            _done = true;
            return ApplyDisableInspect(ctx, dim);
        }

        _target = dim;
        // The snapshot is taken before the flag is set, so the undo pushed later also restores the
        // unflagged state.
        _beforeUndo = dim.CloneEntity();
        // The flag is set before any label is typed, so the redraw during the label step already
        // reflects it.
        dim.InspectEnabled = true;
        _step = Step.Label;
        Prompt = "Nhãn kiểm tra (tolerance, Enter = trống):";
        ctx.Msg($"DIMINSPECT — bật kiểm tra dim linear {dim.Measurement:0.##}; nhập nhãn tùy chọn.");
        return CommandResult.Continue;
    }

    private CommandResult CommitLabel(string? text, CommandContext ctx)
    {
        // Guards against a commit when no dimension has been started, which returns Cancelled.
        if (_target is null || _beforeUndo is null)
            return CommandResult.Cancelled;

        _target.InspectLabel = NormalizeLabel(text);
        var afterUndo = _target.CloneEntity();
        ctx.PushGeometryUndo(_target, _beforeUndo, afterUndo, "DIMINSPECT");
        ctx.Msg(DescribeState(_target));
        ctx.Redraw();
        _done = true;
        return CommandResult.Completed;
    }

    /// <summary>
    /// Trims the text and maps null, empty or all-space input to null. For example, "  H7 " becomes
    /// "H7", and "   " becomes null.
    /// </summary>
    private static string? NormalizeLabel(string? text)
    {
        var trimmed = text?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    private static string DescribeState(CadDimension dim)
    {
        var state = dim.InspectEnabled ? "bật" : "tắt";
        // The label part is added only when a label is present.
        var label = dim.InspectLabel is not null ? $", nhãn \"{dim.InspectLabel}\"" : string.Empty;
        return $"DIMINSPECT — linear, InspectEnabled {state}{label}.";
    }
}
