/*
 * Draws one straight curtain wall from two picked points, with numeric settings that can be typed
 * before or between the picks. Start resets the settings and waits for a point. OnPoint stores the
 * first pick and builds an AecCurtainWall on the second. At the point step, OnText turns H, C, T,
 * M or N into a number prompt. Once a number is accepted, or Enter is pressed at a number prompt,
 * HoiDiem returns to point picking and keeps any first point already picked.
 */
using System;

using GalbeLix.Core.Commands;
using GalbeLix.Core.Geometry;
using GalbeLix.Aec.Entities;

namespace GalbeLix.Aec.Commands;

public sealed class CurtainWallCommand : CadCommandBase {
    public override string Name => "CURTAINWALL";
    private const double MacDinhBeDay = 100;
    private const double MacDinhDoDung = 1200;
    /// <summary>
    /// ChoDiem is the only step in which clicks are taken and option letters are read; every other
    /// value means a number prompt is pending.
    /// </summary>
    private enum Buoc { ChoDiem, ChoChieuCao, ChoCaoDoBau, ChoBeDay, ChoDoDung, ChoDoNgang }

    private Vec2? _start;
    private Buoc _buoc;
    private double _chieuCao;       // mm; 0 = theo chiều cao tầng
    private double _caoDoBau;       // mm so với cốt tầng; 0 = vách chạy tới sàn
    private double _beDay = MacDinhBeDay;
    private double _doDung = MacDinhDoDung;
    private double _doNgang;        // mm; 0 = không đố ngang

    /// <summary>
    /// Resets every setting to its default, so nothing typed in an earlier run on this instance
    /// carries over, and makes the CURTAINWALL layer current before the first prompt.
    /// </summary>
    public override void Start(CommandContext ctx) {
        _start = null;
        _chieuCao = 0;
        _caoDoBau = 0;
        _beDay = MacDinhBeDay;
        _doDung = MacDinhDoDung;
        _doNgang = 0;
        RubberBandFrom = null;
        ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer("CURTAINWALL").Id;
        HoiDiem();
        ctx.Msg("CURTAINWALL");
    }

    /// <summary>Hỏi điểm tiếp theo, kèm dãy tùy chọn H/C/T/M/N.</summary>
    private void HoiDiem() {
        _buoc = Buoc.ChoDiem;
        ExpectsNumericText = false;
        Prompt = _start == null
            ? "Chỉ điểm đầu trục vách kính hoặc [H=chiều cao/C=cao độ bậu/T=bề dày/M=đố đứng/N=đố ngang]:"
            : "Chỉ điểm cuối trục hoặc [H/C/T/M/N]:";
    }

