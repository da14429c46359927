/*
 * ONLINEDOCS does all its work in Start. It takes the folder of the document's file path, falling
 * back to the process's current directory, then passes it to the OpenDocument hook, else OpenUrl,
 * or only prints it when neither is wired.
 */
using System.IO;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>ONLINEDOCS</c> — open the project folder in the OS.
/// </summary>
public sealed class OnlineDocsCommand : CadCommandBase
{
    public override string Name => "ONLINEDOCS";

    public override void Start(CommandContext ctx)
    {
        var folder = ResolveProjectFolder(ctx.Document);
        ctx.Msg("ONLINEDOCS: ZalleTia không có kho tài liệu đám mây — lệnh mở thư mục dự án cục bộ.");
        // OpenDocument is preferred; OpenUrl receives the same plain folder path.
        if (ctx.OpenDocument is not null)
        {
            ctx.OpenDocument(folder);
            ctx.Msg("ONLINEDOCS: đã mở " + folder);
        }
        else if (ctx.OpenUrl is not null)
        {
            ctx.OpenUrl(folder);
            ctx.Msg("ONLINEDOCS: đã mở " + folder);
        }
        else
        {
            ctx.Msg("ONLINEDOCS: " + folder + " (App chưa wire OpenDocument/OpenUrl).");
        }
        Prompt = "";
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static string ResolveProjectFolder(ProjectDocument doc)
    {
        // For a file path such as "proj/plan.cad" the result is "proj". An unsaved document with
        // no path uses the current directory.
        var file = doc.FilePath;
        if (!string.IsNullOrWhiteSpace(file))
        {
            var dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                return dir;
            }
        }

        return Directory.GetCurrentDirectory();
    }
}
