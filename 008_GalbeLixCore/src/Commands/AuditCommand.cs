using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>AUDIT</c> — kiểm tra drawing và (sau khi hỏi) sửa lỗi tìm được.
///
/// <see cref="AuditPlan"/> mô tả 3 loại vấn đề (orphan LayerId, INSERT thiếu
/// block def, block def rỗng); <see cref="DocumentIntegrityReport"/> soát
/// thêm tầng không có thật, mã trùng và mối nối hụt.
/// Trả lời Y/F sửa các lỗi an toàn (hoàn tác được); G gỡ mối nối hụt
/// (không hoàn tác được).
/// </summary>
public sealed class AuditCommand : CadCommandBase
{
    public override string Name => "AUDIT";

    private AuditPlan _plan = null!;
    private DocumentIntegrityReport _integrity = null!;

    public override void Start(CommandContext ctx)
    {
        // The plan and the integrity report are both taken once here, so a Y, F or G reply acts on
        // what was reported, not on a fresh scan.
        _plan = AuditPlan.Analyze(ctx.Document);
        _integrity = DocumentIntegrityReport.Analyze(ctx.Document);
        ReportPlan(ctx, _plan, _integrity);
        Prompt = BuildPrompt(_plan, _integrity);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Replies are trimmed and upper-cased, so "y", " yes " and "g" are accepted; an empty
        // reply counts as no.
        string reply = text.Trim().ToUpperInvariant();
        if (reply.Length == 0 || reply == "N" || reply == "NO")
            return CommandResult.Completed;

        // F and Y run the same undoable fix; G stays a separate branch because it clears the undo
        // history.
        if (reply == "Y" || reply == "YES" || reply == "F")
            return ApplyFix(ctx, _plan, "AUDIT", _integrity);

        // "G" == gỡ mối nối — riêng vì nó KHÔNG hoàn tác được, không thể gộp
        // chung nhánh "y" như F.
        if (reply == "G")
            return ApplyDanglingFix(ctx, _integrity);

        // An unknown reply keeps the command open so the user can answer again.
        ctx.Msg($"AUDIT: không nhận \"{text.Trim()}\" — trả lời Y hoặc N.");
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    private static string BuildPrompt(AuditPlan plan, DocumentIntegrityReport integrity)
    {
        var choices = new List<string>();
        // The Y/F choice shows only when the plan or the integrity report holds something that can
        // be fixed with undo.
        if (plan.HasFixableIssues || integrity.HasExtraAutoFixable)
            choices.Add("Y/F để sửa an toàn");
        if (integrity.DanglingReferenceCount > 0)
            choices.Add("G để gỡ mối nối hụt (không hoàn tác được)");

        if (choices.Count == 0)
            return "Sửa lỗi tìm thấy? [Y=có/N=không] <N>:";

        return "Sửa lỗi tìm thấy? [Y=có/N=không] <N> — " + string.Join(" / ", choices) + ":";
    }

    // ── Sửa ─────────────────────────────────────────────────────

    /// <param name="commandName">
    /// Tên ghi vào thông báo và lịch sử hoàn tác. Để tham số thay vì hằng
    /// <c>"AUDIT"</c> vì <c>RECOVER</c> dùng chung code này.
    /// </param>
    /// <summary>
    /// Sửa các lỗi an toàn: gán layer "0" cho đối tượng trỏ LayerId không có
    /// thật, xoá INSERT thiếu block def, gán lại tầng cho đối tượng trỏ
    /// LevelId không có thật, cấp mã mới cho bản sao trùng mã. Tất cả gộp
    /// thành một bước hoàn tác.
    /// </summary>
    public static CommandResult ApplyFix(CommandContext ctx, AuditPlan? plan = null, string commandName = "AUDIT", DocumentIntegrityReport? integrity = null)
    {
        plan ??= AuditPlan.Analyze(ctx.Document);
        // Without an integrity report only the plan's issues count, so a null report never
        // triggers the level or id repairs.
        if (!plan.HasFixableIssues && integrity?.HasExtraAutoFixable != true)
        {
            ctx.Msg($"{commandName}: không có gì cần sửa.");
            return CommandResult.Completed;
        }

        var doc = ctx.Document;

        // 1) Orphan LayerId → gán layer "0" (tạo nếu chưa có).
        var layerBefore = plan.OrphanLayerEntities
            .Select(e => (e, old: e.LayerId))
            .ToList();
        // This stays empty unless an orphan layer was found; redo reads it only for entities in
        // layerBefore, so an empty value is never written.
        Guid layer0Id = Guid.Empty;
        if (layerBefore.Count > 0)
        {
            // An existing layer named "0" is reused under any casing before one is created, so
            // repeated audits never add a second layer "0".
            var layer0 = doc.Layers.FirstOrDefault(l =>
                string.Equals(l.Name, "0", StringComparison.OrdinalIgnoreCase))
                ?? doc.GetOrCreateLayer("0");
            layer0Id = layer0.Id;
            foreach (var (e, _) in layerBefore)
                e.LayerId = layer0Id;
        }

        // 2) INSERT thiếu block def → xoá khỏi construct (có undo).
        var removedFrom = new List<(Construct c, Entity e)>();
        // Each INSERT is removed from the first construct that holds it only; the break stops a
        // second removal if it were listed twice.
        foreach (var ins in plan.MissingBlockInserts)
        {
            foreach (var construct in doc.Constructs)
            {
                if (construct.Entities.Contains(ins))
                {
                    // The removed construct is recorded alongside the entity so undo can put it
                    // back into the same construct.
                    doc.RemoveEntitiesIn(construct, new[] { ins }, true);
                    removedFrom.Add((construct, ins));
                    break;
                }
            }
        }

        // 3) Orphan LevelId → gán tầng của construct chứa đối tượng, hoặc
        //    tầng đang hoạt động nếu tầng đó cũng không có thật.
        var levelBefore = RemapOrphanLevels(doc, integrity);

        // 4) Id trùng → cấp lại id MỚI cho bản sao, giữ nguyên bản gốc vì
        //    tham chiếu có thể đang trỏ tới nó.
        var idBefore = ReissueDuplicateIds(integrity);

        // Layers, removals, levels and ids may all have changed, so the spatial index is rebuilt
        // once after every step.
        doc.InvalidateSpatialIndex();

        // The four steps share one undo entry, so a single undo reverts all of them together.
        ctx.Undo.Push(new LambdaUndo(commandName,
            undo: () =>
            {
                // Undo restores the old values in the same order the fixes ran; redo applies the
                // stored new values, so Guid.NewGuid is not called a second time.
                foreach (var (e, old) in layerBefore) e.LayerId = old;
                foreach (var (c, e) in removedFrom) doc.RestoreEntities(c, new[] { e });
                foreach (var (e, oldL, _) in levelBefore) e.LevelId = oldL;
                foreach (var (e, oldId, _) in idBefore) e.Id = oldId;
                doc.InvalidateSpatialIndex();
                ctx.Redraw();
            },
            redo: () =>
            {
                foreach (var (e, _) in layerBefore) e.LayerId = layer0Id;
                foreach (var (c, e) in removedFrom) doc.RemoveEntitiesIn(c, new[] { e }, true);
                foreach (var (e, _, newL) in levelBefore) e.LevelId = newL;
                foreach (var (e, _, newId) in idBefore) e.Id = newId;
                doc.InvalidateSpatialIndex();
                ctx.Redraw();
            }));

        // Báo số lỗi đã sửa; RECOVER có câu riêng.
        string header = commandName.Equals("RECOVER", StringComparison.OrdinalIgnoreCase)
            ? $"{commandName}: đã khôi phục — sửa {layerBefore.Count} LayerId → layer '0', xóa {removedFrom.Count} INSERT lỗi."
            : $"{commandName}: sửa {layerBefore.Count} LayerId → layer '0', xóa {removedFrom.Count} INSERT.";
        var extra = new List<string>();
        if (idBefore.Count > 0)
            extra.Add($"cấp mã mới cho {idBefore.Count} đối tượng trùng mã");
        if (levelBefore.Count > 0)
            extra.Add($"gán lại tầng cho {levelBefore.Count} đối tượng");
        if (extra.Count > 0) header += " Ngoài ra: " + string.Join(", ", extra) + ".";

        ctx.Msg(header);
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Gán lại tầng cho đối tượng trỏ LevelId không có thật: tầng của
    /// construct chứa nó nếu tầng đó tồn tại, không thì tầng đang hoạt động.
    /// Trả về (đối tượng, LevelId cũ, LevelId mới) để hoàn tác.
    /// </summary>
    private static List<(Entity e, Guid oldLevelId, Guid newLevelId)> RemapOrphanLevels(ProjectDocument doc, DocumentIntegrityReport? integrity)
    {
        var remapped = new List<(Entity, Guid, Guid)>();
        if (integrity == null || integrity.MissingLevelCount == 0) return remapped;

        foreach (var construct in doc.Constructs)
        {
            // The target is chosen per construct: its own level when that level exists, otherwise
            // the active level.
            Guid target = doc.Levels.Any(l => l.Id == construct.LevelId)
                ? construct.LevelId
                : doc.ActiveLevelId;
            foreach (var e in construct.Entities)
            {
                // Only entities whose own LevelId is orphaned are changed; entities on a valid
                // level inside an orphaned construct stay as they are.
                if (!DocumentAudit.IsOrphanLevelId(doc, e.LevelId)) continue;
                remapped.Add((e, e.LevelId, target));
                e.LevelId = target;
            }
        }
        return remapped;
    }

    /// <summary>
    /// Cấp lại Id MỚI cho từng bản sao. Id[0] của mỗi nhóm được giữ nguyên
    /// vì tham chiếu đang trỏ tới mã gốc. Undo trả Id cũ.
    /// </summary>
    private static List<(Entity e, Guid oldId, Guid newId)> ReissueDuplicateIds(DocumentIntegrityReport? integrity)
    {
        var reissued = new List<(Entity, Guid, Guid)>();
        if (integrity == null || integrity.DuplicateIdGroupCount == 0) return reissued;

        foreach (var group in integrity.DuplicateIdGroups)
        {
            // The first entity in each group keeps its id; every later copy gets a fresh Guid, so
            // a group of three reissues two ids.
            foreach (var e in group.Entities.Skip(1))     // giữ [0] — xem doc comment
            {
                var fresh = Guid.NewGuid();
                reissued.Add((e, e.Id, fresh));
                e.Id = fresh;
            }
        }
        return reissued;
    }

    // ── Gỡ mối nối hụt ────────────────────────────────────────────

    /// <summary>
    /// Gỡ các mối nối trỏ vào đối tượng không còn trong drawing. SỬA ĐỔI —
    /// KHÔNG hoàn tác được, và nói to thế trong thông báo. Người dùng đã
    /// được hỏi riêng (xem BuildPrompt) nên không thực hiện khi họ chỉ gõ
    /// ENTER với mặc định "không".
    /// </summary>
    public static CommandResult ApplyDanglingFix(CommandContext ctx, DocumentIntegrityReport? integrity)
    {
        integrity ??= DocumentIntegrityReport.Analyze(ctx.Document);
        if (integrity.DanglingReferenceCount == 0)
        {
            ctx.Msg("AUDIT: không có mối nối hụt nào để gỡ.");
            return CommandResult.Completed;
        }

        // This edit is not recorded in undo; the count returned is what the message reports.
        int cleared = DocumentAudit.ClearDanglingReferences(ctx.Document, integrity.DanglingReferences);

        // Xoá lịch sử hoàn tác: bước này không lùi lại được, nên để nó nằm
        // trong lịch sử chỉ khiến "hoàn tác" báo thành công rồi im lặng khôi
        // phục lại trạng thái CŨ — gỡ rồi mà mối nối hiện lại khi hoàn tác
        // một việc khác. Thà nói rõ là không hoàn tác chung được nữa.
        ctx.Undo.Clear();

        ctx.Msg(
            $"AUDIT: đã gỡ {cleared} mối nối hụt — các đối tượng đó nay đứng độc lập. " +
            $"Lịch sử hoàn tác đã xoá vì bước này không lùi lại được.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    // ── Báo cáo kế hoạch ────────────────────────────────────────

    private static void ReportPlan(CommandContext ctx, AuditPlan plan, DocumentIntegrityReport integrity)
    {
        ctx.Msg("AUDIT — kiểm tra drawing");

        // The report stops early only when the plan and the integrity report are both clean.
        if (plan.IsClean && integrity.IsClean)
        {
            ctx.Msg("AUDIT: drawing OK.");
            return;
        }

        if (plan.OrphanLayerCount > 0)
            ctx.Msg($"AUDIT: {plan.OrphanLayerCount} orphan LayerId.");
        if (plan.MissingBlockInsertCount > 0)
            ctx.Msg($"AUDIT: {plan.MissingBlockInsertCount} INSERT thiếu block definition.");
        if (plan.EmptyBlockDefCount > 0)
            ctx.Msg($"AUDIT: {plan.EmptyBlockDefCount} block definition rỗng.");

        // When the plan found problems but the integrity report is clean, the plan lines are shown
        // and this line closes the report.
        if (integrity.IsClean)
        {
            ctx.Msg("AUDIT: soát toàn vẹn — không thấy vấn đề nào.");
            return;
        }

        var kinds = EntityReferenceRegistry.Kinds();
        string kindNote = kinds.Count == 0 ? "chưa khai mối nối nào" : string.Join(", ", kinds);
        ctx.Msg($"AUDIT: soát toàn vẹn — {integrity.IssueCount} vấn đề " +
                $"(mối nối đang canh: {kindNote}).");

        foreach (string line in integrity.DescribeLines(5))
            ctx.Msg("AUDIT: " + line);

        int autoFixable = integrity.Issues.Count(i => i.AutoFixable);
        int manual = integrity.IssueCount - autoFixable;
        if (autoFixable > 0)
            ctx.Msg($"AUDIT: {autoFixable} mục tự sửa được và hoàn tác lại được — bấm F.");
        if (integrity.DanglingReferenceCount > 0)
            ctx.Msg($"AUDIT: {integrity.DanglingReferenceCount} mối nối hụt — bấm G để gỡ " +
                    $"(gỡ xong không hoàn tác lại được).");
        // Dangling links are among the manual issues but have their own G line, so they are taken
        // out here to avoid counting them twice.
        int manualOnly = manual - integrity.DanglingReferenceCount;
        if (manualOnly > 0)
            ctx.Msg($"AUDIT: {manualOnly} mục phải sửa tay — lý do đã ghi ngay trong dòng mô tả bên trên.");
    }
}
