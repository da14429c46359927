/*
 * Exports the document's schedule to a CSV file: Start asks for a path, then OnText writes the
 * bytes from ScheduleCsvBuilder to that path and reports the file format.
 */
using GalbeLix.Core.Commands;

namespace GalbeLix.Aec.Commands;

public sealed class ScheduleCommand : CadCommandBase
{
    public override string Name => "SCHEDULE";

    public override void Start(CommandContext ctx)
    {
        Prompt = "Đường dẫn file CSV schedule:";
        ctx.Msg("SCHEDULE door/window");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Removes surrounding spaces and then quotes, so a path pasted inside quotation marks
        // still resolves.
        var path = text.Trim().Trim('"');
        var bytes = ScheduleCsvBuilder.BuildUtf8Bytes(ctx.Document, true, ',');
        File.WriteAllBytes(path, bytes);
        ctx.Msg("Đã xuất " + path + " (UTF-8 BOM). Excel: mở bằng Data > From Text/CSV, encoding UTF-8, chọn dấu phân cách là dấu phẩy. File luôn dùng dấu phẩy và số thập phân dùng dấu chấm, kể cả khi máy đặt locale Việt Nam.");
        return CommandResult.Completed;
    }
}
