/*
 * Builds an AecStair along a picked polyline run. The riser count and rise come from the typed
 * options, the level data and the run length. After building, it reports riser height, tread
 * depth, the 2h+b value and any warnings the entity returns. W, C, H, B and N at the point step
 * open number prompts, and N can chain into a second prompt for landing depth. Enter at the point
 * step finishes once at least two points exist; Enter at any prompt only leaves that prompt.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;
using GalbeLix.Aec.Entities;

namespace GalbeLix.Aec.Commands;

public sealed class StairCommand : CadCommandBase {
    public override string Name => "STAIR";
    private const double MacDinhBeRongVe = 1000;
    /// <summary>
    /// ChoBeSauChieuNghi is reached only from ChoSoChieuNghi, after a landing count above zero.
    /// </summary>
    private enum Buoc {
        ChoDiem, ChoBeRongVe, ChoCaoDoChan, ChoChieuCaoLeo, ChoBeRongBac,
        ChoSoChieuNghi, ChoBeSauChieuNghi
    }

    private readonly List<Vec2> _pts = new();
    private Buoc _buoc;
    // Tùy chọn sau W/C/H/B/N. Mặc định 0 = theo chiều cao tầng.
    private double _beRongVe = MacDinhBeRongVe;
    private double _caoDoChan;       // mm so với cốt tầng; âm = đi xuống
    private double _chieuCaoLeo;     // mm; 0 = lấy sàn→sàn của tầng trên
    private double _beRongBac;        // mm; 0 = chia đều theo đường chạy
    private int _soChieuNghi;         // 0 = không có chiếu nghỉ giữa vế
    private double _beSauChieuNghi;   // mm; 0 = bằng bề rộng vế

    /// <summary>
    /// Resets the points and every option to its default, so nothing from an earlier run on this
    /// instance carries over, and makes the STAIR layer current.
    /// </summary>
    public override void Start(CommandContext ctx) {
        _pts.Clear();
        _beRongVe = MacDinhBeRongVe;
        _caoDoChan = 0;
        _chieuCaoLeo = 0;
        _beRongBac = 0;
        _soChieuNghi = 0;
        _beSauChieuNghi = 0;
        RubberBandFrom = null;
        ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer("STAIR").Id;
        HoiDiemDau();
        ctx.Msg("STAIR");
    }

    /// <summary>Hỏi điểm tiếp theo, kèm dãy tùy chọn W/C/H/B/N.</summary>
    private void HoiDiemDau() {
        _buoc = Buoc.ChoDiem;
        ExpectsNumericText = false;
        Prompt = _pts.Count == 0
            ? "Chỉ điểm đường chạy thang hoặc [W=bề rộng vế/C=cao độ chân/H=chiều cao leo/B=bề rộng bậc/N=chiếu nghỉ]:"
            : "Điểm tiếp (Enter kết thúc, cần ≥2) hoặc [W/C/H/B/N]:";
    }

    private CommandResult HoiSo(Buoc buoc, string prompt) {
        _buoc = buoc;
        ExpectsNumericText = true;
        Prompt = prompt;
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx) {
        if (_buoc != Buoc.ChoDiem) return CommandResult.Continue; // đang hỏi số, không nhận click
        _pts.Add(point);
        RubberBandFrom = point;
        HoiDiemDau();
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx) {
        string s = (text ?? "").Trim();
        switch (_buoc) {
            case Buoc.ChoBeRongVe:
                if (!SoNhapVao.TryDouble(s, out double w) || w <= 0) {
                    ctx.Msg("Bề rộng vế thang phải là số dương (mm)."); return CommandResult.Continue; }
                _beRongVe = w;
                ctx.Msg($"Bề rộng vế = {_beRongVe:0} mm.");
                HoiDiemDau();
                return CommandResult.Continue;
            // Base offset accepts any number, negatives included; flight width, climb height,
            // tread width and landing depth refuse zero and below.
            case Buoc.ChoCaoDoChan:
                if (!SoNhapVao.TryDouble(s, out double cd)) {
                    ctx.Msg("Cao độ chân thang là số mm so với cốt tầng; số âm là thang đi xuống.");
                    return CommandResult.Continue; }
                _caoDoChan = cd;
                ctx.Msg($"Cao độ chân thang = {_caoDoChan:+0;-0;0} mm so với cốt tầng.");
                HoiDiemDau();
                return CommandResult.Continue;
            case Buoc.ChoChieuCaoLeo:
                if (!SoNhapVao.TryDouble(s, out double h) || h <= 0) {
                    ctx.Msg("Chiều cao leo phải là số dương (mm) — thang leo 0 thì không phải thang.");
                    return CommandResult.Continue; }
                _chieuCaoLeo = h;
                ctx.Msg($"Chiều cao leo = {_chieuCaoLeo:0} mm.");
                HoiDiemDau();
                return CommandResult.Continue;
            case Buoc.ChoBeRongBac:
                if (!SoNhapVao.TryDouble(s, out double b) || b <= 0) {
                    ctx.Msg("Bề rộng bậc phải là số dương (mm)."); return CommandResult.Continue; }
                _beRongBac = b;
                ctx.Msg($"Bề rộng bậc = {_beRongBac:0} mm.");
                HoiDiemDau();
                return CommandResult.Continue;
            case Buoc.ChoSoChieuNghi:
                // Only an integer of zero or more is accepted. Zero ends landing setup at once,
                // while a positive count moves straight to the depth prompt. That prompt shows the
                // stored depth as its default when one is set, and otherwise the flight width.
                if (!SoNhapVao.TryInt(s, out int soChieu) || soChieu < 0) {
                    ctx.Msg("Số chiếu nghỉ là số nguyên ≥ 0."); return CommandResult.Continue; }
                _soChieuNghi = soChieu;
                if (soChieu == 0) {
                    ctx.Msg("Thang không có chiếu nghỉ.");
                    HoiDiemDau();
                } else {
                    return HoiSo(Buoc.ChoBeSauChieuNghi,
                        $"Bề sâu một chiếu nghỉ (mm) <{(_beSauChieuNghi > 0 ? _beSauChieuNghi : _beRongVe):0}>:");
                }
                return CommandResult.Continue;
            case Buoc.ChoBeSauChieuNghi:
                if (!SoNhapVao.TryDouble(s, out double bc) || bc <= 0) {
                    ctx.Msg("Bề sâu chiếu nghỉ phải là số dương (mm)."); return CommandResult.Continue; }
                _beSauChieuNghi = bc;
                ctx.Msg($"{_soChieuNghi} chiếu nghỉ, mỗi chiếu sâu {_beSauChieuNghi:0} mm.");
                HoiDiemDau();
                return CommandResult.Continue;
        }

        // Prompt không phải dãy số: dãy tùy chọn W/C/H/B/N.
        if (s.Equals("W", StringComparison.OrdinalIgnoreCase))
            return HoiSo(Buoc.ChoBeRongVe, $"Bề rộng vế thang (mm) <{_beRongVe:0}>:");
        if (s.Equals("C", StringComparison.OrdinalIgnoreCase))
            return HoiSo(Buoc.ChoCaoDoChan,
                $"Cao độ chân thang so với cốt tầng (mm, âm = đi xuống) <{_caoDoChan:0}>:");
        if (s.Equals("H", StringComparison.OrdinalIgnoreCase))
            return HoiSo(Buoc.ChoChieuCaoLeo, "Chiều cao leo của cả thang (mm) <theo chiều cao tầng>:");
        if (s.Equals("B", StringComparison.OrdinalIgnoreCase))
            return HoiSo(Buoc.ChoBeRongBac, "Bề rộng mặt bậc (mm) <chia đều theo đường chạy>:");
        if (s.Equals("N", StringComparison.OrdinalIgnoreCase))
            return HoiSo(Buoc.ChoSoChieuNghi, $"Số chiếu nghỉ <{_soChieuNghi}>:");
        return base.OnText(text ?? "", ctx);
    }

    public override CommandResult OnEnter(CommandContext ctx) {
        // Enter at the depth prompt leaves _beSauChieuNghi as it was and returns to point picking.
        // This check must come before the general one below, or that branch would return first and
        // skip the landing message.
        if (_buoc == Buoc.ChoBeSauChieuNghi) {
            // Enter dưới prompt bề sâu chiếu nghỉ nghĩa là "bằng bề rộng vế".
            ctx.Msg($"{_soChieuNghi} chiếu nghỉ, mỗi chiếu sâu bằng bề rộng vế.");
            HoiDiemDau();
            return CommandResult.Continue;
        }
        if (_buoc != Buoc.ChoDiem) {
            HoiDiemDau(); // Enter ở prompt tùy chọn thì hỏi lại điểm, không kết lệnh
            return CommandResult.Continue;
        }
        // Fewer than two points cancels instead of building a stair.
        if (_pts.Count < 2) return CommandResult.Cancelled;
        // dai is the total run length, summed over consecutive segments.
        double dai = 0;
        for (int i = 0; i < _pts.Count - 1; i++) dai += Vec2.Distance(_pts[i], _pts[i + 1]);
        // First estimate at 280 mm of run per riser, never below 1: runs of 3000 and 1200 give
        // 4200 / 280 = 15. Math.Round rounds halves to even by default, so 700 / 280 = 2.5 gives
        // 2.
        int soBac = Math.Max(1, (int)Math.Round(dai / 280.0));
        // Sàn→sàn tầng trên được giữ làm mặc định chiều cao leo; tầng trên
        // không có thì thang leo theo chiều cao tầng.
        var toiSan = AecStair.SanToiSanMm(ctx.Document.ActiveLevel, ctx.Document.Levels);
        // A typed climb height replaces the length estimate at 175 mm per riser, so 3000 / 175 =
        // 17.14 becomes 17. Otherwise a positive floor-to-floor value is used the same way, and
        // only when neither exists does the length estimate stand. The is > 0 pattern also rejects
        // a null toiSan.
        if (_chieuCaoLeo > 0)
            soBac = Math.Max(1, (int)Math.Round(_chieuCaoLeo / 175.0));
        else if (toiSan is > 0)
            soBac = Math.Max(1, (int)Math.Round(toiSan.Value / 175.0));
        // The rise follows the same order of sources, and is 0 when neither a typed height nor a
        // positive floor-to-floor value exists.
        double chieuCao = _chieuCaoLeo > 0 ? _chieuCaoLeo : toiSan is > 0 ? toiSan.Value : 0;
        var e = new AecStair {
            Run = _pts.ToList(), RiserCount = soBac, Width = _beRongVe,
            BaseOffsetMm = _caoDoChan, RiseMm = chieuCao,
            TreadDepthMm = _beRongBac, LandingCount = _soChieuNghi,
            LandingDepthMm = _beSauChieuNghi,
            LayerId = ctx.Document.GetOrCreateLayer("STAIR").Id,
            LevelId = ctx.Document.ActiveLevelId
        };
        ctx.AddNewWithUndo(e, "STAIR");
        // The message names the source that supplied the rise, or says there was none.
        ctx.Msg(chieuCao > 0
            ? $"STAIR: {soBac} bậc, chiều cao leo {chieuCao:0} mm " +
              $"({(_chieuCaoLeo > 0 ? "số vừa nhập" : "sàn → sàn của tầng trên")})."
            : $"STAIR: {soBac} bậc, chưa khai chiều cao leo và không có tầng nào ở trên — " +
              "thang leo theo chiều cao tầng.");
        // The storey height, obtained with the display default wall height passed in, feeds the
        // entity's riser height, 2h+b and check methods below.
        double hStorey = LevelHeights.StoreyHeightMm(
            ctx.Document.ActiveLevel, ctx.Settings.Display.DefaultWallHeightMm);
        ctx.Msg($"Bậc cao {e.RiserHeightMm(hStorey):0.#}mm, bậc rộng {e.EffectiveTreadDepthMm:0.#}mm, " +
                $"2h+b = {e.WalkingLineMm(hStorey):0.#}mm.");
        // Each string from KiemTraSoLieu prints as its own STAIR message. The stair is already
        // added by then, so these messages never stop the command from completing.
        foreach (string v in e.KiemTraSoLieu(hStorey))
            ctx.Msg("STAIR: " + v);
        return CommandResult.Completed;
    }
}
