/*
 * Merges the viewports of one or more source layouts into a target layout and deletes the sources.
 * Input comes in two phases: first comma-separated source names, then the target name. Merge
 * snapshots the named layouts, the current layout name and the live paper viewports before and
 * after TryMerge. It then pushes an undo entry whose undo restores the first snapshot and whose
 * redo restores the second. Viewports are copied with Copy at every step, so snapshots and the
 * document never share lists.
 */
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// <summary>LAYOUTMERGE — gộp viewports của nhiều layout vào một layout đích.</summary>
public sealed class LayoutMergeCommand : CadCommandBase
{
    private enum Phase
    {
        Sources,
        Target
    }

    private Phase _phase;
    /// <summary>
    /// Holds the names from the first answer until the target is entered. Start clears it so a new
    /// run does not reuse old names.
    /// </summary>
    private List<string> _sources = new();

    public override string Name => "LAYOUTMERGE";

    public override void Start(CommandContext ctx)
    {
        _phase = Phase.Sources;
        _sources = new();
        LayoutCommand.List(ctx);
        Prompt = "Layout nguồn (nhiều tên cách nhau bằng dấu phẩy):";
        ctx.Msg("LAYOUTMERGE — gộp viewport của layout nguồn vào layout đích");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // An empty answer re-prompts in either phase without changing the phase.
        var raw = text.Trim();
        if (raw.Length == 0)
        {
            ctx.Msg("LAYOUTMERGE: cần tên layout.");
            return CommandResult.Continue;
        }

        if (_phase == Phase.Sources)
        {
            // For example, " A, b ,,a" gives ["A", "b"]. Blank entries are dropped, and the
            // case-insensitive Distinct keeps the first spelling. Input of ",," gives an empty
            // list.
            _sources = SplitNames(raw);
            if (_sources.Count == 0)
            {
                ctx.Msg("LAYOUTMERGE: cần ít nhất một layout nguồn.");
                return CommandResult.Continue;
            }

            _phase = Phase.Target;
            Prompt = "Layout đích:";
            return CommandResult.Continue;
        }

        // The target text is passed untrimmed because TryMerge trims it. On failure Merge returns
        // Continue, so the phase stays Target and the user can retype it.
        return Merge(ctx, _sources, raw);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("LAYOUTMERGE: cần tên layout nguồn và layout đích.");
        // Enter ends the command in both phases, even after sources were given.
        return CommandResult.Cancelled;
    }

    public static List<string> SplitNames(string input) =>
        input.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static CommandResult Merge(CommandContext ctx, IReadOnlyList<string> sources, string target)
    {
        var doc = ctx.Document;
        var beforeLayouts = SnapshotLayouts(doc);
        var beforeCurrent = doc.CurrentLayoutName;
        // Taken before TryMerge, because TryMerge removes source entries and replaces the target's
        // list.
        var beforeLive = doc.PaperViewports.Select(v => v.Copy()).ToList();

        // On failure no undo entry is pushed and only the error is shown.
        if (!TryMerge(doc, sources, target, out var merged, out var err))
        {
            ctx.Msg(err);
            return CommandResult.Continue;
        }

        var afterLayouts = SnapshotLayouts(doc);
        var afterCurrent = doc.CurrentLayoutName;
        var afterLive = doc.PaperViewports.Select(v => v.Copy()).ToList();

        ctx.Undo.Push(new Undo.LambdaUndo(
            "LAYOUTMERGE",
            () =>
            {
                RestoreLayouts(doc, beforeLayouts, beforeCurrent, beforeLive);
                ctx.Redraw();
            },
            () =>
            {
                RestoreLayouts(doc, afterLayouts, afterCurrent, afterLive);
                ctx.Redraw();
            }));
        // Stores the current layout name, which switches to the target when the merge touched the
        // current layout.
        ctx.Settings.CtabPath = doc.CurrentLayoutName;
        ctx.Redraw();
        ctx.Msg($"LAYOUTMERGE: gộp {sources.Count} layout ({merged} viewport) vào '{target}'.");
        return CommandResult.Completed;
    }

