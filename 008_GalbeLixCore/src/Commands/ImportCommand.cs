/*
 * Merges a .dxf or .dwg file into the open drawing through an importer delegate held by the
 * context. The path is normalised through the save-as helper and then checked in order: not blank,
 * right extension, file exists, importer present. Failures of the first three checks return
 * Continue so another path can be typed, while a missing importer or a thrown exception completes
 * the command. After a successful merge, each import warning in the document is printed and the
 * view is redrawn.
 */
using System.IO;

namespace GalbeLix.Core.Commands;

/// <summary>
/// IMPORT — merge .dwg/.dxf vào drawing đang mở qua <see cref="CommandContext.ImportDwg"/>.
/// </summary>
public sealed class ImportCommand : CadCommandBase
{
    public override string Name => "IMPORT";

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        Prompt = "Đường dẫn file (.dxf / .dwg):";
        ctx.Msg("IMPORT");
    }

    /// <inheritdoc />
    public override CommandResult OnText(string text, CommandContext ctx) => ApplyImport(ctx, text);

    /// <inheritdoc />
    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("IMPORT: nhập đường dẫn file (.dxf hoặc .dwg).");
        return CommandResult.Continue;
    }

    /// <summary>Kiểm tra đường dẫn rồi merge file vào drawing hiện tại; báo các cảnh báo nhập.</summary>
    public static CommandResult ApplyImport(CommandContext ctx, string rawPath)
    {
        // The same normalisation as save-as is used, so both commands accept the same path
        // spellings.
        var path = SaveAsCommand.NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("IMPORT: đường dẫn không hợp lệ.");
            return CommandResult.Continue;
        }

        // The extension check runs before the disk check, so a path like "a.txt" is rejected even
        // if the file exists.
        if (!IsDwgOrDxfPath(path))
        {
            ctx.Msg("IMPORT: file phải có đuôi .dxf hoặc .dwg.");
            return CommandResult.Continue;
        }

        if (!File.Exists(path))
        {
            ctx.Msg("IMPORT: file không tồn tại.");
            return CommandResult.Continue;
        }

        // Without an importer the command completes instead of waiting, since a retyped path would
        // hit the same case.
        if (ctx.ImportDwg == null)
        {
            ctx.Msg("IMPORT: không có DWG importer (App chưa wire).");
            return CommandResult.Completed;
        }

        try
        {
            ctx.ImportDwg(path);
            ctx.Msg("IMPORT: đã nhập (merge) " + path);
            // The warnings are read from the document after the import, so they reflect this merge
            // as the importer left them.
            foreach (var w in ctx.Document.ImportWarnings)
                ctx.Msg("IMPORT: " + w);
            ctx.Redraw();
            return CommandResult.Completed;
        }
        catch (Exception ex)
        {
            // Any exception from the importer is reported by its message only, and the command
            // ends.
            ctx.Msg("IMPORT: lỗi — " + ex.Message);
            return CommandResult.Completed;
        }
    }

    public static bool IsDwgOrDxfPath(string path)
    {
        // The extension is compared case-insensitively, so "PLAN.DXF" is accepted.
        var ext = Path.GetExtension(path);
        return ext.Equals(".dxf", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".dwg", StringComparison.OrdinalIgnoreCase);
    }
}
