/*
 * Sets the phase name filter in ActivePhaseFilter through PhaseSelectionFilter.ApplyTo. An empty
 * or whitespace filter is shown as "*", meaning every phase, and Enter only reports the current
 * filter.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PHFILTER: tên phase chọn được (rỗng hoặc "*" = mọi phase), qua <see cref="PhaseSelectionFilter.ApplyTo"/>.</summary>
public sealed class PhFilterCommand : CadCommandBase
{
    public override string Name => "PHFILTER";

    public override void Start(CommandContext ctx)
    {
        ExpectsFreeText = true;
        var f = ctx.Settings.ActivePhaseFilter;
        Prompt = $"Phase được chọn (* = mọi phase) <{(string.IsNullOrWhiteSpace(f) ? "*" : f)}>:";
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        var f = ctx.Settings.ActivePhaseFilter;
        ctx.Msg("PHFILTER: " + (string.IsNullOrWhiteSpace(f) ? "mọi phase" : f));
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);
        // "*" is stored as an empty string, which the prompt and report read as every phase.
        PhaseSelectionFilter.ApplyTo(ctx.Settings, t == "*" ? "" : t);
        ctx.Redraw();
        // After applying the filter, the command reports the new one and completes through
        // OnEnter.
        return OnEnter(ctx);
    }
}
