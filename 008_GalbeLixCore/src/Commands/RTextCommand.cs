/*
 * Reads a text file chosen by path and turns its line breaks into the multiline paragraph code. It
 * then places one multiline text at a picked point and records the source path under the new
 * text's Id. The path must be accepted before a point is taken, and Enter cancels at either stage.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// RTEXT: chữ nhiều dòng lấy nội dung từ một tệp văn bản; đường dẫn tệp ghi vào
/// <c>Document.RTextPaths</c> theo Id chữ để làm mới / lưu cùng dự án.
/// </summary>
public sealed class RTextCommand : CadCommandBase
{
    private string? _path;
    private string _content = "";

    public override string Name => "RTEXT";

    public override void Start(CommandContext ctx)
    {
        _path = null;
        ExpectsFreeText = true;
        Prompt = "Tệp văn bản nguồn:";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Once a file is loaded, further text is refused and only a point is accepted.
        if (_path != null) { ctx.Msg("RTEXT: chỉ điểm đặt chữ."); return CommandResult.Continue; }
        var path = SaveAsCommand.NormalizePath(text);
        if (path.Length == 0 || !File.Exists(path))
        {
            ctx.Msg("RTEXT: không thấy tệp " + (path.Length == 0 ? "(trống)" : path));
            return CommandResult.Continue;
        }
        // CRLF is normalized first, trailing newlines are dropped, and each remaining newline
        // becomes \P; for example "a\r\nb\r\n" becomes "a\Pb".
        try { _content = File.ReadAllText(path).Replace("\r\n", "\n").TrimEnd('\n').Replace("\n", "\\P"); }
        catch (Exception ex) { ctx.Msg("RTEXT: không đọc được tệp — " + ex.Message); return CommandResult.Continue; }
        _path = path;
        ExpectsFreeText = false;
        Prompt = "Điểm đặt chữ:";
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // A point is refused until a readable file has been accepted.
        if (_path == null) { ctx.Msg("RTEXT: nhập đường dẫn tệp trước."); return CommandResult.Continue; }
        var chu = new CadText { Position = point, Content = _content, Height = ctx.Settings.TextSize, IsMultiline = true };
        var doc = ctx.Document;
        var path = _path;
        ctx.AddNewWithUndo(chu, "RTEXT");
        doc.RTextPaths[chu.Id] = path;
        ctx.Msg("RTEXT: " + path);
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Cancelled;
}
