/*
 * Collects a polyline of picked points and, on Enter, builds an AecRailing from it using the
 * height, base offset, base rise and thickness settings. Typing H, C, D or T at the point step
 * switches to a number prompt. After a number is accepted, or Enter is pressed there, HoiDiemDau
 * returns to point picking with the earlier points kept. Enter at the point step finishes the
 * railing, or cancels when fewer than two points exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GalbeLix.Core.Commands;
using GalbeLix.Core.Geometry;
using GalbeLix.Aec.Entities;

namespace GalbeLix.Aec.Commands;

public sealed class RailingCommand : CadCommandBase {
    public override string Name => "RAILING";
    private const double MacDinhChieuCao = 1100;
    private enum Buoc { ChoDiem, ChoChieuCao, ChoCaoDoChan, ChoChenhCao, ChoBeDay }

    /// <summary>
    /// Picked points in order; each new pick also becomes the rubber-band anchor for the next one.
    /// </summary>
    private readonly List<Vec2> _pts = new();
    private Buoc _buoc;
    // Tùy chọn sau H/C/D/T; mặc định chiều cao 1100, bề dày 60, cao độ/dốc 0.
    private double _chieuCao = MacDinhChieuCao;
    private double _caoDoChan;   // mm so với cốt tầng
    private double _chenhCao;    // mm từ điểm đầu tới cuối; 0 = nằm ngang
    private double _beDay = 60;  // mm

    /// <summary>
    /// Clears the points and resets every option, so each run starts empty on the RAILING layer.
    /// </summary>
    public override void Start(CommandContext ctx) {
        _pts.Clear();
        _chieuCao = MacDinhChieuCao;
        _caoDoChan = 0;
        _chenhCao = 0;
        _beDay = 60;
        RubberBandFrom = null;
        ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer("RAILING").Id;
        HoiDiemDau();
        ctx.Msg("RAILING");
    }

    /// <summary>Hỏi điểm tiếp theo, kèm dãy tùy chọn H/C/D/T.</summary>
    private void HoiDiemDau() {
        _buoc = Buoc.ChoDiem;
        ExpectsNumericText = false;
        Prompt = _pts.Count == 0
            ? "Chỉ điểm đường lan can hoặc [H=chiều cao/C=cao độ chân/D=chênh cao chân (lan can dốc)/T=bề dày]:"
            : "Điểm tiếp (Enter kết thúc, cần ≥2) hoặc [H/C/D/T]:";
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
            // Height and thickness must be positive, but base offset and base rise take any
            // number, including negatives, because only the parse is checked.
            case Buoc.ChoChieuCao:
                if (!SoNhapVao.TryDouble(s, out double h) || h <= 0) {
                    ctx.Msg("Chiều cao lan can phải là số dương (mm)."); return CommandResult.Continue; }
                _chieuCao = h;
                ctx.Msg($"Chiều cao lan can = {_chieuCao:0} mm.");
                HoiDiemDau();
                return CommandResult.Continue;
            case Buoc.ChoCaoDoChan:
                if (!SoNhapVao.TryDouble(s, out double cd)) {
                    ctx.Msg("Cao độ chân lan can là số mm so với cốt tầng; số âm là chân nằm dưới cốt tầng.");
                    return CommandResult.Continue; }
                _caoDoChan = cd;
                // The +0;-0;0 format prints an explicit sign: 150 shows as +150, -150 as -150, and
                // zero as plain 0.
                ctx.Msg($"Cao độ chân lan can = {_caoDoChan:+0;-0;0} mm so với cốt tầng.");
                HoiDiemDau();
                return CommandResult.Continue;
            case Buoc.ChoChenhCao:
                if (!SoNhapVao.TryDouble(s, out double cc)) {
                    ctx.Msg("Chênh cao chân là số mm từ điểm đầu tới điểm cuối; 0 là lan can nằm ngang.");
                    return CommandResult.Continue; }
                _chenhCao = cc;
                // The 1e-9 tolerance only chooses the message; the stored rise is the typed value,
                // so 0.0000000001 is kept but reported as level.
                ctx.Msg(Math.Abs(_chenhCao) > 1e-9
                    ? $"Lan can dốc: chân lên {_chenhCao:+0;-0;0} mm từ đầu tới cuối."
                    : "Lan can nằm ngang.");
                HoiDiemDau();
                return CommandResult.Continue;
            case Buoc.ChoBeDay:
                if (!SoNhapVao.TryDouble(s, out double t) || t <= 0) {
                    ctx.Msg("Bề dày lan can phải là số dương (mm)."); return CommandResult.Continue; }
                _beDay = t;
                ctx.Msg($"Bề dày lan can = {_beDay:0} mm.");
                HoiDiemDau();
                return CommandResult.Continue;
        }

        // Prompt không phải dãy số: dãy tùy chọn H/C/D/T.
        if (s.Equals("H", StringComparison.OrdinalIgnoreCase))
            return HoiSo(Buoc.ChoChieuCao, $"Chiều cao lan can (mm) <{_chieuCao:0}>:");
        if (s.Equals("C", StringComparison.OrdinalIgnoreCase))
            return HoiSo(Buoc.ChoCaoDoChan,
                $"Cao độ chân lan can so với cốt tầng (mm) <{_caoDoChan:0}>:");
        if (s.Equals("D", StringComparison.OrdinalIgnoreCase))
            return HoiSo(Buoc.ChoChenhCao,
                $"Chênh cao chân từ điểm đầu tới điểm cuối (mm, 0 = nằm ngang) <{_chenhCao:0}>:");
        if (s.Equals("T", StringComparison.OrdinalIgnoreCase))
            return HoiSo(Buoc.ChoBeDay, $"Bề dày lan can (mm) <{_beDay:0}>:");
        // Any other text at the point step goes to the base handler.
        return base.OnText(text ?? "", ctx);
    }

    public override CommandResult OnEnter(CommandContext ctx) {
        // Enter at a number prompt keeps the previous value and returns to picking points instead
        // of finishing.
        if (_buoc != Buoc.ChoDiem) {
            HoiDiemDau(); // Enter ở prompt tùy chọn thì hỏi lại điểm, không kết lệnh
            return CommandResult.Continue;
        }
        // A single pick followed by Enter builds nothing and cancels the command.
        if (_pts.Count < 2) return CommandResult.Cancelled;
        // Path gets a new list copied from _pts, so clearing _pts in a later Start does not alter
        // the railing just created.
        var e = new AecRailing {
            Path = _pts.ToList(), HeightMm = _chieuCao,
            BaseOffsetMm = _caoDoChan, BaseRiseMm = _chenhCao, ThicknessMm = _beDay,
            LayerId = ctx.Document.GetOrCreateLayer("RAILING").Id,
            LevelId = ctx.Document.ActiveLevelId
        };
        ctx.AddNewWithUndo(e, "RAILING");
        ctx.Msg($"RAILING h={_chieuCao:0}mm");
        return CommandResult.Completed;
    }
}
