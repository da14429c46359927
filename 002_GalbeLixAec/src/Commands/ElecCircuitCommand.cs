/*
 * Collects default values for a new electrical circuit through single-letter options and typed
 * values, then places one circuit entity at a picked point and ends. Start resets the template
 * object _mau and makes the ELEC layer current. OnText routes input by _buoc: each value step
 * checks the text, stores it in _mau and calls HoiDiem to go back to point picking, and letters
 * typed while picking move _buoc to the matching step. OnPoint copies the template into a new
 * AecElectricalCircuit added with undo. OnEnter either cancels, clears a panel name, or leaves a
 * value step unchanged.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

public sealed class ElecCircuitCommand : CadCommandBase
{
    public override string Name => "ELECCIRCUIT";

    /// <summary>
    /// ChoDiem is the point-picking state in which option letters are read; each other member is a
    /// pending prompt for one field of _mau, and all of them are handled in the first two switches
    /// of OnText.
    /// </summary>
    private enum Buoc
    {
        ChoDiem,
        ChoTen,
        ChoTu,
        ChoTuCon,
        ChoAptomat,
        ChoTietDien,
        ChoDienAp,
        ChoHeSo,
        ChoHanRotAp
    }

    /// <summary>
    /// _buoc decides how OnText, OnPoint and OnEnter read input; points are ignored unless it is
    /// ChoDiem.
    /// </summary>
    private Buoc _buoc;

    // Giá trị mặc định cho mạch mới; sửa bằng các chữ tắt trước khi chỉ điểm đặt mạch.
    private readonly AecElectricalCircuit _mau = new();

    /// <summary>
    /// Sets the template to 220 V single phase, a 16 A breaker, a 2.5 mm² conductor, factor 1.0 and
    /// a 5% drop limit, so values typed in an earlier run do not carry over.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _buoc = Buoc.ChoDiem;
        // Mỗi lần bắt đầu gợi ý sẵn một tên mạch mới.
        _mau.Name = ElecShared.NextCircuitName(ctx);
        _mau.PanelName = "";
        _mau.FeedsPanelName = "";
        _mau.VoltageV = 220;
        _mau.Phases = 1;
        _mau.BreakerRatingA = 16;
        _mau.ConductorSizeMm2 = 2.5;
        _mau.DemandFactor = 1.0;
        _mau.VoltageDropLimitPercent = 5.0;

        // Making ELEC current here matches the layer OnPoint gives the circuit itself.
        ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer("ELEC").Id;
        ctx.Msg("ELECCIRCUIT — mạch mới. " + MoTa());
        HoiDiem();
    }

    /// <summary>
    /// Any Phases value of 3 or more shows as three phase; with the defaults the text reads 1 pha
    /// 220 V, aptomat 16 A, dây 2.5 mm², factor 1.00.
    /// </summary>
    private string MoTa() =>
        $"Tên {_mau.Name}, {(_mau.Phases >= 3 ? "3 pha" : "1 pha")} {_mau.VoltageV:0} V, " +
        $"aptomat {_mau.BreakerRatingA:0} A, dây {_mau.ConductorSizeMm2:0.0} mm², " +
        $"hệ số đồng thời {_mau.DemandFactor:0.00}.";

    /// <summary>
    /// Every value step calls this after storing its value, so the next letter or point is read as
    /// an option or a placement.
    /// </summary>
    private void HoiDiem()
    {
        _buoc = Buoc.ChoDiem;
        ExpectsFreeText = false;
        Prompt = "Chỉ vị trí tủ điện (điểm xuất tuyến) hoặc " +
            "[N=tên lộ/P=tên tủ/A=aptomat/S=tiết diện/U=điện áp/3=ba pha/1=một pha/F=hệ số đồng thời/R=hạn rớt áp/C=cấp tủ con]:";
    }

    /// <summary>
    /// Points given while a value prompt is open are ignored; otherwise every template field is
    /// copied into a new circuit on the ELEC layer and active level, and Completed ends the command
    /// after this single placement.
    /// </summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_buoc != Buoc.ChoDiem) return CommandResult.Continue;

        var circuit = new AecElectricalCircuit
        {
            Origin = point,
            Name = _mau.Name,
            PanelName = _mau.PanelName,
            FeedsPanelName = _mau.FeedsPanelName,
            VoltageV = _mau.VoltageV,
            Phases = _mau.Phases,
            BreakerRatingA = _mau.BreakerRatingA,
            ConductorSizeMm2 = _mau.ConductorSizeMm2,
            DemandFactor = _mau.DemandFactor,
            VoltageDropLimitPercent = _mau.VoltageDropLimitPercent,
            StyleName = _mau.StyleName,
            LayerId = ctx.Document.GetOrCreateLayer("ELEC").Id,
            LevelId = ctx.Document.ActiveLevelId
        };

        ctx.AddNewWithUndo(circuit, Name);
        ctx.Msg($"ELECCIRCUIT: tạo mạch {circuit.PlanLabel}. " +
            "Gán thiết bị bằng ELECASSIGN, vẽ tuyến bằng ELECWIRE.");
        return CommandResult.Completed; // một lần đặt rồi thoát
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input is treated as empty, and surrounding blanks never reach a stored name or
        // number.
        string trimmed = (text ?? "").Trim();

        // Name steps are handled here and each case returns, so later switches only see other
        // steps.
        switch (_buoc)
        {
            case Buoc.ChoTen:
                if (trimmed.Length == 0)
                {
                    ctx.Msg("Tên lộ không được để trống — cả bảng tủ điện tra theo tên này.");
                    return CommandResult.Continue;
                }
                // An empty or already used name leaves _buoc at ChoTen, so the user can type again
                // without reopening N.
                if (ElecShared.FindByName(ctx, trimmed) is { } daCo)
                {
                    ctx.Msg($"Đã có mạch tên \"{trimmed}\". Đặt tên khác để bảng tủ điện không gộp nhầm hai lộ.");
                    return CommandResult.Continue;
                }
                _mau.Name = trimmed;
                ctx.Msg($"Tên lộ = {trimmed}.");
                HoiDiem();
                return CommandResult.Continue;

            // Any text is accepted here; empty clears the source panel name.
            case Buoc.ChoTu:
                _mau.PanelName = trimmed;
                ctx.Msg(trimmed.Length == 0 ? "Bỏ tên tủ." : $"Tủ nguồn = {trimmed}.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoTuCon:
                // The comparison is ordinal and case-sensitive against the trimmed source panel,
                // so with panel T1 typing T1 is refused while t1 is accepted; empty input always
                // clears the fed panel.
                if (trimmed.Length > 0 && string.Equals(
                        trimmed, _mau.PanelName.Trim(), StringComparison.Ordinal))
                {
                    ctx.Msg($"Lộ không cấp được chính tủ nguồn của nó ({trimmed}). " +
                            "Gõ tên tủ con khác hoặc Enter để bỏ.");
                    return CommandResult.Continue;
                }
                _mau.FeedsPanelName = trimmed;
                ctx.Msg(trimmed.Length == 0
                    ? "Lộ này không cấp tủ con nào."
                    : $"Lộ này cấp tủ con {trimmed}.");
                HoiDiem();
                return CommandResult.Continue;
        }

        // Numeric steps: text that fails to parse or falls outside its range keeps the step open
        // and leaves _mau unchanged.
        switch (_buoc)
        {
            case Buoc.ChoAptomat:
                if (!ElecNumberParser.TryDouble(trimmed, out var r) || r <= 0)
                {
                    ctx.Msg("Trị số aptomat là số A dương. Ví dụ: 10, 16, 20, 32.");
                    return CommandResult.Continue;
                }
                _mau.BreakerRatingA = r;
                ctx.Msg($"Aptomat = {r:0} A.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoTietDien:
                if (!ElecNumberParser.TryDouble(trimmed, out var s) || s <= 0)
                {
                    ctx.Msg("Tiết diện là số mm² dương. Thông dụng: " +
                            string.Join(", ", AecElectricalCircuit.StandardConductorSizesMm2.Take(6)) + "…");
                    return CommandResult.Continue;
                }
                _mau.ConductorSizeMm2 = s;
                ctx.Msg($"Tiết diện dây = {s:0.0} mm².");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoDienAp:
                if (!ElecNumberParser.TryDouble(trimmed, out var v) || v <= 0)
                {
                    ctx.Msg("Điện áp là số V dương. Thông dụng: 220 (một pha), 380 (ba pha).");
                    return CommandResult.Continue;
                }
                _mau.VoltageV = v;
                ctx.Msg($"Điện áp = {v:0} V.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoHeSo:
                // The factor must lie in (0;1]: 0.8 and 1 are accepted, 0 and 1.2 are refused.
                if (!ElecNumberParser.TryDouble(trimmed, out var h) || h <= 0 || h > 1)
                {
                    ctx.Msg("Hệ số đồng thời nằm trong khoảng (0;1]. Ví dụ: 1 = mọi thứ chạy cùng lúc.");
                    return CommandResult.Continue;
                }
                _mau.DemandFactor = h;
                ctx.Msg($"Hệ số đồng thời = {h:0.00}.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoHanRotAp:
                if (!ElecNumberParser.TryDouble(trimmed, out var g) || g <= 0)
                {
                    ctx.Msg("Hạn rớt áp là số phần trăm dương. Ví dụ: 5.");
                    return CommandResult.Continue;
                }
                _mau.VoltageDropLimitPercent = g;
                ctx.Msg($"Hạn rớt áp = {g:0.0}%.");
                HoiDiem();
                return CommandResult.Continue;
        }

        // Reached only while picking points, because every value step returned above; letters
        // match case-insensitively, so n and N both open the name prompt.
        switch (trimmed.ToUpperInvariant())
        {
            case "N":
                _buoc = Buoc.ChoTen;
                ExpectsFreeText = true;
                Prompt = $"Tên lộ <{_mau.Name}>:";
                return CommandResult.Continue;
            case "P":
                _buoc = Buoc.ChoTu;
                ExpectsFreeText = true;
                Prompt = "Tên tủ điện nguồn (Enter = bỏ trống):";
                return CommandResult.Continue;
            case "C":
                _buoc = Buoc.ChoTuCon;
                ExpectsFreeText = true;
                Prompt = "Tên tủ con lộ này cấp điện (Enter = không cấp tủ nào):";
                return CommandResult.Continue;
            // Numeric prompts leave ExpectsFreeText false as HoiDiem set it, unlike the three name
            // prompts; the value in angle brackets is the current template value.
            case "A":
                _buoc = Buoc.ChoAptomat;
                Prompt = $"Trị số aptomat (A) <{_mau.BreakerRatingA:0}>:";
                return CommandResult.Continue;
            case "S":
                _buoc = Buoc.ChoTietDien;
                Prompt = $"Tiết diện ruột dây (mm²) <{_mau.ConductorSizeMm2:0.0}>:";
                return CommandResult.Continue;
            case "U":
                _buoc = Buoc.ChoDienAp;
                Prompt = $"Điện áp danh định (V) <{_mau.VoltageV:0}>:";
                return CommandResult.Continue;
            case "F":
                _buoc = Buoc.ChoHeSo;
                Prompt = $"Hệ số đồng thời (0;1] <{_mau.DemandFactor:0.00}>:";
                return CommandResult.Continue;
            case "R":
                _buoc = Buoc.ChoHanRotAp;
                Prompt = $"Hạn rớt áp (%) <{_mau.VoltageDropLimitPercent:0.0}>:";
                return CommandResult.Continue;
            // Choosing a phase count also overwrites the voltage, so typing U, 400 and then 3
            // leaves 380 V; set U after the phase count to keep another voltage.
            case "3":
                _mau.Phases = 3;
                _mau.VoltageV = 380;
                ctx.Msg($"Ba pha, {_mau.VoltageV:0} V.");
                HoiDiem();
                return CommandResult.Continue;
            case "1":
                _mau.Phases = 1;
                _mau.VoltageV = 220;
                ctx.Msg($"Một pha, {_mau.VoltageV:0} V.");
                HoiDiem();
                return CommandResult.Continue;
            default:
                ctx.Msg($"ELECCIRCUIT: không nhận \"{trimmed}\" ở bước này. Xem lại các chữ tắt trong ngoặc vuông.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// At the panel steps, Enter goes through OnText with empty text, so the name is cleared with
    /// the usual message; at any other value step the stored value is kept and point picking
    /// resumes.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_buoc == Buoc.ChoDiem) return CommandResult.Cancelled; // Enter rỗng ngay từ đầu = thoát
        if (_buoc is Buoc.ChoTu or Buoc.ChoTuCon) return OnText("", ctx);
        HoiDiem();
        return CommandResult.Continue;
    }
}
