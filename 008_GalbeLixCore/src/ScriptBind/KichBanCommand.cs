/*
 * Prompts for a script file path as free text, reads the file and runs it on the drawing through
 * NoiKichBan.Chay, using the file name as the run's label. The script's output lines are echoed
 * first. After them comes either a success line with the step count or the error followed by
 * whether the drawing was rolled back. Pressing Enter with no text, an empty path, a missing file
 * or an I/O or access error cancels the command.
 */
using System;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;
using GalbeLix.Core.Sheets;
using GalbeLix.Core.Script;

namespace GalbeLix.Core.ScriptBind
{
    /// <summary>
    /// Lệnh KICHBAN: đọc một tệp kịch bản và chạy nó trên bản vẽ; thất bại thì báo lỗi
    /// và cho biết bản vẽ đã được hoàn tác hay chưa bị đổi.
    /// </summary>
    public sealed class KichBanCommand : CadCommandBase
    {
        public override string Name => "KICHBAN";

        public override void Start(CommandContext ctx)
        {
            ExpectsFreeText = true;
            Prompt = "Tệp kịch bản (.mps):";
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            ctx.Msg(Name + ": chưa nhập tệp kịch bản.");
            return CommandResult.Cancelled;
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // Whitespace is trimmed first and then surrounding double quotes, so a pasted quoted
            // path still resolves.
            string path = (text ?? "").Trim().Trim('"');
            if (path.Length == 0) { ctx.Msg(Name + ": chưa nhập tệp kịch bản."); return CommandResult.Cancelled; }
            string nguon;
            try
            {
                // The existence check sits inside the try. Only IOException and
                // UnauthorizedAccessException are caught, and any other exception propagates.
                if (!System.IO.File.Exists(path)) { ctx.Msg(Name + ": không thấy tệp '" + path + "'."); return CommandResult.Cancelled; }
                nguon = System.IO.File.ReadAllText(path);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            { ctx.Msg($"{Name}: không đọc được '{path}' — {ex.Message}"); return CommandResult.Cancelled; }
            // Nhãn của lần chạy là tên tệp kịch bản.
            string nhan = System.IO.Path.GetFileNameWithoutExtension(path);
            // A file name that is blank, e.g. a path ".mps" whose name without extension is empty,
            // falls back to the command name as the label.
            var ketQua = NoiKichBan.Chay(ctx, string.IsNullOrWhiteSpace(nhan) ? Name : nhan,
                nguon, null, null, null);
            // Output lines are printed whether the run succeeded or failed.
            foreach (string dong in ketQua.DongRa) ctx.Msg(dong);
            if (ketQua.ThanhCong)
            {
                ctx.Msg(Name + ": chạy xong '" + nhan + "' (" + ketQua.SoBuocDaDung + " bước). "
                    + "Một lần Ctrl+Z trả lại toàn bộ.");
                return CommandResult.Completed;
            }
            ctx.Msg(Name + ": " + ketQua.Loi);
            // DaHoanTac chooses between the rolled-back message and the drawing-untouched message.
            ctx.Msg(ketQua.DaHoanTac
                ? Name + ": đã hoàn tác sạch — bản vẽ y như trước khi chạy."
                : Name + ": kịch bản chưa đổi gì trên bản vẽ.");
            return CommandResult.Cancelled;
        }
    }
}
