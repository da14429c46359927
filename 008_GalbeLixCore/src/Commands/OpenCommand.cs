/*
 * Opens a drawing or project file from a typed path. It normalizes the path, checks its extension
 * and hands it to the LoadProject callback on the context. ApplyOpen is static, so other code can
 * open a file the same way, and load errors are caught and shown as a message.
 */
using System;
using System.IO;

namespace GalbeLix.Core.Commands
{
    public sealed class OpenCommand : CadCommandBase
    {
        public override string Name => "OPEN";

        public override void Start(CommandContext ctx)
        {
            Prompt = "Duong dan file (.dwg / .dxf / .zalletia.json):";
            ctx.Msg("OPEN");
        }

        public override CommandResult OnText(string text, CommandContext ctx)
            => ApplyOpen(ctx, text);

        /// <summary>
        /// Enter without a path repeats the hint and returns Continue instead of finishing.
        /// </summary>
        public override CommandResult OnEnter(CommandContext ctx)
        {
            ctx.Msg("OPEN: nhap duong dan file (.dwg / .dxf / .zalletia.json).");
            return CommandResult.Continue;
        }

        /// <summary>
        /// The checks run in order. A blank normalized path or an unsupported extension returns
        /// Continue, while a missing loader or any load attempt, failed or not, returns Completed.
        /// </summary>
        public static CommandResult ApplyOpen(CommandContext ctx, string rawPath)
        {
            string path = SaveAsCommand.NormalizePath(rawPath);
            if (string.IsNullOrWhiteSpace(path))
            {
                ctx.Msg("OPEN: đường dẫn không hợp lệ.");
                return CommandResult.Continue;
            }

            // Accepted extensions are .dwg or .dxf (any case) and whatever IsZalleTiaJsonPath
            // allows.
            if (!SaveAsCommand.IsZalleTiaJsonPath(path) && !LaBanVeCad(path))
            {
                ctx.Msg("OPEN: chi mo duoc .dwg, .dxf hoac .zalletia.json.");
                return CommandResult.Continue;
            }

            if (ctx.LoadProject is null)
            {
                ctx.Msg("OPEN: không có project loader (App chưa wire).");
                return CommandResult.Completed;
            }

            // Any exception from the loader is caught and only its message is shown.
            try
            {
                ctx.LoadProject(path);
                ctx.Msg("OPEN: đã mở " + path);
                return CommandResult.Completed;
            }
            catch (Exception ex)
            {
                ctx.Msg("OPEN: loi — " + ex.Message);
                return CommandResult.Completed;
            }
        }

        /// <summary>
        /// Path.GetExtension returns the last extension with its dot, so "Plan.DWG" matches but
        /// "plan.dwg.bak" does not.
        /// </summary>
        public static bool LaBanVeCad(string path)
        {
            var ext = Path.GetExtension(path);
            return ext.Equals(".dwg", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".dxf", StringComparison.OrdinalIgnoreCase);
        }
    }
}
