/*
 * Reloads the CSV sources of linked tables. It takes the selected tables, or else every active
 * table, and keeps only those that have a link. Each table is snapshotted before and after
 * LienKetBangTinh.CapNhat, and only the tables it reports as changed go into one undo step.
 * GhiUndo is also used by DATALINK.
 */
using GalbeLix.Core.Data;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DATALINKUPDATE: đọc lại tệp nguồn của các bảng có liên kết (bảng chọn sẵn, không thì mọi bảng).
/// U = cập nhật (từ chối khi khuôn mẫu đổi), B = nhận khuôn mẫu mới. Bảng nào lỗi thì giữ nguyên; một bước undo.
/// </summary>
public sealed class DatalinkupdateCommand : CadCommandBase
{
    public override string Name => "DATALINKUPDATE";

    public override void Start(CommandContext ctx)
    {
        Prompt = "DATALINKUPDATE [U=cập nhật/B=nhận khuôn mẫu mới] <U>:";
    }

    public override CommandResult OnEnter(CommandContext ctx) => Apply(ctx, false);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Input is trimmed and upper-cased, so ' b ' selects B. Empty input means U, the default.
        switch ((text ?? "").Trim().ToUpperInvariant())
        {
            case "": case "U": return Apply(ctx, false);
            case "B": return Apply(ctx, true);
            default: ctx.Msg("DATALINKUPDATE: gõ U hoặc B."); return CommandResult.Continue;
        }
    }

    public static CommandResult Apply(CommandContext ctx, bool buocDoiKhuon)
    {
        var chon = ctx.Document.SelectedEntities().OfType<CadTable>().ToList();
        // The selection takes priority even when none of the selected tables is linked; in that
        // case nothing is updated and the no-link message is shown.
        var bangs = (chon.Count > 0 ? chon : ctx.Document.ActiveEntities.OfType<CadTable>().ToList())
            .Where(LienKetBangTinh.CoLienKet).ToList();
        if (bangs.Count == 0)
        {
            ctx.Msg("DATALINKUPDATE: không có bảng nào có liên kết — chạy DATALINK để gắn trước.");
            return CommandResult.Completed;
        }
        var doi = new List<(CadTable, AnhChupBang, AnhChupBang)>();
        foreach (var bang in bangs)
        {
            var truoc = LienKetBangTinh.ChupBang(bang);
            // The buocDoiKhuon flag is what lets B accept a changed layout. Each table's result
            // message is printed whether or not the table changed.
            var kq = LienKetBangTinh.CapNhat(bang, ctx.Document.FilePath, null, buocDoiKhuon);
            ctx.Msg("DATALINKUPDATE: " + kq.ThongBao);
            if (kq.DaDoi) doi.Add((bang, truoc, LienKetBangTinh.ChupBang(bang)));
        }
        // No undo entry is pushed when no table changed.
        if (doi.Count > 0) GhiUndo(ctx, "DATALINKUPDATE", doi);
        return CommandResult.Completed;
    }

    internal static void GhiUndo(CommandContext ctx, string ten, IReadOnlyList<(CadTable Bang, AnhChupBang Truoc, AnhChupBang Sau)> doi)
    {
        // Undo and redo restore the captured snapshot of every table in the list and then redraw.
        // A redraw also follows the push, because the tables were already modified.
        ctx.Undo.Push(new LambdaUndo(ten,
            () => { foreach (var d in doi) LienKetBangTinh.PhucHoi(d.Bang, d.Truoc); ctx.Redraw(); },
            () => { foreach (var d in doi) LienKetBangTinh.PhucHoi(d.Bang, d.Sau); ctx.Redraw(); }));
        ctx.Redraw();
    }
}
