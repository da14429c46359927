/*
 * Registers an elevation-audit command under two names. The whole command runs inside Start, with
 * no further input. It prints each level in ascending elevation with its storey height and deck
 * info. It then prints one grouped line per Aec entity type whose elevation couldn't be resolved,
 * followed by reminders and the conflict list from ElevationModel. Finally it releases itself as
 * the active command. It only reports and changes nothing in the drawing.
 */
using System;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Đăng ký lệnh ELEVAUDIT / SOATCAODO.
/// </summary>
public static class ElevationAuditCommands
{
    public static void Register(CommandEngine engine)
    {
        engine.RegisterMany(new[] { "ELEVAUDIT", "SOATCAODO" },
            () => new ElevationAuditCommand());
    }
}

/// <summary>
/// ELEVAUDIT / SOATCAODO — in cao độ từng tầng, các cấu kiện chưa soi được cao độ,
/// rồi gọi <see cref="ElevationModel"/> soát và đưa danh sách mâu thuẫn lên dòng lệnh.
/// </summary>
public sealed class ElevationAuditCommand : CadCommandBase
{
    public override string Name => "ELEVAUDIT";

    public override void Start(CommandContext ctx)
    {
        var doc = ctx.Document;
        double hDefault = ctx.Settings.Display.DefaultWallHeightMm;

        ctx.Msg("ELEVAUDIT — soát cao độ, mọi con số quy về cốt ±0.00 của công trình:");
        foreach (var lv in doc.Levels.OrderBy(l => l.ElevationMm))
        {
            double storey = LevelHeights.StoreyHeightMm(lv, hDefault);
            var above = LevelHeights.Above(doc.Levels, lv);
            // Three cases: no level above, a level above with a positive slab thickness (showing
            // the structure underside), or one whose slab thickness isn't set.
            string deckInfo = above is null
                ? "không có tầng trên"
                : above.SlabThicknessMm > 0
                    ? $"đáy sàn {above.Name} +{ElevationModel.DayKetCauTrenMm(doc, lv, hDefault):0} mm"
                    : $"{above.Name} chưa khai chiều dày sàn";
            ctx.Msg($"  {lv.Name}: cốt +{lv.ElevationMm:0} mm, cao tầng {storey:0} mm, {deckInfo}, " +
                $"mặt cắt bằng +{ElevationModel.MatPhangCatMm(lv):0} mm.");
        }

        InCauKienChuaDoDuoc(ctx, doc);

        // Reminders from ElevationModel.Nhac are printed before the conflict check, whether or not
        // any conflicts follow.
        foreach (var nhac in ElevationModel.Nhac(doc, hDefault))
            ctx.Msg($"  · {nhac.Dong}");

        var conflicts = ElevationModel.Soat(doc, hDefault);
        if (conflicts.Count == 0)
        {
            ctx.Msg("ELEVAUDIT: không thấy mâu thuẫn cao độ.");
        }
        else
        {
            foreach (var c in conflicts)
                ctx.Msg($"  ! {c.Dong}");
            ctx.Msg("ELEVAUDIT: " + conflicts.Count + " mâu thuẫn cao độ. Lệnh chỉ báo, không tự sửa — " +
                     "mỗi chỗ đều có hơn một cách chữa và chọn hộ là làm sai bản vẽ của bạn.");
        }
        // Start finishes the command itself because it waits for no input. Commands may be null,
        // and then nothing is released.
        ctx.Commands?.ReleaseActive();
    }

    private static void InCauKienChuaDoDuoc(CommandContext ctx, Document.ProjectDocument doc)
    {
        // Gộp theo loại — một dòng một loại, đếm số cái, không ném cả danh sách.
        var theoMa = new System.Collections.Generic.Dictionary<string, (int Dem, string Ly)>(StringComparer.Ordinal);
        foreach (var construct in doc.Constructs)
            foreach (var entity in construct.Entities)
            {
                // Only entities whose runtime type name starts with "Aec" are audited here.
                if (KhongPhaiCauKien(entity)) continue;
                if (ElevationModel.DaiCaoDo(doc, entity, ctx.Settings.Display.DefaultWallHeightMm) is not null) continue;
                string ly = ElevationModel.LyDoKhongDoc(entity);
                // Entities with no reason text are left out of the report entirely.
                if (string.IsNullOrEmpty(ly)) continue; // không ghi nghĩa gì → đừng báo, sẽ thành rác
                string ma = entity.GetType().Name;
                // The first reason seen is kept for each type, and later ones only raise the
                // count. Three AecX items with reasons r1, r2, r3 print as "AecX ×3 — r1".
                theoMa[ma] = theoMa.TryGetValue(ma, out var cu) ? (cu.Dem + 1, cu.Ly) : (1, ly);
            }

        // Sorted ordinally by type name so the output order doesn't depend on dictionary order.
        foreach (var (ma, (dem, ly)) in theoMa.OrderBy(k => k.Key, StringComparer.Ordinal))
            ctx.Msg($"  · Chưa soi được {ma} ×{dem} — {ly}");
    }

    /// <summary>
    /// The prefix test is ordinal, so it is case-sensitive.
    /// </summary>
    private static bool KhongPhaiCauKien(GalbeLix.Core.Entities.Entity e)
        => !e.GetType().Name.StartsWith("Aec", StringComparison.Ordinal);

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
