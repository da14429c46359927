using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Lệnh <c>RAMPEDIT</c> — sửa <b>bề rộng</b> và <b>chênh cao độ</b> của ram dốc đang chọn (gỡ-và-tính-lại).
/// "H&lt;số&gt;" là chênh cao độ, cùng kiểu gõ với <c>CEILINGEDIT</c>.
/// </summary>
public sealed class RampEditCommand : CadCommandBase
{
    public override string Name => "RAMPEDIT";

    public override void Start(CommandContext ctx)
    {
        var chon = Chon(ctx);
        if (chon.Count == 0)
        {
            ctx.Msg("RAMPEDIT: chưa chọn ram dốc nào. Chọn trước rồi gọi lại lệnh.");
            return;
        }
        ctx.Msg($"RAMPEDIT: {chon.Count} ram dốc. {MoTa(chon)}");
        Prompt = "Bề rộng (mm), thêm H<số> để đặt chênh cao độ (âm = dốc xuống):";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // The selection is read again on each text entry, so if it has gone empty the command
        // cancels.
        var chon = Chon(ctx);
        if (chon.Count == 0)
            return CommandResult.Cancelled;

        if (!TryParse(text, out double? rong, out double? chenhCao))
        {
            ctx.Msg("Không đọc được số. Ví dụ: 3000 hoặc 3000 H-1500 hoặc H-1500.");
            return CommandResult.Continue;
        }

        // Clones are taken before the edit so each undo pair holds the state before and after it.
        var before = chon.Select(r => r.CloneEntity()).ToList();
        foreach (var r in chon)
        {
            if (rong is { } w) r.WidthMm = w;
            if (chenhCao is { } h) r.RiseMm = h;
        }
        for (int i = 0; i < chon.Count; i++)
            ctx.PushGeometryUndo(chon[i], before[i], chon[i].CloneEntity(), "RAMPEDIT");

        ctx.Msg("RAMPEDIT: " + MoTa(chon) + ".");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Cancelled;

    /// <summary>
    /// Tách đối số theo chữ cái đứng <b>ngay trước số</b>, cùng luật <c>CEILINGEDIT</c>:
    /// "3000" là bề rộng, H&lt;số&gt; là chênh cao độ, R&lt;số&gt; cũng nhận như bề rộng. Bề rộng phải ≥ 1.
    /// </summary>
    private static bool TryParse(string text, out double? rong, out double? chenhCao)
    {
        rong = null; chenhCao = null;
        var noiDung = SlabParamParser.TachPhan(text);
        foreach (var token0 in noiDung)
        {
            var t = token0.Trim();
            bool duoiH = t.StartsWith("H", StringComparison.OrdinalIgnoreCase);
            bool duoiR = t.StartsWith("R", StringComparison.OrdinalIgnoreCase);
            // Both H and R prefixes are stripped; unlike CEILINGEDIT, a D prefix is not recognised
            // and such a token fails to parse.
            var soPhan = duoiH || duoiR ? t[1..] : t;
            if (!SlabParamParser.TryDouble(soPhan, out double so))
                continue; // lẫn rác thì bỏ, phần hiểu được vẫn áp dụng
            // Rise has no range limit, so negative values (downhill) and zero are both accepted.
            if (duoiH) chenhCao = so;
            else if (so >= 1) rong = so;
        }
        return rong is not null || chenhCao is not null;
    }

    private static List<AecRamp> Chon(CommandContext ctx) => ctx.Document.SelectedEntities().OfType<AecRamp>().ToList();

    private static string MoTa(List<AecRamp> chon)
    {
        var dsRong = chon.Select(r => r.WidthMm).Distinct().ToList();
        string b = dsRong.Count == 1 ? $"rộng {dsRong[0]:0}" : $"rộng {dsRong.Min():0}–{dsRong.Max():0}";
        return b + " mm, " + DocLabel(chon);
    }

    /// <summary>
    /// Nhãn độ dốc "i=…%"; gộp thành dải khi các ram có độ dốc khác nhau.
    /// </summary>
    internal static string DocLabel(IReadOnlyList<AecRamp> chon)
    {
        // Min and Max throw on an empty list; every caller here returns early when nothing is
        // selected.
        double min = chon.Min(r => r.SlopePercent);
        double max = chon.Max(r => r.SlopePercent);
        // Slopes within 1e-9 of each other print as one value, e.g. "i=5%"; otherwise as a range
        // like "i=3–8.3%".
        return Math.Abs(max - min) < 1e-9 ? $"i={min:0.#}%" : $"i={min:0.#}–{max:0.#}%";
    }
}
