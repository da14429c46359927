/*
 * Freezes every layer except the kept ones in the active viewport only, and thaws any kept layer
 * that was frozen there. The kept layers come from a clicked entity, a typed layer name, or the
 * current selection when Enter is pressed. Each path ends in ApplyIsolateViewport. That method
 * edits a per-viewport set of frozen layer names, found under the key that
 * ViewportLayerOverrides.ActiveViewportKey returns.
 */
using System;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>LAYVPI — cô lập layer của đối tượng trong viewport active bằng đóng băng theo viewport.</summary>
public sealed class LayVpiCommand : CadCommandBase
{
    public override string Name => "LAYVPI";

    public override void Start(CommandContext ctx)
    {
        Prompt = "Chọn đối tượng, nhập tên layer, hoặc Enter nếu đã chọn:";
        ctx.Msg("LAYVPI — cô lập layer trong viewport active");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        return ApplyByName(text.Trim(), ctx);
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // The pick tolerance is proportional to the camera scale; for example, a scale of 0.5
        // gives 4.0. A click that hits nothing leaves the command waiting.
        double pickBuffer = ctx.Camera.Scale * 8.0;
        var entity = SelectionService.PickEntity(
            ctx.Document,
            point,
            pickBuffer,
            ctx.Settings,
            false,
            false);
        if (entity is null)
        {
            return CommandResult.Continue;
        }

        return ApplyIsolateViewport(ctx, new[] { entity.LayerId });
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        var keepIds = LayIsoCommand.CollectLayerIdsFromSelection(ctx);
        if (keepIds.Count == 0)
        {
            ctx.Msg("LAYVPI: chọn đối tượng, nhập tên layer, hoặc chọn trước.");
            return CommandResult.Continue;
        }

        return ApplyIsolateViewport(ctx, keepIds);
    }

    public static CommandResult ApplyByName(string name, CommandContext ctx)
    {
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("LAYVPI: cần tên layer.");
            return CommandResult.Continue;
        }

        // Names are matched without regard to case, and the first matching layer in document order
        // is used.
        Layer? layer = System.Linq.Enumerable.FirstOrDefault(
            ctx.Document.Layers,
            l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        if (layer is null)
        {
            ctx.Msg($"LAYVPI: không thấy layer '{name}'.");
            return CommandResult.Continue;
        }

        return ApplyIsolateViewport(ctx, new[] { layer.Id });
    }

    public static CommandResult ApplyIsolateViewport(CommandContext ctx, System.Collections.Generic.IEnumerable<Guid> keepLayerIds)
    {
        // Ids are deduplicated first, so the kept count in the message counts each layer once.
        var keepSet = System.Linq.Enumerable.ToHashSet(keepLayerIds);
        if (keepSet.Count == 0)
        {
            ctx.Msg("LAYVPI: không xác định được layer.");
            return CommandResult.Cancelled;
        }

        string key = ViewportLayerOverrides.ActiveViewportKey(ctx.Settings, ctx.Document);
        var frozen = ViewportLayerOverrides.GetFrozenSet(ctx.Document, key);
        int frozenCount = 0;
        int thawCount = 0;
        foreach (Layer layer in ctx.Document.Layers)
        {
            // Kept layers are found by Id, but the frozen set holds names. Each counter grows only
            // when Remove or Add actually changed the set. Example: for layers A, B and C, with A
            // kept and {A, B} already frozen, thawCount is 1 and frozenCount is 1.
            if (keepSet.Contains(layer.Id))
            {
                if (frozen.Remove(layer.Name))
                {
                    thawCount++;
                }

                continue;
            }

            if (frozen.Add(layer.Name))
            {
                frozenCount++;
            }
        }

        // When the frozen set ends up empty, the key is dropped from ViewportLayerFrozen
        // altogether.
        if (frozen.Count == 0)
        {
            ctx.Document.ViewportLayerFrozen.Remove(key);
        }

        ctx.Msg($"LAYVPI: giữ {keepSet.Count} layer, đóng băng {frozenCount} layer, mở băng {thawCount} layer trong viewport {key}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
