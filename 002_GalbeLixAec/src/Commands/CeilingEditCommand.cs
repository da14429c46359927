using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Lệnh <c>CEILINGEDIT</c> — sửa <b>tấm trần</b> đang chọn (gỡ-và-tính-lại), AutoCAD-style.
///
/// Chọn tấm trần trước rồi gọi lệnh, sau đó gõ một dòng:
/// <list type="bullet">
/// <item>một số            → chiều dày tấm (mm);</item>
/// <item>Hx (ví dụ H550)   → cao độ treo (<see cref="AecCeiling.DropMm"/>);</item>
/// <item>cả hai:  "15 H550" hoặc "H550 15", cách nhau dấu cách, phẩy hay chấm phẩy;</item>
/// <item>Enter             → thôi.</item>
/// </list>
/// Con số viết tay, không qua bộ quy đổi đơn vị.
/// </summary>
public sealed class CeilingEditCommand : CadCommandBase
{
    public override string Name => "CEILINGEDIT";

    public override void Start(CommandContext ctx)
    {
        // Selection is read here and read again in OnText, so a selection change between the two
        // calls is what gets edited.
        var chon = Chon(ctx);
        if (chon.Count == 0)
        {
            ctx.Msg("CEILINGEDIT: chưa chọn tấm trần nào. Chọn trước rồi gọi lại lệnh.");
            return;
        }
        ctx.Msg($"CEILINGEDIT: {chon.Count} tấm trần. {MoTa(chon)}");
        Prompt = "Chiều dày tấm (mm), thêm H<số> để đặt cao độ treo:";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var chon = Chon(ctx);
        if (chon.Count == 0)
            return CommandResult.Cancelled;

        // Bad input keeps the command running so the user can retype; only Enter cancels.
        if (!TryParse(text, out double? day, out double? treo))
        {
            ctx.Msg("Không đọc được số. Ví dụ: 15 hoặc 15 H550 hoặc H550.");
            return CommandResult.Continue;
        }

        // Snapshots must be taken before any property is set, so each undo entry holds the true
        // pre-edit state.
        var before = chon.Select(t => t.CloneEntity()).ToList();
        foreach (var t in chon)
        {
            if (day is { } d) t.ThicknessMm = d;
            if (treo is { } h) t.DropMm = h;
        }
        // One undo entry per panel, paired by index with the snapshot list built from the same
        // ordered selection.
        for (int i = 0; i < chon.Count; i++)
            ctx.PushGeometryUndo(chon[i], before[i], chon[i].CloneEntity(), "CEILINGEDIT");

        ctx.Msg($"CEILINGEDIT: {MoTa(chon)} — tổng {chon.Sum(t => t.AreaMm2) / 1e6:0.00} m² thạch cao.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Cancelled;

    /// <summary>
    /// Tách đối số theo chữ cái đứng <b>ngay trước số</b>: H là cao độ treo (≥ 0), số trần hoặc D là
    /// chiều dày (≥ 1).
    /// </summary>
    private static bool TryParse(string text, out double? day, out double? treo)
    {
        day = null; treo = null;
        var noiDung = SlabParamParser.TachPhan(text);
        foreach (var token0 in noiDung)
        {
            var t = token0.Trim();
            bool duoiH = t.StartsWith("H", StringComparison.OrdinalIgnoreCase);
            bool duoiD = t.StartsWith("D", StringComparison.OrdinalIgnoreCase);
            // A leading H or D is stripped before parsing, so "H550" parses as 550 and a bare "15"
            // as 15.
            var soPhan = duoiH || duoiD ? t[1..] : t;
            if (!SlabParamParser.TryDouble(soPhan, out double so))
                continue; // lẫn rác thì bỏ, phần hiểu được vẫn áp dụng
            // Negative drops and thicknesses under 1 are dropped silently; a later token of the
            // same kind overwrites an earlier one.
            if (duoiH) { if (so >= 0) treo = so; }
            else if (so >= 1) day = so;
        }
        // Returns true if at least one value was understood, so "15 abc" still applies the
        // thickness.
        return day is not null || treo is not null;
    }

    private static List<AecCeiling> Chon(CommandContext ctx) => ctx.Document.SelectedEntities().OfType<AecCeiling>().ToList();

    private static string MoTa(List<AecCeiling> chon)
    {
        var ds = chon.Select(t => t.ThicknessMm).Distinct().ToList();
        var dh = chon.Select(t => t.DropMm).Distinct().ToList();
        // A single value prints alone; mixed values print as a min–max range, e.g. thicknesses 9
        // and 15 give "9–15".
        string b = ds.Count == 1 ? $"tấm dày {ds[0]:0}" : $"tấm dày {ds.Min():0}–{ds.Max():0}";
        string h = dh.Count == 1 ? $"hạ {dh[0]:0}" : $"hạ {dh.Min():0}–{dh.Max():0}";
        return b + " mm, " + h + " mm dưới đáy kết cấu";
    }
}
