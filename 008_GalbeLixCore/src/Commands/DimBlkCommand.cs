namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMBLK: tên block mũi tên mặc định cho MỌI kích thước khi đầu đó đang là
/// <c>DimArrowType.Block</c> và block name đó trống. Nhập <c>.</c> = xóa
/// (= mũi tên đặc mặc định). Settings lưu tên block.
/// </summary>
public sealed class DimBlkCommand : CadCommandBase
{
    public const string DefaultDimBlk = "";
    public const string ClearToken = ".";

    public override string Name => "DIMBLK";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.DimBlk ?? "";
        Prompt = "DIMBLK (tên block mũi tên hai đầu; . = xóa → mũi tên đặc mặc định):";
        ctx.Msg($"DIMBLK hiện tại: {FormatDimBlk(current)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        // Blank text changes nothing and keeps the prompt open; only Enter through OnEnter ends
        // the command.
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        // A single dot clears the name to empty, which means the default filled arrow; the block
        // name is not checked for existence here.
        var value = trimmed == ClearToken ? DefaultDimBlk : trimmed;
        ctx.Settings.DimBlk = value;
        ctx.Msg($"DIMBLK: {FormatDimBlk(value)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>
    /// An empty name is shown as a placeholder so the message never ends with an empty value.
    /// </summary>
    public static string FormatDimBlk(string dimBlk) =>
        string.IsNullOrEmpty(dimBlk) ? "(trống)" : dimBlk;
}
