/*
 * Switches PhaseDisplayMode between All and Filtered. Enter reports the current mode, and valid
 * text stores the new mode, redraws and then reports it through OnEnter.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PHASEMODE: A = hiện mọi phase, F = chỉ phase đang lọc (PHFILTER); giữ ở <see cref="DraftingSettings.PhaseDisplayMode"/>.</summary>
public sealed class PhaseModeCommand : CadCommandBase
{
    public override string Name => "PHASEMODE";

    public override void Start(CommandContext ctx)
    {
        Prompt = $"Hiển thị phase [A=tất cả/F=theo bộ lọc] <{(ctx.Settings.PhaseDisplayMode == PhaseFilterMode.All ? "A" : "F")}>:";
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("PHASEMODE: " + ctx.Settings.PhaseDisplayMode);
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim().ToUpperInvariant();
        if (t.Length == 0) return OnEnter(ctx);
        // Input is upper-cased first, so letters and full words match in any case.
        PhaseFilterMode? mode = t switch
        {
            "A" or "ALL" => PhaseFilterMode.All,
            "F" or "FILTERED" => PhaseFilterMode.Filtered,
            _ => null,
        };
        // Unknown input keeps the command open for another try.
        if (mode is null)
        {
            ctx.Msg("PHASEMODE: gõ A hoặc F.");
            return CommandResult.Continue;
        }
        ctx.Settings.PhaseDisplayMode = mode.Value;
        ctx.Redraw();
        return OnEnter(ctx);
    }
}
