/*
 * Moves entities from one layer to another, either from a typed OLD=NEW;A=B list or from a source
 * name followed by a destination name at a second prompt. OnText picks the path by whether the
 * first answer contains '='. _step and _sourceName carry the source name between the two prompts.
 * Both paths end in ApplyLayTrans, which changes each entity's LayerId at once, records the old
 * and new ids, and pushes a single undo entry that can put them back or apply them again.
 * ParseMappings and ApplyLayTrans are static, so they can be called without running the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>LAYTRANS — chuyển đối tượng theo bảng ánh xạ layer hoặc từ layer nguồn sang layer đích.</summary>
public sealed class LayTransCommand : CadCommandBase
{
    public override string Name => "LAYTRANS";

    /// <summary>
    /// _step selects which prompt the next text answers; _sourceName is set only when the step
    /// moves to Destination.
    /// </summary>
    private enum Step { MappingOrSource, Destination }
    private Step _step;
    private string? _sourceName;

    public override void Start(CommandContext ctx)
    {
        _step = Step.MappingOrSource;
        _sourceName = null;
        Prompt = "Nhập ánh xạ layer (OLD=NEW;A=B) hoặc tên layer nguồn:";
        ctx.Msg("LAYTRANS — chuyển đối tượng theo ánh xạ layer");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string line = text.Trim();
        if (string.IsNullOrEmpty(line))
        {
            ctx.Msg("LAYTRANS: nhập ánh xạ hoặc tên layer nguồn.");
            return CommandResult.Continue;
        }

        if (_step == Step.MappingOrSource)
        {
            // Any '=' in the first answer makes the whole line a mapping list, so a source layer
            // whose name contains '=' cannot be given on the two-prompt path.
            if (line.Contains('='))
            {
                var mappings = ParseMappings(line);
                // If every pair is invalid, the command stays at this prompt instead of ending.
                if (mappings.Count == 0)
                {
                    ctx.Msg("LAYTRANS: ánh xạ không hợp lệ (dùng OLD=NEW;A=B).");
                    return CommandResult.Continue;
                }

                return ApplyLayTrans(ctx, mappings);
            }

            _sourceName = line;
            _step = Step.Destination;
            Prompt = "Tên layer đích:";
            return CommandResult.Continue;
        }

        if (_sourceName is null)
        {
            return CommandResult.Cancelled;
        }

        return ApplyLayTrans(ctx, new[] { (Source: _sourceName, Destination: line) });
    }

    /// <summary>
    /// Splits on ';', trims each part, then splits at its first '=' and trims both sides. A part
    /// with nothing before or after the '=' is skipped. Example: "A=B; =X;C=;D=E=F" gives (A,B) and
    /// (D,"E=F").
    /// </summary>
    public static IReadOnlyList<(string Source, string Destination)> ParseMappings(string input)
    {
        var result = new List<(string, string)>();
        foreach (string part in input.Split(';', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
        {
            int idx = part.IndexOf('=');
            if (idx <= 0 || idx >= part.Length - 1)
            {
                continue;
            }

            string source = part[..idx].Trim();
            string dest = part[(idx + 1)..].Trim();
            if (source.Length == 0 || dest.Length == 0)
            {
                continue;
            }

            result.Add((source, dest));
        }

        return result;
    }

    /// <summary>
    /// Pairs run in list order. A source that FindLayer cannot resolve is reported and skipped
    /// while the other pairs still run. The destination comes from GetOrCreateLayer before any
    /// entity on that source is moved.
    /// </summary>
    public static CommandResult ApplyLayTrans(CommandContext ctx, IReadOnlyList<(string Source, string Destination)> mappings)
    {
        if (mappings.Count == 0)
        {
            ctx.Msg("LAYTRANS: không có ánh xạ hợp lệ.");
            return CommandResult.Continue;
        }

        var changes = new List<(Entity Entity, Guid OldLayer, Guid NewLayer)>();
        bool anySource = false;

        foreach ((string source, string destination) in mappings)
        {
            Layer? srcLayer = LayMrgCommand.FindLayer(ctx.Document, source);
            if (srcLayer is null)
            {
                ctx.Msg($"LAYTRANS: không thấy layer nguồn '{source}'.");
                continue;
            }

            // anySource separates two cases: when no source was found at all, the prompt stays
            // open; when sources were found but were empty, the command completes.
            anySource = true;
            Layer destLayer = ctx.Document.GetOrCreateLayer(destination);
            foreach ((Entity entity, Guid layerId) in LayMrgCommand.CollectEntitiesOnLayer(ctx.Document, srcLayer.Id))
            {
                // The old id is recorded before LayerId is overwritten, so undo can return each
                // entity to the layer it came from.
                changes.Add((entity, layerId, destLayer.Id));
                entity.LayerId = destLayer.Id;
            }
        }

        if (!anySource)
        {
            ctx.Msg("LAYTRANS: không có layer nguồn hợp lệ.");
            return CommandResult.Continue;
        }

        // When no entity moved, nothing is pushed to the undo stack.
        if (changes.Count == 0)
        {
            ctx.Msg("LAYTRANS: 0 đối tượng được chuyển.");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        ctx.Undo.Push(new LambdaUndo(
            "LAYTRANS",
            undo: () =>
            {
                // Reverse order matters when one entity appears in more than one change. With A→B
                // recorded before B→C, undoing the last change first leaves the entity on A.
                foreach ((Entity entity, Guid old, Guid _) in Enumerable.Reverse(changes))
                {
                    entity.LayerId = old;
                }

                ctx.Redraw();
            },
            redo: () =>
            {
                // Redo replays the changes in recording order, so the last recorded destination
                // for an entity is the one that stays.
                foreach ((Entity entity, Guid _, Guid nw) in changes)
                {
                    entity.LayerId = nw;
                }

                ctx.Redraw();
            }));

        ctx.Msg($"LAYTRANS: {changes.Count} đối tượng được chuyển.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
