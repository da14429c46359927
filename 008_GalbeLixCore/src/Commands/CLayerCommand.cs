/*
 * Shows the current layer at Start and, when a name is typed, makes the matching layer current.
 * OnText trims the input and asks TrySetLayerName for a case-insensitive match; that method only
 * looks the layer up. Layers for which LopThamChieu.LaLopPhuThuoc is true are refused. Otherwise
 * the layer's Id is written to CurrentLayerId and the view is redrawn. Blank input and failed
 * lookups return Continue so the prompt stays, and Enter completes without changing anything.
 */
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// <summary>
/// V3.6.10 (CLAYER) — hiển thị hoặc chuyển lớp hiện hành. Không xóa lớp.
/// </summary>
public sealed class CLayerCommand : CadCommandBase
{
    public override string Name => "CLAYER";

    public override void Start(CommandContext ctx)
    {
        string current = GetCurrentLayerName(ctx.Document);
        Prompt = "CLAYER [tên layer]:";
        ctx.Msg($"CLAYER hiện tại: {current}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string name = text.Trim();
        if (string.IsNullOrEmpty(name))
            return CommandResult.Continue;

        if (!TrySetLayerName(name, ctx.Document, out Layer? layer, out string? error))
        {
            ctx.Msg(error ?? $"CLAYER: không thấy layer '{name}'.");
            return CommandResult.Continue;
        }
        // The null-forgiving operator holds because TrySetLayerName returns true only after it has
        // found a layer.
        if (LopThamChieu.LaLopPhuThuoc(layer!))
        {
            ctx.Msg(LopThamChieu.CauTuChoi(layer!.Name));
            return CommandResult.Continue;
        }
        ctx.Document.CurrentLayerId = layer!.Id;
        ctx.Msg($"CLAYER: {layer.Name}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter — không đổi lớp.
        return CommandResult.Completed;
    }

    /// <summary>Tên lớp hiện hành (mặc định <c>0</c>).</summary>
    public static string GetCurrentLayerName(Document.ProjectDocument doc)
        => doc.CurrentLayer?.Name ?? "0";

    /// <summary>Tìm layer theo tên (không phân biệt hoa thường).</summary>
    public static bool TrySetLayerName(
        string input,
        Document.ProjectDocument doc,
        out Document.Layer? layer,
        out string? error)
    {
        layer = null;
        error = null;
        string name = input.Trim();
        if (string.IsNullOrEmpty(name))
        {
            error = "CLAYER: cần tên layer.";
            return false;
        }
        // If two layers differ only by case, for example "Wall" and "WALL", the input "wall"
        // selects whichever comes first in doc.Layers.
        layer = doc.Layers.FirstOrDefault(l =>
            string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        if (layer == null)
        {
            error = $"CLAYER: không thấy layer '{name}'.";
            return false;
        }
        return true;
    }
}
