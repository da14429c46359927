/*
 * Draws a single ramp from two picked points, driven by the step held in _buoc. At the first-point
 * prompt the user may type R or H to enter width or rise. A valid number, or Enter to keep the
 * shown value, returns to the first-point prompt. Width and rise live in instance fields that
 * Start does not reset. The second point hands both points to Dat, which creates the AecRamp on
 * the RAMP layer and the active level, records undo and reports the result.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using System;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Lệnh <c>RAMP</c> — vẽ <b>một</b> ram dốc (2 điểm).
///
/// Trước khi chỉ điểm đầu có thể đổi hai tham số (mặc định hiện trong ngoặc, Enter = giữ);
/// đổi sau bằng <c>RAMPEDIT</c>:
///   • bề rộng            — "R", mặc định 3000 mm;
///   • chênh cao độ đầu–cuối — "H", mặc định -1500 mm (dương là đi lên theo hướng đã vẽ, âm là dốc xuống).
/// </summary>
public sealed class RampCommand : CadCommandBase
{
    /// <summary>
    /// OnPoint reacts only in the two point steps, and OnText parses numbers only in the two
    /// parameter steps.
    /// </summary>
    private enum Buoc { ChoDiemDau, ChoDiemCuoi, ChoBeRong, ChoChenhCao }

    private Buoc _buoc;
    private Vec2? _dau;
    private double _rong = 3000d;
    /// <summary>
    /// Negative means downhill in the drawn direction; the "+0;-0;0" format prints -1500 as
    /// "-1500", 200 as "+200" and zero as "0".
    /// </summary>
    private double _chenhCao = -1500d;

    public override string Name => "RAMP";

    public override void Start(CommandContext ctx)
    {
        _dau = null;
        _buoc = Buoc.ChoDiemDau;
        RubberBandFrom = null;
        ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer("RAMP").Id;
        ctx.Msg($"RAMP — ram dốc. Rộng {_rong:0} mm, chênh cao {_chenhCao:+0;-0;0} mm.");
        HoiDiemDau();
    }

    /// <summary>
    /// Also clears the start point and rubber band, so typing R or H after the first pick discards
    /// that pick and the ramp must be started again.
    /// </summary>
    private void HoiDiemDau()
    {
        _buoc = Buoc.ChoDiemDau;
        _dau = null;
        RubberBandFrom = null;
        Prompt = "Chỉ điểm đầu ram dốc hoặc [R=bề rộng/H=chênh cao độ]:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.ChoDiemDau:
                _dau = point;
                RubberBandFrom = point;
                _buoc = Buoc.ChoDiemCuoi;
                Prompt = "Chỉ điểm cuối ram dốc:";
                return CommandResult.Continue;

            case Buoc.ChoDiemCuoi:
                if (_dau is null)
                    return CommandResult.Continue;
                // A pick within 1e-9 of the start counts as zero length; the command stays in the
                // second-point step so the user can pick again.
                if (Vec2.Distance(_dau.Value, point) < 1e-9)
                {
                    ctx.Msg("Điểm cuối trùng điểm đầu — ram dốc phải có chiều dài.");
                    return CommandResult.Continue;
                }
                return Dat(ctx, _dau.Value, point);
        }
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input is treated as empty text.
        string phanTu = (text ?? "").Trim();
        switch (_buoc)
        {
            case Buoc.ChoBeRong:
                // Widths below 1 mm, e.g. "0.5", are rejected and the step repeats.
                if (!SlabParamParser.TryDouble(phanTu, out double rong) || rong < 1)
                {
                    ctx.Msg($"Bề rộng ram phải là số ≥ {1:0} mm.");
                    return CommandResult.Continue;
                }
                _rong = rong;
                ctx.Msg($"Bề rộng ram = {_rong:0} mm.");
                HoiDiemDau();
                return CommandResult.Continue;

            case Buoc.ChoChenhCao:
                // Any number is accepted here, including zero and negatives.
                if (!SlabParamParser.TryDouble(phanTu, out double chenh))
                {
                    ctx.Msg("Chênh cao độ là số mm; âm là dốc xuống (ví dụ -1500).");
                    return CommandResult.Continue;
                }
                _chenhCao = chenh;
                ctx.Msg($"Chênh cao độ đầu–cuối = {_chenhCao:+0;-0;0} mm.");
                HoiDiemDau();
                return CommandResult.Continue;
        }

        // Outside the parameter steps only R or H is recognised; any other text is ignored and the
        // current prompt stays.
        if (phanTu.Equals("R", StringComparison.OrdinalIgnoreCase))
        {
            _buoc = Buoc.ChoBeRong;
            Prompt = $"Bề rộng ram (mm) <{_rong:0}>:";
            return CommandResult.Continue;
        }
        if (phanTu.Equals("H", StringComparison.OrdinalIgnoreCase))
        {
            _buoc = Buoc.ChoChenhCao;
            Prompt = $"Chênh cao độ đầu–cuối (mm, âm là dốc xuống) <{_chenhCao:0}>:";
            return CommandResult.Continue;
        }
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter in a parameter step keeps the current value and returns to the first-point prompt.
        if (_buoc is Buoc.ChoBeRong or Buoc.ChoChenhCao)
        {
            HoiDiemDau();
            return CommandResult.Continue;
        }
        return CommandResult.Cancelled; // Enter khi đang chỉ điểm: thôi lệnh.
    }

    private CommandResult Dat(CommandContext ctx, Vec2 dau, Vec2 cuoi)
    {
        var ram = new AecRamp
        {
            Start = dau, End = cuoi, WidthMm = _rong, RiseMm = _chenhCao,
            LayerId = ctx.Document.GetOrCreateLayer("RAMP").Id,
            LevelId = ctx.Document.ActiveLevelId,
        };
        ctx.AddNewWithUndo(ram, "RAMP");

        // The 15% figure appears only in the message; whether to warn comes from the ramp's own
        // ExceedsCarSlopeWarn flag.
        string canhBao = ram.ExceedsCarSlopeWarn
            ? $" — dốc hơn mốc {15d:0.#}% thường dùng cho ô tô, xe gầm thấp dễ cạ."
            : ".";
        // Length is stored in mm and shown in m, e.g. 4500 mm prints as "4.50 m".
        ctx.Msg($"RAMP: dài {ram.RunLengthMm / 1000:0.00} m, rộng {ram.WidthMm:0} mm, " +
                $"chênh cao {ram.RiseMm:+0;-0;0} mm, {ram.SlopeLabel}{canhBao}");
        return CommandResult.Completed;
    }
}