    /// <summary>
    /// Returning Continue lets OnText hand this result straight back as its own.
    /// </summary>
    private CommandResult HoiSo(Buoc buoc, string prompt) {
        _buoc = buoc;
        ExpectsNumericText = true;
        Prompt = prompt;
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx) {
        // A click during a number prompt is ignored, and both the step and any first point stay as
        // they were.
        if (_buoc != Buoc.ChoDiem) return CommandResult.Continue;
        if (_start == null) {
            _start = point;
            RubberBandFrom = point; // điểm đầu cũng là tham chiếu "cách"/"vuông"
            HoiDiem();
            return CommandResult.Continue;
        }

        // The second pick completes the command, and height, sill offset and transom spacing are
        // passed through unchanged even when they are zero.
        ctx.AddNewWithUndo(new AecCurtainWall {
            Start = _start.Value, End = point,
            Thickness = _beDay, MullionSpacing = _doDung,
            HeightMm = _chieuCao, SillOffsetMm = _caoDoBau, TransomSpacing = _doNgang,
            LayerId = ctx.Document.GetOrCreateLayer("CURTAINWALL").Id,
            LevelId = ctx.Document.ActiveLevelId
        }, "CURTAINWALL");
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx) {
        // A null text is treated as empty, so Trim and the letter checks do not throw.
        string s = (text ?? "").Trim();
        switch (_buoc) {
            // Height, thickness and mullion spacing must be above zero, while sill offset and
            // transom spacing also accept zero. Rejected input only prints a message and keeps the
            // step, so typing -5 after C leaves _caoDoBau unchanged and the next text is read for
            // it again.
            case Buoc.ChoChieuCao:
                if (!SoNhapVao.TryDouble(s, out double h) || h <= 0) {
                    ctx.Msg("Chiều cao vách kính phải là số dương (mm)."); return CommandResult.Continue; }
                _chieuCao = h;
                ctx.Msg($"Chiều cao vách = {_chieuCao:0} mm.");
                HoiDiem();
                return CommandResult.Continue;
            case Buoc.ChoCaoDoBau:
                if (!SoNhapVao.TryDouble(s, out double cd) || cd < 0) {
                    ctx.Msg("Cao độ bậu là số mm ≥ 0 so với cốt tầng; 0 là kính chạy thẳng từ sàn.");
                    return CommandResult.Continue; }
                _caoDoBau = cd;
                ctx.Msg($"Cao độ bậu = {_caoDoBau:0} mm so với cốt tầng.");
                HoiDiem();
                return CommandResult.Continue;
            case Buoc.ChoBeDay:
                if (!SoNhapVao.TryDouble(s, out double t) || t <= 0) {
                    ctx.Msg("Bề dày vách phải là số dương (mm)."); return CommandResult.Continue; }
                _beDay = t;
                ctx.Msg($"Bề dày vách = {_beDay:0} mm.");
                HoiDiem();
                return CommandResult.Continue;
            case Buoc.ChoDoDung:
                if (!SoNhapVao.TryDouble(s, out double ml) || ml <= 0) {
                    ctx.Msg("Khoảng chia đố đứng phải là số dương (mm)."); return CommandResult.Continue; }
                _doDung = ml;
                ctx.Msg($"Khoảng đố đứng = {_doDung:0} mm.");
                HoiDiem();
                return CommandResult.Continue;
            case Buoc.ChoDoNgang:
                if (!SoNhapVao.TryDouble(s, out double dn) || dn < 0) {
                    ctx.Msg("Khoảng chia đố ngang là số mm ≥ 0; 0 là vách không có đố ngang.");
                    return CommandResult.Continue; }
                _doNgang = dn;
                ctx.Msg(_doNgang > 0
                    ? $"Khoảng đố ngang = {_doNgang:0} mm."
                    : "Vách không chia đố ngang.");
                HoiDiem();
                return CommandResult.Continue;
        }

        // Reached only at the point step; letters match case-insensitively, and any other text
        // goes to the base handler.
        if (s.Equals("H", StringComparison.OrdinalIgnoreCase))
            return HoiSo(Buoc.ChoChieuCao, "Chiều cao vách kính (mm) <theo chiều cao tầng>:");
        if (s.Equals("C", StringComparison.OrdinalIgnoreCase))
            return HoiSo(Buoc.ChoCaoDoBau, $"Cao độ bậu so với cốt tầng (mm) <{_caoDoBau:0}>:");
        if (s.Equals("T", StringComparison.OrdinalIgnoreCase))
            return HoiSo(Buoc.ChoBeDay, $"Bề dày vách (mm) <{_beDay:0}>:");
        if (s.Equals("M", StringComparison.OrdinalIgnoreCase))
            return HoiSo(Buoc.ChoDoDung, $"Khoảng chia đố đứng (mm) <{_doDung:0}>:");
        if (s.Equals("N", StringComparison.OrdinalIgnoreCase))
            return HoiSo(Buoc.ChoDoNgang, $"Khoảng chia đố ngang (mm, 0 = không chia) <{_doNgang:0}>:");
        return base.OnText(text ?? "", ctx);
    }

    /// <summary>
    /// At a number prompt, Enter drops the prompt and keeps the previous value; only at the point
    /// step does Enter reach the base class.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) {
        if (_buoc != Buoc.ChoDiem) {
            HoiDiem(); // Enter ở prompt tùy chọn thì hỏi lại điểm, không kết lệnh
            return CommandResult.Continue;
        }
        return base.OnEnter(ctx);
    }
}
