/*
 * Reads one text entry and stores it in ctx.Settings.DimBlk2 as the arrow block name for the
 * second end of dimensions, with "." clearing it to an empty string; the value is echoed through
 * FormatDimBlk2 and the drawing is redrawn.
 */
namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMBLK2: tên block mũi tên cho đầu 2 mọi kích thước (ghi đè DIMBLK). Nhập
/// <c>.</c> = xóa → fall back về DIMBLK.
/// </summary>
public sealed class DimBlk2Command : CadCommandBase
{
    public const string DefaultDimBlk2 = "";
    public const string ClearToken = ".";

    public override string Name => "DIMBLK2";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.DimBlk2 ?? "";
        Prompt = "DIMBLK2 (tên block mũi tên đầu 2; . = xóa → dùng DIMBLK):";
        ctx.Msg($"DIMBLK2 hiện tại: {FormatDimBlk2(current)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        // Blank input leaves the setting unchanged and keeps waiting, while Enter alone completes
        // without any change.
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        var value = trimmed == ClearToken ? DefaultDimBlk2 : trimmed;
        ctx.Settings.DimBlk2 = value;
        ctx.Msg($"DIMBLK2: {FormatDimBlk2(value)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static string FormatDimBlk2(string dimBlk2) =>
        string.IsNullOrEmpty(dimBlk2) ? "(trống)" : dimBlk2;
}
