using System;
using System.Linq;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LAYER — bản đơn giản: liệt kê layer (đánh dấu <c>*</c> layer hiện tại) rồi cho đặt layer hiện tại theo tên;
/// Enter để kết thúc.
/// </summary>
public sealed class LayerCommand : CadCommandBase
{
    /// <inheritdoc />
    public override string Name => "LAYER";

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        ctx.Msg("LAYER — danh sách layer:");
        // An asterisk marks the current layer, and a blank space in the same position keeps the
        // names aligned.
        foreach (var l in ctx.Document.Layers)
            ctx.Msg($"  {(l.Id == ctx.Document.CurrentLayerId ? "*" : " ")} {l.Name} On={l.IsOn} Color={l.ColorIndex}");
        Prompt = "Đặt layer hiện tại theo tên (hoặc Enter):";
    }

    /// <inheritdoc />
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // The match ignores case and surrounding spaces, and the first matching layer wins; the
        // message below repeats the raw text as typed.
        var l = ctx.Document.Layers.FirstOrDefault(x => string.Equals(x.Name, text.Trim(), StringComparison.OrdinalIgnoreCase));
        // An unknown name keeps the command open so the user can try again.
        if (l == null) { ctx.Msg($"Không thấy layer '{text}'."); return CommandResult.Continue; }
        ctx.Document.CurrentLayerId = l.Id;
        ctx.Msg($"Layer hiện tại = {l.Name}");
        return CommandResult.Completed;
    }

    /// <inheritdoc />
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
