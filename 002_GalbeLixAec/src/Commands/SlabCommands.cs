/*
 * Holds two commands that work on AecSlab entities. SlabListCommand does all its reporting in
 * Start, using the selected slabs or, when none are selected, every active slab, and completes on
 * Enter. SlabEditCommand describes the selection in Start. On each typed reply it reads the
 * selection again, applies whichever parts SlabParamParser found and records one geometry undo per
 * slab.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// SLABLIST — report the floor slabs of the story: thickness, level, outline
/// area and concrete volume, plus the storey totals. Selected slabs first;
/// otherwise the whole story.
/// </summary>
public sealed class SlabListCommand : CadCommandBase
{
    public override string Name => "SLABLIST";

    public override void Start(CommandContext ctx)
    {
        var chon = ctx.Document.SelectedEntities().OfType<AecSlab>().ToList();
        // caTang records whether the list fell back to the whole storey; it is used only to word
        // the header.
        bool caTang = chon.Count == 0;
        if (caTang) chon = ctx.Document.ActiveEntities.OfType<AecSlab>().ToList();

        if (chon.Count == 0)
        {
            ctx.Msg("SLABLIST: tầng này chưa có tấm sàn nào.");
            return;
        }

        ctx.Msg($"SLABLIST — {chon.Count} tấm sàn{(caTang ? " (cả tầng)" : " đang chọn")}:");
        int k = 1;
        foreach (var s in chon)
        {
            // The openings note is added only for slabs that have openings, and the level note
            // only when TopOffsetMm is non-zero.
            string lo = s.Openings.Count == 0
                ? ""
                : $", trừ {s.Openings.Count} lỗ {s.OpeningAreaMm2 / 1_000_000:0.00} m²";
            string cot = Math.Abs(s.TopOffsetMm) < 1e-9 ? "" : ", " + s.DropLabel;
            ctx.Msg($"  S{k++} {s.StyleName}: {s.AreaMm2 / 1_000_000:0.00} m², " +
                    $"dày {s.ThicknessMm:0} mm{cot}{lo} → {s.ConcreteVolumeM3:0.000} m³.");
        }
        // Totals are summed over the same list printed above; area is converted from mm² to m² by
        // dividing by 1,000,000.
        double m2 = chon.Sum(s => s.AreaMm2), m3 = chon.Sum(s => s.ConcreteVolumeM3);
        ctx.Msg($"SLABLIST: tổng {m2 / 1_000_000:0.00} m² sàn, {m3:0.000} m³ bê tông.");
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

/// <summary>
/// SLABEDIT — change thickness / top level of one or more selected slabs at
/// once. Replies <b>120</b> (thickness only) or <b>120 C-50</b> / <b>C-50</b>
/// (with part of the reply — or alone — the top level).
/// Edits go in undoable, one per slab.
/// </summary>
public sealed class SlabEditCommand : CadCommandBase
{
    public override string Name => "SLABEDIT";

    public override void Start(CommandContext ctx)
    {
        var chon = Chon(ctx);
        if (chon.Count == 0)
        {
            ctx.Msg("SLABEDIT: chưa chọn tấm sàn nào. Chọn trước rồi gọi lại lệnh.");
            return;
        }
        ctx.Msg($"SLABEDIT: {chon.Count} tấm sàn. {MoTa(chon)}");
        Prompt = "Chiều dày (mm), thêm C<số> để đặt cốt mặt sàn (âm = sàn hạ):";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // The selection is read again on each reply, so slabs deselected since Start are not
        // edited; an empty selection cancels.
        var chon = Chon(ctx);
        if (chon.Count == 0) return CommandResult.Cancelled;

        // A reply with no usable part keeps the command open for another try.
        if (!SlabParamParser.TryParse(text, out var day, out var cot))
        {
            ctx.Msg("Không đọc được số. Ví dụ: 120 hoặc 120 C-50 hoặc C-50.");
            return CommandResult.Continue;
        }

        // Geometry undo per slab
        var truoc = chon.Select(s => s.CloneEntity()).ToList();
        foreach (var s in chon)
        {
            if (day.HasValue) s.ThicknessMm = day.Value;
            if (cot.HasValue) s.TopOffsetMm = cot.Value;
        }
        // Before-states were cloned before any change and after-states are cloned here, so each
        // undo entry swaps one slab between the two. A missing part leaves its property untouched:
        // "C-50" changes only the level.
        for (int k = 0; k < chon.Count; k++)
            ctx.PushGeometryUndo(chon[k], truoc[k], chon[k].CloneEntity(), "SLABEDIT");

        ctx.Msg($"SLABEDIT: {MoTa(chon)} — tổng bê tông {chon.Sum(s => s.ConcreteVolumeM3):0.000} m³.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Enter without a reply cancels with nothing changed.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Cancelled;

    private static List<AecSlab> Chon(CommandContext ctx)
        => ctx.Document.SelectedEntities().OfType<AecSlab>().ToList();

    /// <summary>
    /// Shows one value when every slab agrees and otherwise the min–max range; thicknesses 100,
    /// 120, 100 give the distinct values {100, 120} and the range 100–120.
    /// </summary>
    private static string MoTa(List<AecSlab> chon)
    {
        var day = chon.Select(s => s.ThicknessMm).Distinct().ToList();
        var cot = chon.Select(s => s.TopOffsetMm).Distinct().ToList();
        string phanDay = day.Count == 1 ? $"dày {day[0]:0}" : $"dày {day.Min():0}–{day.Max():0}";
        string phanCot = cot.Count == 1 ? $"cốt {cot[0]:+0;-0;0}" : $"cốt {cot.Min():+0;-0;0}…{cot.Max():+0;-0;0}";
        return $"{phanDay} mm, {phanCot} mm so với cốt tầng";
    }
}
