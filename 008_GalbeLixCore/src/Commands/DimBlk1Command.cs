/*
 * Reads one text entry and stores it in ctx.Settings.DimBlk1 as the arrow block name for the first
 * end of dimensions, with "." clearing it to an empty string; the value is echoed through
 * FormatDimBlk1 and the drawing is redrawn.
 */
namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMBLK1: tên block mũi tên cho đầu 1 mọi kích thước (ghi đè DIMBLK). Nhập
/// <c>.</c> = xóa → fall back về DIMBLK.
/// </summary>
public sealed class DimBlk1Command : CadCommandBase
{
    public const string DefaultDimBlk1 = "";
    public const string ClearToken = ".";

    public override string Name => "DIMBLK1";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.DimBlk1 ?? "";
        Prompt = "DIMBLK1 (tên block mũi tên đầu 1; . = xóa → dùng DIMBLK):";
        ctx.Msg($"DIMBLK1 hiện tại: {FormatDimBlk1(current)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        // Blank input leaves the setting unchanged and keeps waiting, while Enter alone completes
        // without any change.
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        var value = trimmed == ClearToken ? DefaultDimBlk1 : trimmed;
        ctx.Settings.DimBlk1 = value;
        ctx.Msg($"DIMBLK1: {FormatDimBlk1(value)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static string FormatDimBlk1(string dimBlk1) =>
        string.IsNullOrEmpty(dimBlk1) ? "(trống)" : dimBlk1;
}
