/*
 * Counts block inserts either in the current selection or in the whole drawing, and prints a
 * summary and a table. If entities are already selected when the command starts, Start reports on
 * them at once, clears the selection and releases the active command. Otherwise it waits for
 * picks, and OnEnter counts what was picked. When nothing was picked, OnEnter counts every entity
 * in MoiDoiTuongTrongTang. Both paths go through BaoCao, which passes the entities to
 * DemKhoi.CapNgoai and prints its rows. CollectBlockInsertCounts is a separate static helper that
 * counts CadBlockReference entries by display name.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

public sealed class BCountCommand : CadCommandBase
{
    public override string Name => "BCOUNT";

    public override bool NhaTapChonSauKhiXong => true;

    public override void Start(CommandContext ctx)
    {
        ctx.Msg("BCOUNT");
        // The selection is copied into a list before ClearSelection runs, so the report still has
        // its entities.
        var preSelection = ctx.Document.SelectedEntities().ToList();
        if (preSelection.Count > 0)
        {
            BaoCao(ctx, preSelection, false);
            ctx.Document.ClearSelection();
            // Commands may be null, so ReleaseActive is skipped when there is no command manager.
            ctx.Commands?.ReleaseActive();
            return;
        }

        // This is reached only when nothing was preselected. The command stays active, and the
        // picks are read in OnEnter.
        ExpectsSelection = true;
        // AutoCAD: ENTER == whole drawing when nothing picked.
        Prompt = "Chọn đối tượng <cả bản vẽ>:";
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        var selection = ctx.Document.SelectedEntities().ToList();
        // An Enter with no picks counts the whole drawing rather than cancelling.
        if (selection.Count == 0)
            BaoCao(ctx, ctx.Document.MoiDoiTuongTrongTang, caBanVe: true);
        else
            BaoCao(ctx, selection, caBanVe: false);

        return CommandResult.Completed;
    }

    /// <summary>Ten hien thi — co ten thi phan Block name.</summary>
    public static string DisplayBlockName(string? blockName)
    {
        // Null, empty or whitespace names all fall into one "(empty)" bucket. Other names are
        // trimmed, so " Door " counts as "Door".
        if (!string.IsNullOrWhiteSpace(blockName))
            return blockName.Trim();
        return "(empty)";
    }

    /// <summary>Dem ban chen khoi truc tiep theo ten hien thi (OB-15).</summary>
    public static IReadOnlyDictionary<string, int> CollectBlockInsertCounts(IEnumerable<Entity> entities)
    {
        // Keys compare case-insensitively, so "Door" and "DOOR" share one count. The key keeps the
        // casing of the first insert seen.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (CadBlockReference insert in entities.OfType<CadBlockReference>())
        {
            string display = DisplayBlockName(insert.BlockName);
            // A missing key leaves current at 0, so the first insert of a name stores 1.
            counts.TryGetValue(display, out int current);
            counts[display] = current + 1;
        }

        return counts;
    }

    private static void BaoCao(CommandContext ctx, IEnumerable<Entity> vat, bool caBanVe)
    {
        IReadOnlyList<DongDemKhoi> dong = DemKhoi.CapNgoai(ctx.Document, vat);
        if (dong.Count == 0)
        {
            ctx.Msg("Không có bản chèn khối nào để đếm.");
            return;
        }

        // The total adds So across all rows. For example, rows with 3 and 2 give "2 ... 5".
        int tong = dong.Sum(d => d.So);
        ctx.Msg(caBanVe
            ? $"Đếm khối — cả bản vẽ: {dong.Count} tên khối, {tong} bản chèn."
            : $"Đếm khối — tập chọn: {dong.Count} tên khối, {tong} bản chèn.");

        DemKhoi.InBang(ctx, dong);
    }
}
