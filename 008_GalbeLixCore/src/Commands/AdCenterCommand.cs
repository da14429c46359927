using System;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// ADCENTER — liệt kê block của bản vẽ và chèn block theo tên qua INSERT.
    /// </summary>
    public sealed class AdCenterCommand : CadCommandBase
    {
        public override string Name => "ADCENTER";

        public override void Start(CommandContext ctx)
        {
            // The catalog prints at start so block names are visible before the prompt.
            Prompt = "Tên block để chèn (Enter để liệt kê lại):";
            ctx.Msg("ADCENTER — thư viện block của bản vẽ.");
            EchoCatalog(ctx);
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            // Enter relists and keeps the command open for another name.
            EchoCatalog(ctx);
            return CommandResult.Continue;
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            var name = text.Trim();
            if (name.Length == 0) return OnEnter(ctx);
            return BeginInsert(ctx, name);
        }

        /// <summary>In danh mục block của bản vẽ.</summary>
        public static void EchoCatalog(CommandContext ctx)
        {
            var doc = ctx.Document;
            // An empty block table prints a hint instead of the count and list.
            if (doc.Blocks.Count == 0)
            {
                ctx.Msg("ADCENTER: bản vẽ chưa có block nào. Dùng BLOCK hoặc WBLOCK để tạo.");
                return;
            }
            ctx.Msg($"ADCENTER: {doc.Blocks.Count} block.");
            foreach (var line in FormatCatalog(doc))
                ctx.Msg("  " + line);
        }

        /// <summary>
        /// Toàn bộ block của bản vẽ theo tên, mỗi định nghĩa một dòng.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> FormatCatalog(ProjectDocument doc)
            => doc.Blocks.Values
                .OrderBy(d => d.Name, System.StringComparer.OrdinalIgnoreCase)
                .Select(FormatBlockLine)
                .ToList();

        /// <summary>"Tên — N entity, M attribute" — số attribute đếm như ATTSYNC.</summary>
        public static string FormatBlockLine(BlockDefinition def)
        {
            int attributes = AttsyncCommand.CollectAttdefs(def).Count;
            return $"{def.Name} — {def.Entities.Count} entity, {attributes} attribute";
        }

        /// <summary>
        /// Chuyển sang INSERT với tên block. Block không có trong bản vẽ bị chặn
        /// ngay tại đây.
        /// </summary>
        public static CommandResult BeginInsert(CommandContext ctx, string blockName)
        {
            if (!ctx.Document.Blocks.TryGetValue(blockName, out var def))
            {
                // A missing name returns Continue so another name can be typed at the same prompt.
                ctx.Msg($"ADCENTER: không có block '{blockName}'. Enter để xem danh sách.");
                return CommandResult.Continue;
            }
            // Không có bộ lệnh để chain, hoặc tên block có khoảng trắng:
            // hướng dẫn chèn bằng tay.
            if (ctx.Commands == null || def.Name.Any(char.IsWhiteSpace))
            {
                ctx.Msg($"ADCENTER: {FormatBlockLine(def)}. Chạy INSERT rồi gõ tên block này để chèn.");
                return CommandResult.Completed;
            }
            // The chained line uses the stored definition's name, not the typed text. The command
            // then reports Chained because INSERT takes over.
            ctx.Msg($"ADCENTER: chèn {FormatBlockLine(def)}.");
            ctx.Commands.CompleteAndChain($"INSERT {def.Name}", ctx);
            return CommandResult.Chained;
        }
    }
}
