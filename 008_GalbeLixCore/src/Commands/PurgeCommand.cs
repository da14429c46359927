using GalbeLix.Core.Document;
using GalbeLix.Core.Undo;
using System.Text.RegularExpressions;

namespace GalbeLix.Core.Commands;

/// <summary>
/// What PURGE is going to do — the list of unused blocks, unused layers and the
/// other object kinds to clean.
/// </summary>
public sealed class PurgePlan
{
    /// <summary>Names of unused user-defined blocks.</summary>
    public IReadOnlyList<string> UnusedBlockNames { get; }

    /// <summary>Unused layers.</summary>
    public IReadOnlyList<Layer> UnusedLayers { get; }

    /// <summary>Zero-length geometry is to be purged.</summary>
    public bool ZeroLength { get; init; }

    /// <summary>Blank text is to be purged.</summary>
    public bool EmptyText { get; init; }

    /// <summary>Orphaned data is to be purged.</summary>
    public bool Orphaned { get; init; }

    /// <summary>Nested blocks are expanded into the plan before purging.</summary>
    public bool Nested { get; init; }

    /// <summary>
    /// Other object kinds to be purged.
    /// </summary>
    public IReadOnlyList<PurgeItem> OtherItems { get; init; } = Array.Empty<PurgeItem>();

    /// <summary>Nothing purgeable.</summary>
    public bool IsEmpty => UnusedBlockNames.Count == 0 && UnusedLayers.Count == 0
        && OtherItems.Count == 0 && !ZeroLength && !EmptyText && !Orphaned;

    /// <summary>Build plan from a document (unused blocks + unused layers).</summary>
    public PurgePlan(IReadOnlyList<string> unusedBlockNames, IReadOnlyList<Layer> unusedLayers)
    {
        // Lists are stored as given; ChotVaDon passes copies so later clearing of its own lists
        // does not empty the plan.
        UnusedBlockNames = unusedBlockNames;
        UnusedLayers = unusedLayers;
    }

    /// <summary>Analyze document and return purge plan.</summary>
    public static PurgePlan Analyze(ProjectDocument doc)
    {
        // Unused block names are found first because the layer search takes them into account.
        var names = DocumentBlocks.FindUnusedBlockNames(doc);
        // Passing the unused block names lets layers that only those blocks use count as unused
        // too.
        var layers = DocumentLayers.FindUnusedLayers(doc, names);
        return new PurgePlan(names, layers);
    }
}

/// <summary>
/// Command PURGE / -PURGE.
///
/// PURGE is an inspection pass: before deleting anything it lists the unused block names and the
/// unused layers, so the drawing is never altered behind the operator's back.
///
/// -PURGE (<see cref="TheoBuoc"/>) asks for a kind and a name mask, then either confirms each
/// matching name (blocks first, then layers) or purges all of them at once.
/// </summary>
public sealed class PurgeCommand : CadCommandBase
{
    /// <summary>Whether this is the stepwise variant (-PURGE).</summary>
    public bool TheoBuoc { get; init; }

    private PurgePlan? _plan;

    private Buoc _buoc;
    private int _chiSoHoi;

    /// <inheritdoc />
    public override string Name => TheoBuoc ? "-PURGE" : "PURGE";

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        // Each start re-analyzes and clears confirmed lists so state from an earlier run never
        // leaks in.
        _plan = PurgePlan.Analyze(ctx.Document);
        _khoiChot.Clear();
        _lopChot.Clear();
        _chiSoHoi = 0;

        if (TheoBuoc)
        {
            _buoc = Buoc.Loai;
            Prompt = "Loại đối tượng thừa cần dọn [B=khối/LA=lớp/A=tất cả]:";
            return;
        }

