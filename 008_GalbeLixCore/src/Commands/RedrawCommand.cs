namespace GalbeLix.Core.Commands;

/// <summary>
/// REDRAW (AutoCAD R24): vẽ lại viewport hiện hành. Đây là lệnh vẽ lại ngay, không
/// chạy tương tác và không sửa tài liệu, nên không đưa vào undo — chỉ echo dòng
/// lệnh và vẽ lại.
///
/// Scope khác REGEN: chỉ vẽ lại màn hình, không dựng lại spatial index. Dòng lệnh
/// cho biết số entity được vẽ lại.
/// </summary>
public sealed class RedrawCommand : CadCommandBase
{
    public override string Name => "REDRAW";

    public override void Start(CommandContext ctx)
    {
        // Runs at once and releases the active command; there is no prompt to answer, and the
        // document is unchanged, so nothing is pushed to undo.
        Apply(ctx);
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>Vẽ lại toàn viewport, không đổi document.</summary>
    public static CommandResult Apply(CommandContext ctx)
    {
        // The count is of active entities only and is for the status line; counting them does not
        // change the document.
        var entityCount = ctx.Document.ActiveEntities.Count();
        ctx.Redraw();
        ctx.Msg(FormatStatus(entityCount));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Vạch rõ scope nhỏ hơn REGEN: chỉ vẽ lại màn hình, không đụng hình học.
    /// </summary>
    public static string FormatStatus(int entityCount) =>
        $"REDRAW: vẽ lại màn hình ({entityCount} entity) — không dựng lại spatial index, dùng REGEN nếu hình học đã đổi.";
}
