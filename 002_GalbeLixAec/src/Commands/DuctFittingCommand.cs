/*
 * Places one duct fitting (elbow, tee or reducer) per picked point, taking its settings from a
 * reusable template whose values the user changes by typing letter shortcuts and then numbers.
 * Start resets the template, switches to the HVAC layer and shows the point prompt. OnText either
 * handles a shortcut or reads the number for the pending step. OnPoint copies the template into a
 * new fitting, then overrides its direction, sizes and turn from duct runs whose ends lie within
 * 2000 of the point. Placing a fitting ends the command.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// <c>DUCTFIT</c> — đặt cút, chạc ba hay côn bằng các phím tắt trên thanh lệnh, không cần rê chuột.
/// Giống cách AutoCAD để các biến quan trọng gõ thẳng được.
/// </summary>
public sealed class DuctFittingCommand : CadCommandBase
{
    public override string Name => "DUCTFIT";

    /// <summary>
    /// Steps of the command: ChoDiem waits for a point or a shortcut letter; each other value waits
    /// for one typed number and then returns to ChoDiem.
    /// </summary>
    private enum Buoc { ChoDiem, ChoGocRe, ChoBanKinh, ChoCoVao, ChoCoRa, ChoChieuDai, ChoHuongVao }
    private Buoc _buoc = Buoc.ChoDiem;
    /// <summary>
    /// Template for the next fitting; shortcuts edit it and OnPoint copies its fields, so the
    /// fitting added to the document is never this instance.
    /// </summary>
    private readonly AecDuctFitting _mau = new();

    public override void Start(CommandContext ctx)
    {
        // Every template value is reset here, so settings typed in an earlier run of DUCTFIT are
        // not carried over.
        _buoc = Buoc.ChoDiem;
        _mau.Kind = DuctFittingKind.Elbow;
        _mau.InletAngleRad = 0;
        _mau.TurnAngleRad = Math.PI / 2;
        _mau.InletSizeMm = 400;
        _mau.OutletSizeMm = 400;
        // A radius of 0 is stored as is; the ChoBanKinh message tells the user that 0 means a
        // default of 1.5 times the duct width.
        _mau.CenterlineRadiusMm = 0;
        _mau.LengthMm = 400;
        // New fittings go on the HVAC layer, and it is also made the current layer for the
        // document.
        ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer("HVAC").Id;
        ctx.Msg($"DUCTFIT — đặt phụ kiện gió. Đang là {MoTa()}.");
        HoiDiem();
    }

    /// <summary>
    /// Summary line for messages; a turn of π/2 rad is shown as 90°, and sizes are rounded to whole
    /// mm, for example "400→400 mm".
    /// </summary>
    private string MoTa() =>
        $"{_mau.KindLabel}, góc rẽ {_mau.TurnAngleRad * 180.0 / Math.PI:0}°, " +
        $"cỡ {_mau.InletSizeMm:0}→{_mau.OutletSizeMm:0} mm";

    /// <summary>
    /// Returns to the point step and turns off the text-input flags that the letter shortcuts G, R,
    /// V, O, L and A switch on.
    /// </summary>
    private void HoiDiem()
    {
        _buoc = Buoc.ChoDiem;
        ExpectsFreeText = false;
        ExpectsNumericText = false;
        Prompt = "Chỉ vị trí phụ kiện hoặc [C=cút/H=chạc ba/N=côn/G=góc rẽ/R=bán kính tim/V=cỡ đầu vào/O=cỡ đầu ra/L=chiều dài/A=hướng vào]:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // While a number is pending, a pick is ignored and the command keeps waiting.
        if (_buoc != Buoc.ChoDiem) return CommandResult.Continue;

        // Thừa kế kích thước và hướng từ các tuyến có đầu nằm gần điểm đặt.
        var tuyenGan = HvacShared.RunsEndingNear(ctx, point, 2000);
        // The first nearby run is taken as the inlet run and the second as the outlet run; any
        // further runs are not used.
        var tuyenVao = tuyenGan.Count > 0 ? tuyenGan[0] : null;
        var tuyenRa = tuyenGan.Count > 1 ? tuyenGan[1] : null;

        // The fitting first gets the template values; the run IDs are Guid.Empty when no run was
        // found at that position.
        var fitting = new AecDuctFitting
        {
            Kind = _mau.Kind,
            Position = point,
            InletAngleRad = _mau.InletAngleRad,
            TurnAngleRad = _mau.TurnAngleRad,
            InletSizeMm = _mau.InletSizeMm,
            OutletSizeMm = _mau.OutletSizeMm,
            CenterlineRadiusMm = _mau.CenterlineRadiusMm,
            LengthMm = _mau.LengthMm,
            UpstreamRunId = tuyenVao?.Id ?? Guid.Empty,
            DownstreamRunId = tuyenRa?.Id ?? Guid.Empty,
            Tag = "",
            StyleName = _mau.KindLabel,
            LayerId = ctx.Document.GetOrCreateLayer("HVAC").Id,
            LevelId = ctx.Document.ActiveLevelId,
        };

        // Đặt ngay giữa hai tuyến: lấy hướng vào của tuyến trước và hướng ra của tuyến sau.
        var qVao = tuyenVao != null ? HvacShared.DirectionInto(tuyenVao, point, 2000) : null;
        // Geometry is inherited only when an inlet run was found and it returns a direction at the
        // point; otherwise the template angle and sizes stay.
        if (qVao.HasValue)
        {
            var d = qVao.Value;
            fitting.InletAngleRad = Math.Atan2(d.Y, d.X);
            fitting.InletSizeMm = tuyenVao!.PlanWidthMm;
            // With no outlet run, the outlet takes the inlet run's width, so the fitting keeps one
            // size throughout.
            fitting.OutletSizeMm = tuyenRa?.PlanWidthMm ?? tuyenVao.PlanWidthMm;

            var qRa = tuyenRa != null ? HvacShared.DirectionOutOf(tuyenRa, point, 2000) : null;
            if (qRa.HasValue)
            {
                var r = qRa.Value;
                // The raw difference can fall anywhere in (−2π, 2π], so the loops fold it into
                // (−π, π]. Example: inlet at 170° and outlet at −170° give −340°, which becomes
                // +20° (a left turn).
                double rre = Math.Atan2(r.Y, r.X) - fitting.InletAngleRad;
                while (rre > Math.PI) rre -= 2 * Math.PI;
                while (rre <= -Math.PI) rre += 2 * Math.PI;
                // A reducer keeps the template turn, which DoiLoai sets to 0, even when the two
                // runs meet at an angle.
                if (fitting.Kind != DuctFittingKind.Reducer) fitting.TurnAngleRad = rre;
            }
        }

        ctx.AddNewWithUndo(fitting, Name);
        // Counts how many of the two ends were linked to runs; with fewer than 2, the message
        // points the user to DUCTJOIN.
        int noi = (tuyenVao != null ? 1 : 0) + (tuyenRa != null ? 1 : 0);
        ctx.Msg($"DUCTFIT: đặt {fitting.KindLabel} {fitting.InletSizeMm:0}→{fitting.OutletSizeMm:0} mm, " +
                $"góc rẽ {fitting.TurnAngleRad * 180.0 / Math.PI:0}°, nối {noi}/2 đầu vào tuyến" +
                (noi < 2 ? " — dùng DUCTJOIN để nối nốt." : "."));
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null input is treated as empty text.
        string t = (text ?? "").Trim();

        // Each numeric step returns from inside this switch, so the shortcut switch below is
        // reached only at the ChoDiem step.
        switch (_buoc)
        {
            case Buoc.ChoGocRe:
                // Angles of ±180 or more are rejected, and the step stays open until a valid value
                // or Enter is given.
                if (!ElecNumberParser.TryDouble(t, out var goc) || Math.Abs(goc) >= 180)
                {
                    ctx.Msg("Góc rẽ tính bằng độ, MANG DẤU trong khoảng (−180;180): dương = rẽ trái, âm = rẽ phải. Ví dụ: 90, −45.");
                    return CommandResult.Continue;
                }
                _mau.TurnAngleRad = goc * Math.PI / 180;
                ctx.Msg($"Góc rẽ = {goc:0}° ({(goc >= 0 ? "rẽ trái" : "rẽ phải")}).");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoBanKinh:
                // Zero is accepted here, unlike the sizes and the length, because 0 is the radius
                // value that means "use the default".
                if (!ElecNumberParser.TryDouble(t, out var bk) || bk < 0)
                {
                    ctx.Msg("Bán kính tim cút là số mm không âm; 0 = lấy mặc định " +
                            $"{1.5:0.0} lần bề rộng ống.");
                    return CommandResult.Continue;
                }
                _mau.CenterlineRadiusMm = bk;
                ctx.Msg($"Bán kính tim = {_mau.EffectiveRadiusMm:0} mm.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoCoVao:
                if (!ElecNumberParser.TryDouble(t, out var cvao) || cvao <= 0)
                {
                    ctx.Msg("Cỡ đầu vào là số mm dương.");
                    return CommandResult.Continue;
                }
                _mau.InletSizeMm = cvao;
                ctx.Msg($"Cỡ đầu vào = {cvao:0} mm.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoCoRa:
                if (!ElecNumberParser.TryDouble(t, out var cra) || cra <= 0)
                {
                    ctx.Msg("Cỡ đầu ra là số mm dương.");
                    return CommandResult.Continue;
                }
                _mau.OutletSizeMm = cra;
                ctx.Msg($"Cỡ đầu ra = {cra:0} mm" +
                        (_mau.Kind == DuctFittingKind.Reducer ? $", nửa góc mở {_mau.TaperHalfAngleDeg:0.0}°." : "."));
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoChieuDai:
                if (!ElecNumberParser.TryDouble(t, out var dai) || dai <= 0)
                {
                    ctx.Msg("Chiều dài phụ kiện là số mm dương.");
                    return CommandResult.Continue;
                }
                _mau.LengthMm = dai;
                ctx.Msg($"Chiều dài = {dai:0} mm.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoHuongVao:
                // Any number is accepted; it is not limited to a range such as 0–360.
                if (!ElecNumberParser.TryDouble(t, out var huong))
                {
                    ctx.Msg("Hướng vào tính bằng độ, đo ngược kim đồng hồ từ trục ngang.");
                    return CommandResult.Continue;
                }
                _mau.InletAngleRad = huong * Math.PI / 180;
                ctx.Msg($"Hướng vào = {huong:0}°.");
                HoiDiem();
                return CommandResult.Continue;
        }

        // Shortcuts are case-insensitive. C, H and N change the kind at once; the others open a
        // numeric step whose prompt shows the current value in angle brackets.
        switch (t.ToUpperInvariant())
        {
            case "C": return DoiLoai(ctx, DuctFittingKind.Elbow);
            case "H": return DoiLoai(ctx, DuctFittingKind.Tee);
            case "N": return DoiLoai(ctx, DuctFittingKind.Reducer);
            case "G":
                _buoc = Buoc.ChoGocRe;
                ExpectsNumericText = true;
                Prompt = $"Góc rẽ (độ, + = rẽ trái) <{_mau.TurnAngleRad * 180.0 / Math.PI:0}>:";
                return CommandResult.Continue;
            case "R":
                _buoc = Buoc.ChoBanKinh;
                ExpectsNumericText = true;
                Prompt = $"Bán kính tim cút (mm, 0 = mặc định) <{_mau.CenterlineRadiusMm:0}>:";
                return CommandResult.Continue;
            case "V":
                _buoc = Buoc.ChoCoVao;
                ExpectsNumericText = true;
                Prompt = $"Cỡ đầu vào (mm) <{_mau.InletSizeMm:0}>:";
                return CommandResult.Continue;
            case "O":
                _buoc = Buoc.ChoCoRa;
                ExpectsNumericText = true;
                Prompt = $"Cỡ đầu ra (mm) <{_mau.OutletSizeMm:0}>:";
                return CommandResult.Continue;
            case "L":
                _buoc = Buoc.ChoChieuDai;
                ExpectsNumericText = true;
                Prompt = $"Chiều dài phụ kiện (mm) <{_mau.LengthMm:0}>:";
                return CommandResult.Continue;
            case "A":
                _buoc = Buoc.ChoHuongVao;
                ExpectsNumericText = true;
                Prompt = $"Hướng gió vào (độ) <{_mau.InletAngleRad * 180.0 / Math.PI:0}>:";
                return CommandResult.Continue;
            default:
                ctx.Msg($"DUCTFIT: không nhận \"{t}\" ở bước này. Xem lại các chữ tắt trong ngoặc vuông.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// After a change of kind, the turn stays consistent: a reducer always gets 0, and a turn of
    /// about 0 is reset to 90° for an elbow or tee, so switching from reducer to elbow gives 90°.
    /// </summary>
    private CommandResult DoiLoai(CommandContext ctx, DuctFittingKind kind)
    {
        _mau.Kind = kind;
        // Côn không rẽ; chạc ba và cút thì giữ góc đang có, nếu góc đang bằng 0 thì đặt lại 90°.
        if (kind == DuctFittingKind.Reducer)
        {
            _mau.TurnAngleRad = 0;
        }
        else if (Math.Abs(_mau.TurnAngleRad) < 1e-9)
        {
            _mau.TurnAngleRad = Math.PI / 2;
        }
        ctx.Msg($"Đổi sang {MoTa()}.");
        HoiDiem();
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter at the point step cancels the command; during a numeric step it leaves the pending
        // value unchanged and goes back to the point prompt.
        if (_buoc == Buoc.ChoDiem) return CommandResult.Cancelled;
        HoiDiem();
        return CommandResult.Continue;
    }
}