    public static bool TryMerge(
        ProjectDocument doc,
        IReadOnlyList<string> sources,
        string target,
        out int mergedViewports,
        out string error)
    {
        mergedViewports = 0;
        error = "";
        var t = target.Trim();
        // The Model check runs before the existence check, so "Model" always gets the
        // Model-specific error.
        if (NamedLayoutLibrary.IsModelLayout(t))
        {
            error = "LAYOUTMERGE: không gộp vào layout 'Model' (Model không giữ viewport).";
            return false;
        }

        if (!doc.NamedLayouts.ContainsKey(t))
        {
            error = $"LAYOUTMERGE: không có layout đích '{t}'.";
            return false;
        }

        NamedLayoutLibrary.CommitCurrent(doc);
        var normalized = new List<string>();
        foreach (var raw in sources)
        {
            var name = raw.Trim();
            if (NamedLayoutLibrary.IsModelLayout(name))
            {
                error = "LAYOUTMERGE: 'Model' không phải layout paper space, không thể gộp.";
                return false;
            }

            // Rejected case-insensitively, so "Sheet" and "sheet" count as the same layout.
            if (name.Equals(t, StringComparison.OrdinalIgnoreCase))
            {
                error = "LAYOUTMERGE: layout nguồn và đích trùng nhau.";
                return false;
            }

            if (!doc.NamedLayouts.ContainsKey(name))
            {
                error = $"LAYOUTMERGE: không có layout nguồn '{name}'.";
                return false;
            }

            normalized.Add(name);
        }

        // Merged order is the target's own viewports first, then each source's in input order. For
        // example, a target with 2 and sources with 1 and 3 gives 6 entries, with mergedViewports
        // = 4.
        var merged = doc.NamedLayouts[t].Select(v => v.Copy()).ToList();
        foreach (var src in normalized)
        {
            foreach (var vp in doc.NamedLayouts[src])
            {
                merged.Add(vp.Copy());
                mergedViewports++;
            }

            // Removed only after its viewports have been copied into the merged list.
            doc.NamedLayouts.Remove(src);
        }

        doc.NamedLayouts[t] = merged;
        // If the current layout was a removed source or the target itself, the live viewports are
        // rebuilt from the merged list and the current layout becomes the target. Otherwise the
        // live state is left alone.
        if (normalized.Any(n => n.Equals(doc.CurrentLayoutName, StringComparison.OrdinalIgnoreCase))
            || doc.CurrentLayoutName.Equals(t, StringComparison.OrdinalIgnoreCase))
        {
            doc.PaperViewports.Clear();
            foreach (var vp in merged)
            {
                doc.PaperViewports.Add(vp.Copy());
            }

            doc.CurrentLayoutName = t;
        }

        return true;
    }

    /// <summary>
    /// Uses a case-insensitive key comparer and copies every viewport, so later edits to the
    /// document do not change the snapshot.
    /// </summary>
    public static Dictionary<string, List<PaperViewportStub>> SnapshotLayouts(ProjectDocument doc) =>
        doc.NamedLayouts.ToDictionary(
            kv => kv.Key,
            kv => kv.Value.Select(v => v.Copy()).ToList(),
            StringComparer.OrdinalIgnoreCase);

    public static void RestoreLayouts(
        ProjectDocument doc,
        Dictionary<string, List<PaperViewportStub>> layouts,
        string currentLayout,
        IReadOnlyList<PaperViewportStub> liveViewports)
    {
        // Clears everything first, so layouts created after the snapshot are dropped and deleted
        // sources come back.
        doc.NamedLayouts.Clear();
        foreach (var (name, list) in layouts)
        {
            doc.NamedLayouts[name] = list.Select(v => v.Copy()).ToList();
        }

        doc.PaperViewports.Clear();
        foreach (var vp in liveViewports)
        {
            doc.PaperViewports.Add(vp.Copy());
        }

        doc.CurrentLayoutName = currentLayout;
    }
}
