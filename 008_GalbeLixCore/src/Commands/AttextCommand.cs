/*
 * Exports the attribute values of block inserts to a CSV file through a two-step prompt. Start
 * counts the exportable inserts with Gom and asks for a path only when there is at least one.
 * OnText normalizes the path, builds the CSV again with Gom from the document as it is at that
 * moment, and writes it with CsvGhi.GhiTep. A bare Enter keeps asking for the path instead of
 * ending the command.
 */
using System.Globalization;
using System.Text;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands {
    public sealed class AttextCommand : CadCommandBase {
        public override string Name => "ATTEXT";

        public override void Start(CommandContext ctx) {
            // Only the row count is used here. The CSV text is built again in OnText, so the
            // export reflects the document at the time the path is entered.
            var (rows, _) = Gom(ctx.Document);
            // With nothing to export, Start returns without setting a prompt or free-text mode.
            if (rows == 0) { ctx.Msg("ATTEXT: không có khối nào mang thuộc tính để trích."); return; }
            ExpectsFreeText = true;
            Prompt = "Đường dẫn tệp CSV để ghi:";
            ctx.Msg($"ATTEXT — trích thuộc tính của {rows} bản chèn khối ra CSV.");
        }

        public override CommandResult OnText(string text, CommandContext ctx) {
            var target = SaveAsCommand.NormalizePath(text);
            if (string.IsNullOrWhiteSpace(target)) { ctx.Msg("ATTEXT: đường dẫn không hợp lệ."); return CommandResult.Continue; }
            var (n, csv) = Gom(ctx.Document);
            if (n == 0) { ctx.Msg("ATTEXT: không có khối nào mang thuộc tính để trích."); return CommandResult.Completed; }
            try { CsvGhi.GhiTep(target, csv); }
            catch (Exception ex) { ctx.Msg("ATTEXT: không ghi được tệp — " + ex.Message); return CommandResult.Completed; }
            ctx.Msg($"ATTEXT: đã ghi {n} dòng vào {target}");
            return CommandResult.Completed;
        }

        public override CommandResult OnEnter(CommandContext ctx) {
            ctx.Msg("ATTEXT: cần đường dẫn tệp CSV để ghi.");
            return CommandResult.Continue;
        }

        /// <summary>Gom thuộc tính của từng bản chèn khối mang thuộc tính thành CSV: chọn bản chèn
        /// thì trích riêng nhóm đó, không thì trích tất cả. Mỗi dòng là một bản chèn — `BLOCK,X,Y`
        /// rồi các tag theo thứ tự chữ cái.</summary>
        public static (int rows, string csv) Gom(ProjectDocument doc) {
            var chon = doc.SelectedEntities().OfType<CadBlockReference>().ToList();
            var bangs = (chon.Count > 0 ? chon : doc.ActiveEntities.OfType<CadBlockReference>().ToList())
                .Where(b => b.AttributeValues.Count > 0).ToList();
            if (bangs.Count == 0) { return (0, ""); }
            // Column tags are merged case-insensitively and then sorted. Tags {A, b} on one insert
            // and {a, C} on another give three tag columns, and the A/a column is spelled the way
            // it was first met.
            var tags = bangs.SelectMany(b => b.AttributeValues.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();
            var sb = new StringBuilder();
            sb.AppendLine(CsvGhi.Dong(["BLOCK", "X", "Y", .. tags]));
            foreach (var b in bangs) {
                var o = new List<string> {
                    b.BlockName,
                    b.Insertion.X.ToString("0.###", CultureInfo.InvariantCulture),
                    b.Insertion.Y.ToString("0.###", CultureInfo.InvariantCulture) };
                // A tag missing from this insert leaves an empty cell, so every row is as wide as
                // the header.
                foreach (var t in tags) { o.Add(b.AttributeValues.TryGetValue(t, out var v) ? v : ""); }
                sb.AppendLine(CsvGhi.Dong(o));
            }
            return (bangs.Count, sb.ToString());
        }
    }
}
