/*
 * Implements the COLOR command. It reads an ACI color entry and stores it as the drawing's current
 * color. When entities are selected, it also recolors them with an undoable change. Typed text
 * goes either to a listing of common colors or to SetColor, which parses it through AciColor. The
 * public static helpers can be used without a running command: ApplyCurrentColor stamps the
 * current color, transparency and lineweight onto an entity, and ApplyCurrentColorIfUnset fills
 * only properties still at their default values.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// COLOR — set ACI color for new objects (and optionally existing selection).
/// </summary>
public sealed class ColorCommand : CadCommandBase
{
    public override string Name => "COLOR";

    public override void Start(CommandContext ctx)
    {
        Prompt = "COLOR [ACI / tên / L]:";
        EchoCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        // Blank input keeps the command waiting rather than ending it.
        if (string.IsNullOrEmpty(input))
            return CommandResult.Continue;

        // The match is exact and case-sensitive, so "l" or "list" fall through to SetColor.
        if (input == "?" || input == "??" || input == "L" || input == "LIST")
            return List(ctx);

        return SetColor(input, ctx);
    }

    /// <summary>Print the current-color setting.</summary>
    public static void EchoCurrent(CommandContext ctx) =>
        ctx.Msg("COLOR current: " + AciColor.Describe(ctx.Settings.CurrentColorIndex));

    /// <summary>Parse color input, apply to the current-color setting, and optionally recolor entities.</summary>
    public static CommandResult SetColor(string input, CommandContext ctx)
    {
        // A parse failure prints AciColor's error, or a fallback message when it gives none, and
        // ends the command instead of re-prompting.
        if (!AciColor.TryParse(input, out var index, out var error))
        {
            ctx.Msg(error ?? "COLOR: không hợp lệ.");
            return CommandResult.Completed;
        }

        // The current color changes even when nothing is selected; with a selection, the same
        // index is also written to every selected entity.
        ctx.Settings.CurrentColorIndex = index;
        var selection = ctx.Document.SelectedEntities().ToList();
        if (selection.Count > 0)
            AssignToEntities(ctx, selection, index);
        ctx.Msg("COLOR current: " + AciColor.Describe(index));
        return CommandResult.Completed;
    }

    /// <summary>Print the available common ACI colors and the current-color marker.</summary>
    public static CommandResult List(CommandContext ctx)
    {
        var cur = ctx.Settings.CurrentColorIndex;
        ctx.Msg("Màu ACI thường dùng:");
        foreach (var (name, idx) in AciColor.CommonColors())
        {
            var mark = idx == cur ? " *" : "";
            ctx.Msg($"  {name} ({idx}){mark}");
        }
        ctx.Msg("  (* = current: " + AciColor.Describe(cur) + ")");
        return CommandResult.Completed;
    }

    /// <summary>Apply the current-color setting to a newly drawn entity.</summary>
    public static void ApplyCurrentColor(Entity entity, CommandContext ctx)
    {
        entity.ColorIndex = ctx.Settings.CurrentColorIndex;
        entity.Transparency = ctx.Settings.CurrentTransparency;
        // ByBlock mode is set only for this one CeTransparency value; otherwise the entity's
        // existing mode is kept.
        if (ctx.Settings.CeTransparency == -2)
            entity.TransparencyMode = TransparencyMode.ByBlock;
        LweightCommand.ApplyCurrentLineweight(entity, ctx);
    }

    /// <summary>Apply the current-color setting only when the entity hasn't chosen its own color/transparency/lineweight explicitly.</summary>
    public static void ApplyCurrentColorIfUnset(Entity entity, CommandContext ctx)
    {
        // Index 256, which is ByLayer in the ACI scheme, counts as unset only when no true color
        // is present, so an entity at 256 with an RGB value keeps its color.
        if (entity.ColorIndex == 256 && entity.TrueColorRgb == null)
            entity.ColorIndex = ctx.Settings.CurrentColorIndex;
        // Zero transparency and zero lineweight also count as unset, so an explicit zero is
        // replaced by the current settings.
        if (entity.Transparency == 0)
            entity.Transparency = ctx.Settings.CurrentTransparency;
        if (entity.TransparencyMode == TransparencyMode.ByLayer
            && ctx.Settings.CeTransparency == -2)
            entity.TransparencyMode = TransparencyMode.ByBlock;
        if (entity.LineweightMm == 0d)
            LweightCommand.ApplyCurrentLineweight(entity, ctx);
    }

    /// <summary>Recolor the given entities and push an undo record that restores their old colors.</summary>
    public static CommandResult AssignToEntities(CommandContext ctx, IReadOnlyList<Entity> entities, int colorIndex)
    {
        // Each entity's old index is captured before any change, so undo restores each one's own
        // previous color even when they differed.
        var before = entities.Select(e => (e, e.ColorIndex)).ToList();
        foreach (var e in entities)
            e.ColorIndex = colorIndex;

        // The record is pushed after the change is already applied; redo reapplies the single new
        // index to the same list.
        ctx.Undo.Push(new LambdaUndo("COLOR",
            undo: () =>
            {
                foreach (var (e, idx) in before)
                    e.ColorIndex = idx;
                ctx.Redraw();
            },
            redo: () =>
            {
                foreach (var e in entities)
                    e.ColorIndex = colorIndex;
                ctx.Redraw();
            }));

        ctx.Msg($"COLOR: {entities.Count} đối tượng → {AciColor.Describe(colorIndex)}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
