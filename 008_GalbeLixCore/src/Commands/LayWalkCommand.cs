/*
 * Steps through the layers that hold entities one at a time, showing only the current one, and
 * puts the captured layer visibility back when the walk ends. Start captures a
 * LayerVisibilitySnapshot before any layer is touched, builds the walk list and shows the first
 * layer. N and P then move a wrapping index, and E ends the walk. Ending and cancelling both go
 * through Restore. _walking tells whether a walk is in progress, so input after a start with no
 * layers just completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// <summary>LAYWALK — duyệt layer hiển thị/cô lập từng layer một.</summary>
public sealed class LayWalkCommand : CadCommandBase
{
    public override string Name => "LAYWALK";

    /// <summary>
    /// _restore is cleared after use, so the snapshot is applied at most once.
    /// </summary>
    private LayerVisibilitySnapshot? _restore;
    private List<Layer> _walkLayers = new();
    private int _index;
    private bool _walking;

    public override void Start(CommandContext ctx)
    {
        ctx.Msg("LAYWALK — duyệt layer từng cái một");
        // The capture must come before ShowCurrentLayer, which switches other layers off.
        _restore = LayerVisibilitySnapshot.Capture(ctx.Document.Layers);
        _walkLayers = BuildWalkLayers(ctx.Document);
        // With no used layers nothing has been changed, so no restore is needed and the next input
        // ends the command.
        if (_walkLayers.Count == 0)
        {
            _walking = false;
            ctx.Msg("LAYWALK: không có layer nào có đối tượng.");
            return;
        }

        _walking = true;
        _index = FindStartIndex(_walkLayers);
        ShowCurrentLayer(ctx);
        Prompt = "N=Next P=Previous E=End:";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (!_walking)
        {
            return CommandResult.Completed;
        }

        string command = text.Trim();
        if (IsNext(command))
        {
            // Both directions wrap around. With 3 layers, Next from index 2 gives 0, and Previous
            // from 0 gives (0-1+3)%3 = 2.
            _index = (_index + 1) % _walkLayers.Count;
            ShowCurrentLayer(ctx);
            return CommandResult.Continue;
        }

        if (IsPrevious(command))
        {
            _index = (_index - 1 + _walkLayers.Count) % _walkLayers.Count;
            ShowCurrentLayer(ctx);
            return CommandResult.Continue;
        }

        if (IsEnd(command))
        {
            return EndWalk(ctx);
        }

        ctx.Msg("LAYWALK: N=Next P=Previous E=End");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Enter does not end a walk in progress; only E, END, X, EXIT or a cancel does.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (!_walking)
        {
            return CommandResult.Completed;
        }

        return CommandResult.Continue;
    }

    public override void OnCancel(CommandContext ctx)
    {
        if (_walking)
        {
            Restore(ctx);
            ctx.Msg("LAYWALK: đã khôi phục trạng thái layer.");
        }

        _walking = false;
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Keeps doc.Layers order, filtered to the ids that CollectUsedLayerIds returns.
    /// </summary>
    public static List<Layer> BuildWalkLayers(ProjectDocument doc)
    {
        var used = DocumentLayers.CollectUsedLayerIds(doc);
        return doc.Layers.Where(l => used.Contains(l.Id)).ToList();
    }

    /// <summary>Bắt đầu ở layer đầu tiên không phải layer 0 nếu có; trường hợp chỉ có layer 0 thì dừng ở layer 0.</summary>
    public static int FindStartIndex(IReadOnlyList<Layer> layers)
    {
        for (int i = 0; i < layers.Count; i++)
        {
            if (!string.Equals(layers[i].Name, "0", StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return 0;
    }

    /// <summary>
    /// The current layer is switched on and thawed. Another layer is switched off only when
    /// IsVisible is true, and its frozen flag is left as it was.
    /// </summary>
    public static void IsolateLayer(ProjectDocument doc, Layer current)
    {
        foreach (Layer layer in doc.Layers)
        {
            if (layer.Id == current.Id)
            {
                layer.IsOn = true;
                layer.IsFrozen = false;
            }
            else if (layer.IsVisible)
            {
                layer.IsOn = false;
            }
        }
    }

    internal void ShowCurrentLayer(CommandContext ctx)
    {
        Layer current = _walkLayers[_index];
        IsolateLayer(ctx.Document, current);
        ctx.Msg($"LAYWALK: [{_index + 1}/{_walkLayers.Count}] {current.Name}");
        ctx.Redraw();
    }

    public CommandResult EndWalk(CommandContext ctx)
    {
        Restore(ctx);
        _walking = false;
        ctx.Msg("LAYWALK: kết thúc, đã khôi phục trạng thái layer.");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Since _restore is null after the first call, a second call only redraws.
    /// </summary>
    internal void Restore(CommandContext ctx)
    {
        _restore?.Apply(ctx.Document);
        _restore = null;
        ctx.Redraw();
    }

    private static bool IsNext(string input) =>
        input.Equals("N", StringComparison.OrdinalIgnoreCase) ||
        input.Equals("NEXT", StringComparison.OrdinalIgnoreCase);

    private static bool IsPrevious(string input) =>
        input.Equals("P", StringComparison.OrdinalIgnoreCase) ||
        input.Equals("PREVIOUS", StringComparison.OrdinalIgnoreCase);

    private static bool IsEnd(string input) =>
        input.Equals("E", StringComparison.OrdinalIgnoreCase) ||
        input.Equals("END", StringComparison.OrdinalIgnoreCase) ||
        input.Equals("X", StringComparison.OrdinalIgnoreCase) ||
        input.Equals("EXIT", StringComparison.OrdinalIgnoreCase);
}
