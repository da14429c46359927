/*
 * Changes the layer or ACI colour of the selected entities, using a small step machine: Select,
 * Mode, an optional SubProperty step, then Value. Start skips to Mode when a selection already
 * exists. Otherwise Enter after picking moves on, or cancels if the selection is still empty. At
 * Mode, P leads to SubProperty, while a layer or colour keyword goes straight to Value, where the
 * text is handed to ApplyLayer or ApplyColor. Both apply paths save each entity's old value,
 * change the entities, push a LambdaUndo that restores the saved values or repeats the change,
 * then report the count and redraw.
 */
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>CHANGE MVP — modify selection properties without Properties palette.</summary>
public sealed class ChangeCommand : CadCommandBase
{
    /// <summary>
    /// Order of the prompts; _step only moves forward, and every step after Select expects typed
    /// text.
    /// </summary>
    private enum Step
    {
        Select,
        Mode,
        SubProperty,
        Value
    }

    private Step  _step;
    /// <summary>
    /// Set only when Value is reached. Null means no property has been chosen yet, and the Value
    /// step cancels when it finds null.
    /// </summary>
    private ChPropKind? _kind;

    public override string Name => "CHANGE";

    public override void Start(CommandContext ctx)
    {
        // _kind is cleared on each start so a choice from an earlier run cannot carry into this
        // one.
        _kind = null;
        if (ctx.Document.SelectedEntities().Any())
        {
            _step = Step.Mode;
            Prompt = "Change [P/LAyer/C] <P>:";
            ExpectsSelection = false;
        }
        else
        {
            _step = Step.Select;
            Prompt = "Chọn đối tượng (Enter khi xong):";
            ExpectsSelection = true;
        }

        ctx.Msg("CHANGE — đổi thuộc tính đối tượng (MVP)");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter matters only while selecting. At later steps it returns Continue and leaves the
        // step unchanged, and the defaults for an empty reply are applied in OnText.
        if (_step != Step.Select)
            return CommandResult.Continue;

        if (!ctx.Document.SelectedEntities().Any())
        {
            ctx.Msg("CHANGE: chọn ít nhất một đối tượng.");
            return CommandResult.Cancelled;
        }

        _step = Step.Mode;
        Prompt = "Change [P/LAyer/C] <P>:";
        ExpectsSelection = false;
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = text.Trim();

        switch (_step)
        {
            case Step.Mode:
                // An empty reply picks the P default shown in the prompt.
                if (string.IsNullOrEmpty(t))
                    t = "P";

                if (TryParseMode(t, out var mode))
                {
                    if (mode == ChangeMode.Properties)
                    {
                        _step = Step.SubProperty;
                        Prompt = "Property [LAyer/C] <LA>:";
                        ExpectsSelection = false;
                        return CommandResult.Continue;
                    }

                    // Any mode other than Properties came from TryParseKind, so it maps to Layer
                    // or else to Color.
                    _kind = mode == ChangeMode.Layer ? ChPropKind.Layer : ChPropKind.Color;
                    _step = Step.Value;
                    Prompt = _kind == ChPropKind.Layer
                        ? "Tên layer:"
                        : "Màu (ACI / tên / BYLAYER):";
                    return CommandResult.Continue;
                }

                ctx.Msg("CHANGE: nhập P (Properties), LA (layer) hoặc C (color).");
                return CommandResult.Continue;

            case Step.SubProperty:
                // An empty reply defaults to LA, the layer choice.
                if (string.IsNullOrEmpty(t))
                    t = "LA";

                if (!ChPropCommand.TryParseKind(t, out var choice))
                {
                    ctx.Msg("CHANGE: nhập LA (layer) hoặc C (color).");
                    return CommandResult.Continue;
                }

                _kind = choice;
                _step = Step.Value;
                Prompt = choice == ChPropKind.Layer
                    ? "Tên layer:"
                    : "Màu (ACI / tên / BYLAYER):";
                return CommandResult.Continue;

            case Step.Value:
                // Reaching Value with no property chosen ends the command instead of assuming one.
                if (_kind is null)
                    return CommandResult.Cancelled;

                if (string.IsNullOrEmpty(t))
                {
                    ctx.Msg("CHANGE: nhập giá trị.");
                    return CommandResult.Continue;
                }

                return _kind == ChPropKind.Layer
                    ? ApplyLayer(ctx, t)
                    : ApplyColor(ctx, t);
        }

        // Reached only at the Select step, where typed text is ignored and selection goes on.
        return CommandResult.Continue;
    }

