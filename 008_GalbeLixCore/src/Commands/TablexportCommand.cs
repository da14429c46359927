/*
 * Writes the cells of one selected table to a CSV file. Start accepts exactly one selected table
 * and only then asks for a path. OnText checks the selection again, builds the text with DungCsv
 * and writes it with CsvGhi.GhiTep. A write failure is reported as a message instead of escaping
 * from the command.
 */
using System.Text;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands {
    /// <summary>TABLEXPORT: chọn một phần tử bảng rồi chạy lệnh này để xuất bảng ra CSV.</summary>
    public sealed class TablexportCommand : CadCommandBase {
        public override string Name => "TABLEXPORT";

        public override void Start(CommandContext ctx) {
            var chon = ctx.Document.SelectedEntities().OfType<CadTable>().ToList();
            // With zero or several tables selected, Start reports the problem and returns without
            // setting a prompt.
            if (chon.Count == 0) { ctx.Msg("TABLEXPORT: chọn một bảng trước rồi chạy lại lệnh."); return; }
            if (chon.Count > 1) { ctx.Msg($"TABLEXPORT: đang chọn {chon.Count} bảng — chọn đúng một cái rồi chạy lại."); return; }
            ExpectsFreeText = true;
            Prompt = "Đường dẫn tệp CSV để ghi:";
            ctx.Msg($"TABLEXPORT — xuất bảng {chon[0].Rows}×{chon[0].Cols} ra CSV.");
        }

        public override CommandResult OnText(string text, CommandContext ctx) {
            // The selection is read again because it may have changed while the path was being
            // typed. If it no longer holds exactly one table, the command ends.
            var chon = ctx.Document.SelectedEntities().OfType<CadTable>().ToList();
            if (chon.Count != 1) { ctx.Msg("TABLEXPORT: cần đúng một bảng được chọn."); return CommandResult.Completed; }
            var target = SaveAsCommand.NormalizePath(text);
            // An unusable path returns Continue so another can be entered, while a failed write
            // ends the command.
            if (string.IsNullOrWhiteSpace(target)) { ctx.Msg("TABLEXPORT: đường dẫn không hợp lệ."); return CommandResult.Continue; }
            var bang = chon[0];
            try { CsvGhi.GhiTep(target, DungCsv(bang)); }
            catch (Exception ex) { ctx.Msg("TABLEXPORT: không ghi được tệp — " + ex.Message); return CommandResult.Completed; }
            ctx.Msg($"TABLEXPORT: đã ghi {bang.Rows} hàng × {bang.Cols} cột vào {target}");
            return CommandResult.Completed;
        }

        public override CommandResult OnEnter(CommandContext ctx) {
            ctx.Msg("TABLEXPORT: cần đường dẫn tệp CSV để ghi.");
            return CommandResult.Continue;
        }

        /// <summary>Lưới ô thành CSV, mỗi hàng một dòng, mỗi ô lấy qua `GetCell`.</summary>
        public static string DungCsv(CadTable bang) {
            var sb = new StringBuilder();
            // Cells are read row by row, so a 2×3 table yields two lines of three cells each, and
            // a table with no rows yields an empty string.
            for (int dong = 0; dong < bang.Rows; dong++) {
                var o = new List<string>();
                for (int cot = 0; cot < bang.Cols; cot++) { o.Add(bang.GetCell(dong, cot)); }
                sb.AppendLine(CsvGhi.Dong(o));
            }
            return sb.ToString();
        }
    }
}
