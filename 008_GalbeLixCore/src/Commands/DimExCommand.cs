/*
 * Writes all of the drawing's dimension styles as an indented JSON list to a file, for DIMIM to
 * load elsewhere. Enter without a path keeps the command waiting.
 */
using System.Text.Json;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// <summary>DIMEX: ghi mọi kiểu kích thước của bản vẽ ra một tệp (.dim, JSON) để DIMIM nạp ở bản vẽ khác.</summary>
public sealed class DimExCommand : CadCommandBase
{
    public override string Name => "DIMEX";

    public override void Start(CommandContext ctx)
    {
        ExpectsFreeText = true;
        Prompt = "Tệp xuất kiểu kích thước (.dim):";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var path = SaveAsCommand.NormalizePath(text);
        if (path.Length == 0) return OnEnter(ctx);
        // A missing extension gets .dim, so 'styles' is written to 'styles.dim'.
        if (Path.GetExtension(path).Length == 0) path += ".dim";
        // EnsureStandard runs before the styles are read, so whatever it adds is part of the
        // export.
        ctx.Document.DimStyles.EnsureStandard();
        var styles = ctx.Document.DimStyles.Styles.Values.ToList();
        try
        {
            File.WriteAllText(path, JsonSerializer.Serialize(styles, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            // Any exception while writing ends the command with a message instead of asking again.
            ctx.Msg("DIMEX: không ghi được tệp — " + ex.Message);
            return CommandResult.Completed;
        }
        ctx.Msg($"DIMEX: đã ghi {styles.Count} kiểu kích thước ra {path}.");
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("DIMEX: cần đường dẫn tệp.");
        return CommandResult.Continue;
    }
}