    public static bool TryParseMode(string input, out ChangeMode mode)
    {
        mode = ChangeMode.Properties;
        var u = input.Trim().ToUpperInvariant();
        // The Properties keywords are tested before TryParseKind, so "P", "PR", "PROP" and
        // "PROPERTIES" never reach it. mode also stays Properties when false is returned.
        if (u is "P" or "PROPERTIES" or "PROP" or "PR")
        {
            mode = ChangeMode.Properties;
            return true;
        }

        if (ChPropCommand.TryParseKind(input, out var kind))
        {
            mode = kind == ChPropKind.Layer ? ChangeMode.Layer : ChangeMode.Color;
            return true;
        }

        return false;
    }

    public static CommandResult ApplyLayer(CommandContext ctx, string layerName)
    {
        // The selection is copied into a list, so the saved values and the changed set refer to
        // the same entities even if the selection changes later.
        var entities = ctx.Document.SelectedEntities().ToList();
        if (entities.Count == 0)
        {
            ctx.Msg("CHANGE: không có đối tượng được chọn.");
            return CommandResult.Cancelled;
        }

        return ApplyLayerToEntities(ctx, entities, layerName);
    }

    public static CommandResult ApplyColor(CommandContext ctx, string colorText)
    {
        // Colour text is parsed before the selection is checked, so a bad colour keeps the prompt
        // open with Continue while an empty selection cancels. The parser's error has its "COLOR:"
        // prefix replaced with "CHANGE:", and a generic message is used when there is no error
        // text.
        if (!AciColor.TryParse(colorText, out var aci, out var err))
        {
            ctx.Msg(err?.Replace("COLOR:", "CHANGE:") ?? "CHANGE: màu không hợp lệ.");
            return CommandResult.Continue;
        }

        var entities = ctx.Document.SelectedEntities().ToList();
        if (entities.Count == 0)
        {
            ctx.Msg("CHANGE: không có đối tượng được chọn.");
            return CommandResult.Cancelled;
        }

        return ApplyColorToEntities(ctx, entities, aci);
    }

    internal static CommandResult ApplyLayerToEntities(
        CommandContext ctx,
        IReadOnlyList<Entity> entities,
        string layerName)
    {
        // Old layer ids are captured before any change, so undo gives each entity back its own
        // previous layer even when those layers differed.
        var before = entities.Select(e => (e, e.LayerId)).ToList();
        EntityProperties.SetLayerByName(ctx.Document, entities, layerName);
        // The result of GetOrCreateLayer is used only for the layer name in the message below.
        var layer = ctx.Document.GetOrCreateLayer(layerName);

        // Redo calls SetLayerByName again by name instead of restoring saved ids.
        ctx.Undo.Push(new LambdaUndo("CHANGE",
            undo: () =>
            {
                foreach (var (e, layerId) in before)
                    e.LayerId = layerId;
                ctx.Redraw();
            },
            redo: () =>
            {
                EntityProperties.SetLayerByName(ctx.Document, entities, layerName);
                ctx.Redraw();
            }));

        ctx.Msg($"CHANGE: {entities.Count} đối tượng → layer '{layer.Name}'.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    internal static CommandResult ApplyColorToEntities(
        CommandContext ctx,
        IReadOnlyList<Entity> entities,
        int colorIndex)
    {
        // Each entity keeps its own saved colour: entities coloured 1, 3 and 5 that are all set to
        // 7 return to 1, 3 and 5 on undo.
        var before = entities.Select(e => (e, e.ColorIndex)).ToList();
        foreach (var e in entities)
            e.ColorIndex = colorIndex;

        // The entry is pushed after the change has been applied, so nothing is applied twice; redo
        // sets the same colorIndex again on the same list.
        ctx.Undo.Push(new LambdaUndo("CHANGE",
            undo: () =>
            {
                foreach (var (e, color) in before)
                    e.ColorIndex = color;
                ctx.Redraw();
            },
            redo: () =>
            {
                foreach (var e in entities)
                    e.ColorIndex = colorIndex;
                ctx.Redraw();
            }));

        ctx.Msg($"CHANGE: {entities.Count} đối tượng → {AciColor.Describe(colorIndex)}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
