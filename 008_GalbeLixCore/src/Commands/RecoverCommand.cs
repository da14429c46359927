using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>RECOVER</c> (CAD 2027 CORE CMD "Recover").
/// Quét + khôi phục drawing UI GalbeLix. CAD's RECOVER loads a .dwg /
/// .dxf file, scans for corrupt objects, and produces a healthy copy. So
/// GalbeLix, RECOVER applies <see cref="AuditPlan"/> on the current
/// document and (after preview + Enter confirmation) repairs orphan
/// LayerId remaps + missing block insert removes.
/// Policy:
/// <list type="bullet">
/// <item><description>Pass 1 — run <see cref="AuditPlan.Analyze"/>. Report counts.</description></item>
/// <item><description>If issues detected, print a preview banner
/// ("RECOVER: phát hiện N orphan LayerId — sẽ gán …") before the final prompt
/// so the user sees exactly what will change before apply.</description></item>
/// <item><description>On Enter confirm: reuse <see cref="AuditCommand.ApplyFix"/>
/// to apply the plan. The exact same fix path; no regression
/// to AUDIT.</description></item>
/// <item><description>Esc cancels before any mutation (no side-effects).</description></item>
/// </list>
/// </summary>
public sealed class RecoverCommand : CadCommandBase
{
    /// <summary>
    /// Plan from Start is reused on Enter, so the fix applies exactly what was previewed.
    /// </summary>
    private AuditPlan? _plan;

    public override string Name => "RECOVER";

    public override void Start(CommandContext ctx)
    {
        // Analysis only reads the document, so Esc before Enter leaves it unchanged.
        _plan = AuditPlan.Analyze(ctx.Document);
        ReportPlan(ctx, _plan);
        // An empty prompt when nothing is fixable; Enter then completes without changes.
        Prompt = _plan.HasFixableIssues ? "Enter để khôi phục / Esc hủy:" : "";
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Covers Enter arriving without Start having run.
        _plan ??= AuditPlan.Analyze(ctx.Document);
        if (!_plan.HasFixableIssues) return CommandResult.Completed;
        return AuditCommand.ApplyFix(ctx, _plan, "RECOVER");
    }

    private static void ReportPlan(CommandContext ctx, AuditPlan plan)
    {
        ctx.Msg("RECOVER — quét và khôi phục drawing");
        // Clean drawings return before the per-issue lines, which print only for nonzero counts.
        if (plan.IsClean)
        {
            ctx.Msg("RECOVER: drawing OK — không cần khôi phục.");
            return;
        }
        if (plan.OrphanLayerCount > 0)
            ctx.Msg($"RECOVER: phát hiện {plan.OrphanLayerCount} orphan LayerId — sẽ gán layer '0'.");
        if (plan.MissingBlockInsertCount > 0)
            ctx.Msg($"RECOVER: phát hiện {plan.MissingBlockInsertCount} INSERT thiếu block definition — sẽ xóa.");
        // Empty block definitions are only reported; the fix does not remove them.
        if (plan.EmptyBlockDefCount > 0)
            ctx.Msg($"RECOVER: {plan.EmptyBlockDefCount} block definition rỗng (báo cáo — dùng PURGE nếu cần dọn).");
    }
}
