/*
 * Stores a dimension text style name in ctx.Settings.DimTxsty. The token "." and a null or empty
 * stored value both resolve to "Standard". Any other non-blank text is stored as typed, after
 * trimming, without checking that the style exists.
 */
namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMTXSTY — chuỗi tên kiểu chữ cho kích thước. Rỗng hoặc "." → "Standard". Engine vẫn dùng font hệ thống.
/// </summary>
public sealed class DimTxstyCommand : CadCommandBase
{
    public const string DefaultDimTxsty = "Standard";
    public const string ClearToken = ".";

    public override string Name => "DIMTXSTY";

    public override void Start(CommandContext ctx)
    {
        // An empty or null stored name is shown as the default.
        string current = string.IsNullOrEmpty(ctx.Settings.DimTxsty) ? DefaultDimTxsty : ctx.Settings.DimTxsty;
        Prompt = "DIMTXSTY (kiểu chữ kích thước; . = Standard):";
        ctx.Msg("DIMTXSTY hiện tại: " + FormatDimTxsty(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();
        if (string.IsNullOrEmpty(input))
        {
            return CommandResult.Continue;
        }

        // Only an exact "." is replaced. ". " already lost its space in Trim, while ".." is stored
        // as typed.
        string parsed = input == ClearToken ? DefaultDimTxsty : input;
        ctx.Settings.DimTxsty = parsed;
        ctx.Msg("DIMTXSTY: " + FormatDimTxsty(parsed));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => CommandResult.Completed;

    /// <summary>
    /// The null-forgiving operator is sound here because the null and empty case is handled first.
    /// </summary>
    public static string FormatDimTxsty(string? dimTxsty)
        => string.IsNullOrEmpty(dimTxsty) ? DefaultDimTxsty : dimTxsty!;
}
