/*
 * Links a table entity to a CSV file. The user picks a table, or one is already selected, then
 * types a CSV path to load its cells and record the link, or '-' to remove the link. Both outcomes
 * snapshot the table before and after, and push a single undo step through
 * DatalinkupdateCommand.GhiUndo. The chosen table is held in _bang, which switches the prompt from
 * picking a table to entering a path.
 */
using GalbeLix.Core.Data;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DATALINK: chọn một bảng rồi gắn nó với tệp CSV (nội dung được đổ vào bảng, khuôn mẫu ghi làm mốc cho
/// DATALINKUPDATE); gõ "-" để gỡ liên kết. Một bước undo.
/// </summary>
public sealed class DatalinkCommand : CadCommandBase
{
    private CadTable? _bang;

    public override string Name => "DATALINK";

    public override void Start(CommandContext ctx)
    {
        _bang = ctx.Document.SelectedEntities().OfType<CadTable>().FirstOrDefault();
        Hoi(ctx);
    }

    private void Hoi(CommandContext ctx)
    {
        // Free text is requested only once a table is known.
        ExpectsFreeText = _bang != null;
        Prompt = _bang == null ? "Chọn bảng:" : "Tệp CSV nguồn (- để gỡ liên kết):";
        if (_bang != null && LienKetBangTinh.CoLienKet(_bang))
            ctx.Msg("DATALINK: bảng đang liên kết " + LienKetBangTinh.LayNguonLuuTru(_bang));
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Once a table is held, further clicks are ignored.
        if (_bang != null) return CommandResult.Continue;
        // When several tables lie under the pick point, the last one returned is taken.
        _bang = SelectionService.PickEntities(ctx.Document, point, ImpliedSelect.PickTol(ctx), ctx.Settings, false, false, false)
            .OfType<CadTable>().LastOrDefault();
        if (_bang == null) ctx.Msg("DATALINK: không trúng bảng nào.");
        Hoi(ctx);
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_bang is not { } bang) return CommandResult.Continue;
        var t = SaveAsCommand.NormalizePath(text);
        if (t.Length == 0) return OnEnter(ctx);
        // The snapshot is taken before any change, so undo can bring back both the content and the
        // link state.
        var truoc = LienKetBangTinh.ChupBang(bang);
        if (t == "-")
        {
            LienKetBangTinh.GoLienKet(bang);
            ctx.Msg("DATALINK: đã gỡ liên kết.");
        }
        else
        {
            string[][] o;
            // A read failure keeps the command active for another path. The table is untouched
            // because nothing has been written yet.
            try { o = TableImportCommand.ParseCsv(File.ReadAllText(t)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ctx.Msg("DATALINK: không đọc được tệp — " + ex.Message);
                return CommandResult.Continue;
            }
            // An empty CSV leaves the table as it is and records no undo.
            if (LienKetBangTinh.KhongCoDuLieu(o))
            {
                ctx.Msg("DATALINK: tệp rỗng — bảng giữ nguyên.");
                return CommandResult.Continue;
            }
            LienKetBangTinh.DoNoiDung(bang, o);
            // The link stores the full source path together with the document's file path and the
            // loaded rows.
            LienKetBangTinh.GhiLienKet(bang, Path.GetFullPath(t), ctx.Document.FilePath, o);
            ctx.Msg($"DATALINK: bảng liên kết {t} ({o.Length} hàng).");
        }
        DatalinkupdateCommand.GhiUndo(ctx, "DATALINK", [(bang, truoc, LienKetBangTinh.ChupBang(bang))]);
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
