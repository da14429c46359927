/*
 * Lists the drawing's layouts and switches the current layout by typed name. `Start` prints a
 * header plus one line per layout, with the current one starred. Blank text reprints the list. A
 * non-blank name is matched case-insensitively against `NamedLayoutLibrary.Names`, then handed to
 * `LayoutCommand.Set`, whose result is returned. An unknown name keeps the command open, and Enter
 * closes it.
 */
using GalbeLix.Core.Document;
using System.Linq;

namespace GalbeLix.Core.Commands;

/// <summary>
/// QVLAYOUT — Quick View Layouts. Không có cửa sổ thu nhỏ riêng, nên lệnh in
/// danh sách layout hiện có (giống SHOWMOTION) và chuyển layout bằng tên qua
/// đường lệnh LAYOUT.
/// </summary>
public sealed class QvLayoutCommand : CadCommandBase
{
    public override string Name => "QVLAYOUT";

    public override void Start(CommandContext ctx)
    {
        Prompt = "Tên layout để chuyển (Enter để đóng):";
        ctx.Msg("QVLAYOUT — xem nhanh layout (gõ tên để chuyển, Enter để đóng).");
        Echo(ctx);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("QVLAYOUT: đóng xem nhanh layout.");
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var name = text.Trim();
        if (name.Length == 0)
        {
            Echo(ctx);
            return CommandResult.Continue;
        }
        return Switch(ctx, name);
    }

    public static void Echo(CommandContext ctx)
    {
        foreach (var line in FormatLayouts(ctx.Document)) ctx.Msg(line);
    }

    /// <summary>Danh sách layout, layout hiện tại đánh dấu *.</summary>
    public static IReadOnlyList<string> FormatLayouts(ProjectDocument doc)
    {
        var lines = new List<string>();
        // The header counts `NamedLayouts` and names Model separately, while the loop lists
        // whatever `Names` returns.
        lines.Add($"QVLAYOUT: {doc.NamedLayouts.Count} paper layout + Model (layout hiện tại có dấu *).");
        foreach (var name in NamedLayoutLibrary.Names(doc))
        {
            // The current-layout star ignores case, so "layout1" still marks "Layout1".
            var current = name.Equals(doc.CurrentLayoutName, StringComparison.OrdinalIgnoreCase) ? " *" : "";
            lines.Add(NamedLayoutLibrary.IsModelLayout(name)
                ? $"  {name} (model space){current}"
                : $"  {name} ({NamedLayoutLibrary.ViewportCount(doc, name)} viewport){current}");
        }
        return lines;
    }

    public static CommandResult Switch(CommandContext ctx, string rawName)
    {
        var name = rawName.Trim();
        // An unknown name changes nothing and returns `Continue` so the user can retype.
        if (!Exists(ctx.Document, name))
        {
            ctx.Msg($"QVLAYOUT: không có layout '{name}'. Enter để đóng, hoặc gõ tên trong danh sách.");
            return CommandResult.Continue;
        }
        // The message reads `CurrentLayoutName` after `Set` runs, so it shows the document's
        // actual current layout, not the typed text.
        var result = LayoutCommand.Set(name, ctx);
        ctx.Msg($"QVLAYOUT: chuyển sang '{ctx.Document.CurrentLayoutName}' (TILEMODE={ctx.Settings.TileMode}).");
        return result;
    }

    public static bool Exists(ProjectDocument doc, string name)
    {
        // An empty or whitespace-only name never matches.
        var trimmed = name.Trim();
        return trimmed.Length > 0 &&
               NamedLayoutLibrary.Names(doc).Any(n => n.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
    }
}
