/*
 * Reads and writes the document-wide DIMPOST text in ctx.Settings. Typed text is stored trimmed
 * and as-is, "." clears it to the empty default, and Enter ends the command without a change.
 */
namespace GalbeLix.Core.Commands;

/// <summary>DIMPOST — set document-wide dim text prefix/suffix (e.g. mm, °).</summary>
public sealed class DimPostCommand : CadCommandBase
{
    public const string DefaultDimPost = "";
    public const string ClearToken = ".";

    public override string Name => "DIMPOST";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.DimPost ?? DefaultDimPost;
        Prompt = "DIMPOST (tiền/hậu tố đơn vị chính; . = xóa):";
        ctx.Msg("DIMPOST hiện tại: " + FormatDimPost(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        // Blank or whitespace-only input is ignored and the prompt stays open.
        if (string.IsNullOrEmpty(trimmed))
        {
            return CommandResult.Continue;
        }

        // The lone "." token means clear. Any other text, such as "mm", is stored verbatim.
        var next = trimmed == ClearToken ? DefaultDimPost : trimmed;
        ctx.Settings.DimPost = next;
        ctx.Msg("DIMPOST: " + FormatDimPost(next));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return CommandResult.Completed;
    }

    public static string FormatDimPost(string? dimPost)
    {
        // An empty or null value is shown as a placeholder word rather than as nothing.
        return string.IsNullOrEmpty(dimPost) ? "(trống)" : dimPost!;
    }
}