        // Single-pass PURGE is still an inspection pass: list the unreferenced objects it finds.
        _buoc = Buoc.XemTruoc;
        // The plan is listed before anything is removed; removal happens only on a later Enter.
        ReportPlan(ctx, _plan);
        if (_plan.IsEmpty)
        {
            // An empty prompt is set when there is nothing to purge.
            Prompt = "";
            return;
        }
        Prompt = "Enter để PURGE / Esc hủy:";
    }

    /// <inheritdoc />
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input is treated as empty, so it follows the same path as a bare Enter.
        var input = (text ?? "").Trim();
        if (input.Length == 0)
        {
            return OnEnter(ctx);
        }

        switch (_buoc)
        {
            case Buoc.Loai:
                // Prefix rules: "B"/"BL"/"BLOCKS" pick blocks; "LA" is needed for layers since "L"
                // alone matches neither.
                if (TienTo(input, "B", "BLOCKS"))
                {
                    _loai = LoaiDon.Khoi;
                }
                else if (TienTo(input, "LA", "LAYERS"))
                {
                    _loai = LoaiDon.Lop;
                }
                else if (TienTo(input, "A", "ALL"))
                {
                    _loai = LoaiDon.TatCa;
                }
                else
                {
                    ctx.Msg("PURGE: chưa dọn được loại này — mới có khối (B), lớp (LA), tất cả (A).");
                    return CommandResult.Continue;
                }

                _buoc = Buoc.Ten;
                // Free text lets the mask contain spaces and commas rather than being split as
                // command words.
                ExpectsFreeText = true;
                Prompt = "Tên cần dọn <*>:";
                return CommandResult.Continue;

            case Buoc.Ten:
                return LocTheoTen(input, ctx);

            case Buoc.XacNhan:
                // Y walks names one by one; N purges every candidate without asking.
                if (La(input, "Y", "YES"))
                {
                    return HoiTungTen(ctx);
                }
                if (La(input, "N", "NO"))
                {
                    return DonHet(ctx);
                }
                ctx.Msg("PURGE: gõ Y (xác nhận từng tên) hoặc N (dọn cả).");
                return CommandResult.Continue;

            case Buoc.TungTen:
                if (La(input, "Y", "YES"))
                {
                    // Y records the item at the current index before advancing.
                    ChotMucDangHoi();
                    return HoiMucTiep(ctx);
                }
                if (La(input, "N", "NO"))
                {
                    return HoiMucTiep(ctx);
                }
                ctx.Msg("PURGE: gõ Y (dọn) hoặc N (giữ).");
                return CommandResult.Continue;

            default:
                return CommandResult.Continue;
        }
    }

    /// <inheritdoc />
    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.Loai:
                ctx.Msg("PURGE: chọn loại — B (khối), LA (lớp) hoặc A (tất cả).");
                return CommandResult.Continue;

            case Buoc.Ten:
                return LocTheoTen("*", ctx);

            case Buoc.XacNhan:
                return HoiTungTen(ctx);

            case Buoc.TungTen:
                return HoiMucTiep(ctx);

            default:
                // Re-analyzes only if no plan exists; a plan from Start is reused as-is.
                _plan ??= PurgePlan.Analyze(ctx.Document);
                return _plan.IsEmpty ? CommandResult.Completed : ApplyPurge(ctx, _plan);
        }
    }

    // ---------------------------------------------------------------
    // Stepwise flow: -PURGE
    //
    // 1. pick a kind [B/LA/A];
    // 2. type a name mask (wildcard * ? , separated) — default "*";
    // 3. [Y/N] <Y> confirm each name or drop everything that matched;
    // 4. Yes walks the names one by one, No drops all at once.
    // ---------------------------------------------------------------

    private LoaiDon _loai = LoaiDon.TatCa;

    private List<string> _khoiUngVien = new();
    private List<Layer> _lopUngVien = new();

    private readonly List<string> _khoiChot = new();
    private readonly List<Layer> _lopChot = new();

    private static bool La(string input, params string[] words) =>
        words.Any(w => string.Equals(input, w, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Input must start with the short form and be a prefix of the long form; e.g. "BLO" passes,
    /// "BX" fails.
    /// </summary>
    private static bool TienTo(string input, string tat, string day) =>
        input.Length >= tat.Length
        && day.StartsWith(input, StringComparison.OrdinalIgnoreCase)
        && input.StartsWith(tat, StringComparison.OrdinalIgnoreCase);

    /// <summary>Candidate pool: block/layer that is unused (and matches wildcard mask) is to be purged.</summary>
    private CommandResult LocTheoTen(string mau, CommandContext ctx)
    {
        var doc = ctx.Document;
        var khop = TaoBoLoc(mau);

        // Layer-only mode skips the block search entirely, leaving no block candidates.
        _khoiUngVien = _loai == LoaiDon.Lop
            ? new List<string>()
            : DocumentBlocks.FindUnusedBlockNames(doc).Where(khop).ToList();

        // In All mode, unused block names are passed so layers used only by those blocks also
        // qualify; in Layer mode they are not.
        _lopUngVien = _loai == LoaiDon.Khoi
            ? new List<Layer>()
            : DocumentLayers
                .FindUnusedLayers(doc, _loai == LoaiDon.TatCa ? DocumentBlocks.FindUnusedBlockNames(doc) : null)
                .Where(l => khop(l.Name))
                .ToList();

        // No matches ends the command without purging.
        if (_khoiUngVien.Count == 0 && _lopUngVien.Count == 0)
        {
            var doi = _loai switch
            {
                LoaiDon.Khoi => "PURGE: không có khối thừa khớp \"" + mau + "\".",
                LoaiDon.Lop => "PURGE: không có lớp thừa khớp \"" + mau + "\".",
                _ => "PURGE: không có khối hay lớp thừa khớp \"" + mau + "\".",
            };
            ctx.Msg(doi);
            return CommandResult.Completed;
        }

        // Later Y/N answers are short words, so free-text mode is switched off.
        ExpectsFreeText = false;
        _buoc = Buoc.XacNhan;
        Prompt = "Xác nhận từng tên? [Y/N] <Y>:";
        return CommandResult.Continue;
    }

    private static Func<string, bool> TaoBoLoc(string mau)
    {
        // A mask like "A*,B?" becomes anchored case-insensitive regexes; empty pieces are dropped,
        // so a mask of only commas matches nothing.
        var regexes = mau.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(m => new Regex(
                "^" + Regex.Escape(m).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            .ToList();
        return ten => regexes.Any(r => r.IsMatch(ten));
    }

    /// <summary>Keep no candidates — purge everything that matched in one go.</summary>
    private CommandResult DonHet(CommandContext ctx)
    {
        _khoiChot.AddRange(_khoiUngVien);
        _lopChot.AddRange(_lopUngVien);
        return ChotVaDon(ctx);
    }

    private CommandResult HoiTungTen(CommandContext ctx)
    {
        _buoc = Buoc.TungTen;
        // Starts at -1 because HoiMucTiep increments before reading, so the first prompt is index
        // 0.
        _chiSoHoi = -1;
        return HoiMucTiep(ctx);
    }

    /// <summary>Confirm the item at <c>_chiSoHoi</c> (from <c>_khoiUngVien</c> then <c>_lopUngVien</c>).</summary>
    private void ChotMucDangHoi()
    {
        // One index spans both lists: blocks first, then layers offset by the block count.
        if (_chiSoHoi < _khoiUngVien.Count)
        {
            _khoiChot.Add(_khoiUngVien[_chiSoHoi]);
        }
        else
        {
            _lopChot.Add(_lopUngVien[_chiSoHoi - _khoiUngVien.Count]);
        }
    }

    private CommandResult HoiMucTiep(CommandContext ctx)
    {
        _chiSoHoi++;
        // Once the index passes every candidate, the confirmed names are purged.
        var tong = _khoiUngVien.Count + _lopUngVien.Count;
        if (_chiSoHoi >= tong)
        {
            return ChotVaDon(ctx);
        }

        // Default shown is N, matching Enter advancing without confirming the item.
        Prompt = _chiSoHoi < _khoiUngVien.Count
            ? "Dọn khối \"" + _khoiUngVien[_chiSoHoi] + "\"? [Y/N] <N>:"
            : "Dọn lớp \"" + _lopUngVien[_chiSoHoi - _khoiUngVien.Count].Name + "\"? [Y/N] <N>:";
        return CommandResult.Continue;
    }

    private CommandResult ChotVaDon(CommandContext ctx)
    {
        // Declining every name ends with a message and no undo entry.
        if (_khoiChot.Count == 0 && _lopChot.Count == 0)
        {
            ctx.Msg("PURGE: không dọn gì.");
            return CommandResult.Completed;
        }

        // Copies are passed so clearing the confirmed lists below does not empty the plan.
        var result = ApplyPurge(ctx, new PurgePlan(_khoiChot.ToList(), _lopChot.ToList()));
        _khoiChot.Clear();
        _lopChot.Clear();
        return result;
    }

    /// <inheritdoc />
    public override void OnCancel(CommandContext ctx)
    {
        // Cancelling during the per-name step still purges the names already confirmed.
        base.OnCancel(ctx);
        // Only the per-name step purges on cancel, and only if something was already confirmed.
        if (_buoc == Buoc.TungTen && (_khoiChot.Count > 0 || _lopChot.Count > 0))
        {
            ChotVaDon(ctx);
        }
    }

    // ---------------------------------------------------------------

    /// <summary>
    /// Execute purge for the selected unused blocks/layers, recording an undo delta when there is something to remove.
    /// Also the single-pass PURGE path.
    /// </summary>
    public static CommandResult ApplyPurge(CommandContext ctx, PurgePlan? plan = null)
    {
        // A null plan means a fresh analysis of the current document.
        plan ??= PurgePlan.Analyze(ctx.Document);
        if (plan.IsEmpty)
        {
            ctx.Msg("PURGE: không có gì để dọn.");
            return CommandResult.Completed;
        }

        var doc = ctx.Document;

        // Add the nested blocks that only the purged blocks use.
        if (plan.Nested)
        {
            // Expansion replaces the plan before anything is collected, so nested blocks are
            // removed and restored with the rest.
            plan = PurgeDialogEngine.ExpandNested(doc, plan);
        }

        // Apply the other purge kinds; the result carries their messages and undo/redo.
        var them = PurgeDialogEngine.ApplyExtras(ctx, plan);

        // Get the block definition and layer data to be deleted (keep them to do undo).
        var removedBlocks = plan.UnusedBlockNames
            .Where(doc.Blocks.ContainsKey)
            .ToDictionary(n => n, n => doc.Blocks[n], StringComparer.OrdinalIgnoreCase);

        // Layers still unused once the removed blocks are gone.
        var layerCandidates = DocumentLayers
            .FindUnusedLayers(doc, removedBlocks.Keys)
            .Select(l => l.Id)
            .ToHashSet();

        var removedLayers = new List<Layer>();
        foreach (var l in plan.UnusedLayers)
        {
            if (layerCandidates.Contains(l.Id))
            {
                removedLayers.Add(l);
            }
            else
            {
                // Don't delete a layer a block we are keeping still uses (cross chain block → layer).
                ctx.Msg("PURGE: giữ lớp \"" + l.Name + "\" vì một khối được giữ lại còn dùng nó.");
            }
        }

        // Can be reached when every listed block is gone and every layer was held back.
        if (removedBlocks.Count == 0 && removedLayers.Count == 0 && them.IsEmpty)
        {
            ctx.Msg("PURGE: không dọn gì.");
            return CommandResult.Completed;
        }

        foreach (var n in removedBlocks.Keys)
        {
            ctx.Msg("Dọn khối \"" + n + "\".");
        }
        foreach (var l in removedLayers)
        {
            ctx.Msg("Dọn lớp \"" + l.Name + "\".");
        }
        foreach (var msg in them.Messages)
        {
            ctx.Msg(msg);
        }


        // Captured before removal so undo restores the exact current layer.
        var previousCurrentLayerId = doc.CurrentLayerId;
        foreach (var n in removedBlocks.Keys)
        {
            doc.Blocks.Remove(n);
        }
        foreach (var l in removedLayers)
        {
            doc.Layers.Remove(l);
        }
        // Deleting the current layer would leave the document with a layer id that no longer
        // resolves — fall back to "0".
        if (removedLayers.Any(l => l.Id == doc.CurrentLayerId))
        {
            // If no layer named "0" exists, the current layer id is left pointing at the removed
            // layer.
            var layer0 = doc.Layers.FirstOrDefault(l => string.Equals(l.Name, "0", StringComparison.OrdinalIgnoreCase));
            if (layer0 is not null)
            {
                doc.CurrentLayerId = layer0.Id;
            }
        }

        // Undo re-adds blocks and layers by id without duplicates, then restores the current layer
        // before the extras.
        ctx.Undo.Push(new LambdaUndo("PURGE", () =>
        {
            foreach (var kvp in removedBlocks)
            {
                doc.Blocks[kvp.Key] = kvp.Value;
            }
            foreach (var layer in removedLayers)
            {
                if (!doc.Layers.Any(l => l.Id == layer.Id))
                {
                    doc.Layers.Add(layer);
                }
            }
            doc.CurrentLayerId = previousCurrentLayerId;
            them.Undo();
            ctx.Redraw();
        }, () =>
        {
            // Redo replays the extras first, then repeats the removal and the fallback to layer
            // "0".
            them.Redo();

            foreach (var n in removedBlocks.Keys)
            {
                doc.Blocks.Remove(n);
            }
            foreach (var l in removedLayers)
            {
                doc.Layers.Remove(l);
            }
            if (removedLayers.Any(l => l.Id == doc.CurrentLayerId))
            {
                var layer0 = doc.Layers.FirstOrDefault(l => string.Equals(l.Name, "0", StringComparison.OrdinalIgnoreCase));
                if (layer0 is not null)
                {
                    doc.CurrentLayerId = layer0.Id;
                }
            }

            ctx.Redraw();
        }));
        // Counts are what was actually removed, not what the plan listed.
        ctx.Msg($"PURGE: {removedBlocks.Count} block, {removedLayers.Count} layer{them.Summary}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private static void ReportPlan(CommandContext ctx, PurgePlan plan)
    {
        // Message for an empty plan; the preview header is printed only when something is listed.
        if (plan.IsEmpty)
        {
            ctx.Msg("PURGE: không có block/layer thừa.");
            return;
        }

        ctx.Msg("PURGE — xem trước:");
        if (plan.UnusedBlockNames.Count > 0)
        {
            ctx.Msg($"  Block ({plan.UnusedBlockNames.Count}): {string.Join(", ", plan.UnusedBlockNames)}");
        }
        if (plan.UnusedLayers.Count > 0)
        {
            ctx.Msg($"  Layer ({plan.UnusedLayers.Count}): {string.Join(", ", plan.UnusedLayers.Select(l => l.Name))}");
        }
    }

    private enum Buoc { XemTruoc, Loai, Ten, XacNhan, TungTen }

    private enum LoaiDon { Khoi, Lop, TatCa }
}
