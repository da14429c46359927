using System.Collections.Generic;
using GalbeLix.Core.Commands;

namespace GalbeLix.AutoCAD;

/// <summary>
/// <c>BRIDGEPLAN</c> — dry-runs the bridge import for the active document:
/// builds the AdCreateIntent[] script, reports how many intents it holds and
/// lists the first few, without executing anything.
/// </summary>
public sealed class BridgePlanCommand : CadCommandBase
{
    public override string Name => "BRIDGEPLAN";

    public override void Start(CommandContext ctx)
    {
        Report(ctx);
        // Released straight after the report so the command ends without waiting for input;
        // skipped when Commands is null.
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public override CommandResult OnText(string text, CommandContext ctx) => CommandResult.Completed;

    public static void Report(CommandContext ctx)
    {
        IReadOnlyList<AdCreateIntent> intents = AdCommands.PlanBridgeImport(ctx.Document);
        // Falls back to "Construct" when there is no active construct.
        ctx.Msg($"BRIDGEPLAN: {intents.Count} intent(s) for active construct \"{ctx.Document.ActiveConstruct?.Name ?? "Construct"}\".");
        // Lists at most five intents: with 12, rows [1]..[5] show, then "... and 7 more"; with 0,
        // only the count line appears.
        int shown = System.Math.Min(5, intents.Count);
        for (int i = 0; i < shown; i++)
        {
            AdCreateIntent it = intents[i];
            ctx.Msg($"  [{i + 1}] {it.Command} src={it.SourceEntityId}");
        }
        if (intents.Count > shown) ctx.Msg($"  ... and {intents.Count - shown} more");
    }
}
