using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>INSERT name,insPt,scale,rot</c> — source selector + export names + INSERT option list.
/// </summary>
public static class InsertPaletteModel
{
    /// <summary>Tab currently has an export source (blocks of the current drawing).</summary>
    public static bool HasSource(InsertPaletteTab tab) =>
        tab == InsertPaletteTab.CurrentDrawing;

    /// <summary>
    /// Export names from the selected source: blocks defined in the current drawing, case-insensitive
    /// substring filter, ascending order.
    /// </summary>
    public static IReadOnlyList<InsertPaletteRow> Rows(
        IReadOnlyDictionary<string, BlockDefinition> blocks,
        InsertPaletteTab tab,
        string? query)
    {
        // Tabs other than the current drawing have no rows here; their rows come from the recent,
        // entry or library lists.
        if (!HasSource(tab))
            return Array.Empty<InsertPaletteRow>();

        // A null or blank query becomes empty, which disables the filter so every block is listed.
        var q = query?.Trim() ?? "";
        var list = new List<InsertPaletteRow>();
        // Sorting by key with an ordinal case-insensitive comparer gives a stable ascending list
        // whatever order the dictionary enumerates in; names differing only in case keep their
        // relative order.
        foreach (var kv in blocks.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (q.Length > 0 && kv.Key.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
            // Rows from the current drawing carry no source path, which marks them as defined
            // locally.
            list.Add(new InsertPaletteRow(kv.Key, kv.Value.Entities.Count, SourcePath: null));
        }
        return list;
    }

    /// <summary>
    /// Build the <c>INSERT</c> option list from the palette's plan (<c>ScaleMode</c>, screen pick flags,
    /// <c>Explode</c>, <c>RepeatPlacement</c>). Scale: <see cref="InsertPaletteScaleMode.Uniform"/> uses <c>S s</c>;
    /// the three-axis mode uses <c>S x</c> when the factors agree and <c>XYZ x y z</c> otherwise.
    /// Outside the hyphen form a scale of <c>1</c> and a rotation of <c>0</c> omit the field entirely.
    /// </summary>
    public static InsertPlan Plan(string? blockName, InsertPaletteOptions options)
    {
        if (string.IsNullOrWhiteSpace(blockName))
            return Loi(InsertPlanError.NoBlockName);

        double uniformScale = 1.0;
        bool rectangularScale = false;
        // When scale is picked on screen no factor is validated or emitted, so bad stored values
        // cannot block placement.
        if (!options.ScaleOnScreen)
        {
            if (options.ScaleMode == InsertPaletteScaleMode.Uniform)
            {
                // Zero and non-finite factors are rejected because a zero scale collapses the
                // block and NaN or infinity cannot be typed as a value.
                if (!KhacKhongHuuHan(options.Scale))
                    return Loi(InsertPlanError.BadScale);
                uniformScale = options.Scale;
            }
            else
            {
                if (!KhacKhongHuuHan(options.ScaleX) || !KhacKhongHuuHan(options.ScaleY) || !KhacKhongHuuHan(options.ScaleZ))
                    return Loi(InsertPlanError.BadScale);
                // Emit XYZ unless X equals Y and Z equals the magnitude of X.
                uniformScale = options.ScaleX;
                // Z is compared with the magnitude of X so a mirrored X (negative) with a positive
                // Z still counts as uniform; e.g. X=-2, Y=-2, Z=2 emits S -2, but X=2, Y=2, Z=-2
                // emits XYZ.
                rectangularScale = options.ScaleX != options.ScaleY || options.ScaleZ != Math.Abs(options.ScaleX);
            }
        }
        if (!options.RotationOnScreen && !double.IsFinite(options.RotationDeg))
            return Loi(InsertPlanError.BadRotation);

        string? insertionPoint = null;
        if (!options.InsertionPointOnScreen)
        {
            if (!double.IsFinite(options.InsertionX) || !double.IsFinite(options.InsertionY))
                return Loi(InsertPlanError.BadInsertionPoint);
            // Sixteen optional decimals in the invariant culture keep the point exact enough and
            // always use a dot, so the comma can separate X from Y; e.g. 1.5,2 rather than 1,5,2
            // in a comma-decimal culture.
            insertionPoint = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{options.InsertionX:0.################},{options.InsertionY:0.################}");
        }

        // Any on-screen pick switches to the hyphen form, and the hyphen form types every scale
        // and rotation field explicitly, including 1 and 0.
        var command = options.ScaleOnScreen || options.RotationOnScreen ? "-INSERT" : "INSERT";
        var hyphen = command == "-INSERT";
        var modifiers = new List<string>();
        if (!options.ScaleOnScreen && rectangularScale)
        {
            modifiers.Add("XYZ");
            // The round-trip format R keeps the full double value and the invariant culture keeps
            // the dot decimal separator.
            modifiers.Add(options.ScaleX.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            modifiers.Add(options.ScaleY.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            modifiers.Add(options.ScaleZ.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        }
        else if (!options.ScaleOnScreen && (hyphen || uniformScale != 1.0))
        {
            // The hyphen form always types S, at any value (1 included); the non-hyphen form omits the
            // default (no typed modifier = 1).
            modifiers.Add("S");
            modifiers.Add(uniformScale.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        }
        // Rotation 0 is the default and is omitted outside the hyphen form; a non-finite value was
        // already rejected above.
        if (!options.RotationOnScreen && (hyphen || options.RotationDeg != 0.0))
        {
            modifiers.Add("R");
            modifiers.Add(options.RotationDeg.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        }
        // Explode and repeat-placement checkboxes → literal INSERT modifiers.
        if (options.Explode)
            modifiers.Add("E");
        if (options.RepeatPlacement)
            modifiers.Add("RE");

        // Modifier order is fixed: scale first, then rotation, then E, then RE.
        return new InsertPlan(modifiers, insertionPoint, InsertPlanError.None, command);
    }

    /// <summary>
    /// Recent Blocks list: real block definitions only, each valid name once in input order, filtered.
    /// </summary>
    public static IReadOnlyList<InsertPaletteRow> RecentRows(
        IReadOnlyDictionary<string, BlockDefinition> blocks,
        IReadOnlyList<string> recent,
        string? query)
    {
        var q = query?.Trim() ?? "";
        var list = new List<InsertPaletteRow>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in recent)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var name = raw;
            // Dedupe happens before the block lookup, so a repeated name is dropped even when its
            // first occurrence matched no block or was filtered out.
            if (!seen.Add(name)) continue;
            foreach (var kv in blocks)
            {
                // The linear scan over blocks matches names case-insensitively, which a
                // case-sensitive dictionary lookup would not.
                if (!string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) continue;
                // A block found but not matching the query ends the search for this name without
                // adding a row.
                if (q.Length > 0 && kv.Key.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) break;
                // The row uses the drawing's spelling of the name, not the spelling stored in the
                // recent list.
                list.Add(new InsertPaletteRow(kv.Key, kv.Value.Entities.Count, SourcePath: null));
                break;
            }
        }
        return list;
    }

    /// <summary>Most-recent-first list, case-insensitive dedupe by name, capped at <paramref name="max"/>.</summary>
    public static IReadOnlyList<string> RememberRecent(
        IReadOnlyList<string> recent, string? name, int max = 20)
    {
        // A blank name returns the input list unchanged rather than a copy.
        if (string.IsNullOrWhiteSpace(name)) return recent;
        // Capacity is bounded by max, with at least 1 so a max of 0 or less still allows the
        // initial name.
        var updated = new List<string>(Math.Min(recent.Count + 1, Math.Max(max, 1))) { name };
        foreach (var existing in recent)
        {
            // The new name is always first, so with max of 0 or less the result still holds that
            // one name.
            if (updated.Count >= max) break;
            // Earlier copies of the name in any casing are dropped, moving it to the front instead
            // of duplicating it.
            if (!string.Equals(existing, name, StringComparison.OrdinalIgnoreCase))
                updated.Add(existing);
        }
        return updated;
    }

    /// <summary>
    /// Rows for a ready sidecar entry list: exported blocks present in the current drawing render with
    /// their entity count, ready-but-absent blocks render dim with no count, case-insensitive filter.
    /// </summary>
    // A row is emitted only when its export declaration names an EXISTING source file
    // (missing source files are omitted). fileExists is injectable so the behavior
    // is testable without touching disk.
    public static IReadOnlyList<InsertPaletteRow> EntryRows(
        IReadOnlyDictionary<string, BlockDefinition> blocks,
        IReadOnlyList<InsertPaletteEntry> entries,
        string? query,
        Func<string, bool>? fileExists = null)
    {
        var q = query?.Trim() ?? "";
        var exists = fileExists ?? File.Exists;
        var list = new List<InsertPaletteRow>();
        // Keyed by name + source path, so same-named blocks from DIFFERENT files both appear
        // (the row carries its source).
        var seen = new HashSet<(string Name, string Path)>();
        foreach (var entry in entries)
        {
            if (entry is null || string.IsNullOrWhiteSpace(entry.Name)) continue;
            // Both parts are upper-cased so the tuple set dedupes case-insensitively; a null path
            // is treated as an empty path.
            if (!seen.Add((entry.Name.ToUpperInvariant(), (entry.SourcePath ?? "").ToUpperInvariant())))
                continue;
            string displayName;
            // A count of -1 marks a row that shows dim with no entity count.
            var entityCount = -1;
            if (string.IsNullOrWhiteSpace(entry.SourcePath))
            {
                // Present block alone: the drawing define resolves it — render with its count.
                var hit = blocks.FirstOrDefault(b => string.Equals(b.Key, entry.Name, StringComparison.OrdinalIgnoreCase));
                // An entry without a source whose name is not defined in the drawing has nothing
                // to insert and is skipped.
                if (hit.Key is null) continue;
                // The drawing's spelling of the name is shown rather than the entry's.
                displayName = hit.Key;
                entityCount = hit.Value.Entities.Count;
            }
            else
            {
                // A throwing existence check means the source is not an existing file — omit the row.
                bool sourceExists;
                try { sourceExists = exists(entry.SourcePath); }
                catch { sourceExists = false; }
                if (!sourceExists) continue;
                displayName = entry.Name;
                var defined = blocks.FirstOrDefault(b => string.Equals(b.Key, entry.Name, StringComparison.OrdinalIgnoreCase));
                // A sourced block also defined in the drawing shows the drawing's entity count.
                if (defined.Key is not null) entityCount = defined.Value.Entities.Count;
            }
            // Filtering uses the display name, so for a local block the drawing's spelling is what
            // gets matched.
            if (q.Length > 0 && displayName.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0)
                continue;
            list.Add(new InsertPaletteRow(displayName, entityCount,
                string.IsNullOrWhiteSpace(entry.SourcePath) ? null : entry.SourcePath));
        }
        return list;
    }

    /// <summary>
    /// LIBRARY / PROJECTS rows: every block <b>ready to insert</b> across the given sidecar libraries.
    /// Entries without a name or source path contribute nothing. Ordered by block name, source path as
    /// the tie-break; filtered case-insensitively. A library whose enumeration throws is skipped.
    /// </summary>
    public static IReadOnlyList<InsertPaletteRow> LibraryRows(
        IReadOnlyList<string> libraries,
        string? query,
        Func<string, IReadOnlyList<InsertPaletteEntry>>? enumerate = null)
    {
        var q = query?.Trim() ?? "";
        var enumerateEntries = enumerate ?? (p => InsertPaletteLibrary.Enumerate(p));
        // Case-insensitive dedupe by source path.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<InsertPaletteRow>();
        foreach (var libraryPath in libraries)
        {
            IReadOnlyList<InsertPaletteEntry> entries;
            // An enumeration that throws skips only that library; the rest still contribute.
            try { entries = enumerateEntries(libraryPath); } catch { continue; }
            foreach (var entry in entries)
            {
                if (string.IsNullOrWhiteSpace(entry.Name) || string.IsNullOrWhiteSpace(entry.SourcePath)) continue;
                // Filter-before-dedupe: a filtered-out first duplicate must not shadow a matching one
                // from another library.
                if (q.Length > 0 && entry.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                // Deduping by source path alone means the same file listed under two libraries
                // appears once, under the first library's entry name.
                if (!seenPaths.Add(entry.SourcePath)) continue;
                list.Add(new InsertPaletteRow(entry.Name, -1, entry.SourcePath));
            }
        }
        // Sorting happens after collecting all libraries, so output order does not depend on
        // library order.
        return list.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.SourcePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// True only for finite, non-zero values; negative factors are accepted.
    /// </summary>
    private static bool KhacKhongHuuHan(double v) => double.IsFinite(v) && v != 0.0;

    /// <summary>
    /// Failed plans carry no modifiers and no insertion point, and use the non-hyphen command name.
    /// </summary>
    private static InsertPlan Loi(InsertPlanError e) => new(Array.Empty<string>(), null, e, "INSERT");
}
