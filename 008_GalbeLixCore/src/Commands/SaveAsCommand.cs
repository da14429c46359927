namespace GalbeLix.Core.Commands;

/// <summary>
/// SAVEAS: lưu bản vẽ thành tệp dự án <c>.zalletia.json</c> (tên không có đuôi được thêm đuôi);
/// đường dẫn <c>.dxf</c> / <c>.dwg</c> đi qua bộ xuất CAD. <see cref="NormalizePath"/> là quy tắc chung
/// cho mọi lệnh nhận đường dẫn.
/// </summary>
public sealed class SaveAsCommand : CadCommandBase
{
    public const string DuoiDuAn = ".zalletia.json";

    public override string Name => "SAVEAS";

    public override void Start(CommandContext ctx)
    {
        var hienTai = ctx.Document.FilePath;
        Prompt = string.IsNullOrWhiteSpace(hienTai) ? "Lưu thành (đường dẫn tệp):" : $"Lưu thành <{hienTai}>:";
        ctx.Msg("SAVEAS");
    }

    public override CommandResult OnText(string text, CommandContext ctx) => ApplySaveAs(ctx, text);

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (!string.IsNullOrWhiteSpace(ctx.Document.FilePath))
            return ApplySaveAs(ctx, ctx.Document.FilePath!);
        ctx.Msg("SAVEAS: nhập đường dẫn tệp.");
        return CommandResult.Continue;
    }

    public static CommandResult ApplySaveAs(CommandContext ctx, string rawPath)
    {
        var path = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("SAVEAS: đường dẫn không hợp lệ.");
            return CommandResult.Continue;
        }
        try
        {
            if (OpenCommand.LaBanVeCad(path))
            {
                if (ctx.DxfExport is null) { ctx.Msg("SAVEAS: không có bộ xuất DXF/DWG."); return CommandResult.Completed; }
                ctx.DxfExport(path);
            }
            else
            {
                if (!IsZalleTiaJsonPath(path)) path += DuoiDuAn;
                if (ctx.SaveProjectAs is null) { ctx.Msg("SAVEAS: không có bộ lưu dự án (App chưa wire)."); return CommandResult.Completed; }
                ctx.SaveProjectAs(path);
                ctx.Document.FilePath = path;
            }
            ctx.Msg("SAVEAS: đã lưu " + path);
        }
        catch (Exception ex)
        {
            ctx.Msg("SAVEAS: lỗi — " + ex.Message);
        }
        return CommandResult.Completed;
    }

    /// <summary>Bỏ khoảng trắng và cặp ngoặc kép bao quanh (đường dẫn dán từ Explorer); null → "".</summary>
    public static string NormalizePath(string? raw)
    {
        var s = (raw ?? "").Trim();
        if (s.Length >= 2 && s[0] == '"' && s[^1] == '"') s = s[1..^1].Trim();
        return s;
    }

    /// <summary>Tệp dự án gốc: đuôi <c>.zalletia.json</c>, không phân biệt hoa thường.</summary>
    public static bool IsZalleTiaJsonPath(string? path)
        => !string.IsNullOrWhiteSpace(path) && path.Trim().EndsWith(DuoiDuAn, StringComparison.OrdinalIgnoreCase);
}
