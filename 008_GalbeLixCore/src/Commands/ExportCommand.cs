namespace GalbeLix.Core.Commands;

/// <summary>
/// EXPORT (EXP): ghi bản vẽ theo đuôi tệp — .dxf/.dwg qua bộ xuất CAD, .pdf qua bộ in PDF, .svg qua bộ in SVG.
/// <see cref="ApplyExport"/> là lối chung của DXFOUT / EXPORTPDF (định dạng ép sẵn, tên thiếu đuôi được thêm đuôi).
/// </summary>
public sealed class ExportCommand : CadCommandBase
{
    public override string Name => "EXPORT";

    public override void Start(CommandContext ctx)
    {
        Prompt = "Đường dẫn tệp xuất (.dxf / .dwg / .pdf / .svg):";
        ctx.Msg("EXPORT");
    }

    public override CommandResult OnText(string text, CommandContext ctx) => ApplyExport(ctx, null, text);

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("EXPORT: cần đường dẫn tệp để ghi.");
        return CommandResult.Continue;
    }

    /// <param name="format">Định dạng ép (DXF, PDF, SVG) hoặc null = theo đuôi tệp.</param>
    public static CommandResult ApplyExport(CommandContext ctx, string? format, string rawPath)
    {
        var path = SaveAsCommand.NormalizePath(rawPath);
        var ten = format ?? "EXPORT";
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg($"{ten}: đường dẫn không hợp lệ.");
            return CommandResult.Continue;
        }
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (format != null)
        {
            var muon = "." + format.ToLowerInvariant();
            if (ext.Length == 0) { path += muon; ext = muon; }
            else if (ext != muon && !(muon == ".dxf" && ext == ".dwg"))
            {
                ctx.Msg($"{ten}: tệp phải có đuôi {muon}.");
                return CommandResult.Continue;
            }
        }
        Action<string>? ghi = ext switch
        {
            ".dxf" or ".dwg" => ctx.DxfExport,
            ".pdf" => ctx.PdfExport,
            ".svg" => ctx.PlotExport,
            _ => null,
        };
        if (ext is not (".dxf" or ".dwg" or ".pdf" or ".svg"))
        {
            ctx.Msg($"{ten}: không hỗ trợ đuôi '{ext}' — dùng .dxf, .dwg, .pdf hoặc .svg.");
            return CommandResult.Continue;
        }
        if (ghi is null)
        {
            ctx.Msg($"{ten}: không có bộ xuất {ext} (App chưa wire).");
            return CommandResult.Completed;
        }
        try
        {
            ghi(path);
            ctx.Msg($"{ten}: đã ghi " + path);
            foreach (var w in ctx.Document.ExportWarnings) ctx.Msg($"{ten}: " + w);
        }
        catch (Exception ex)
        {
            ctx.Msg($"{ten}: lỗi — " + ex.Message);
        }
        return CommandResult.Completed;
    }
}
