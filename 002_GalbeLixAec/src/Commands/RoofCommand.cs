/*
 * Collects a roof outline from clicked points and builds an AecRoof from it. The command is a
 * small state machine over Buoc: while waiting for points, a keyword (S, A, T, O, E) switches to a
 * numeric step for one parameter. A valid number stores it and returns to point entry, and the
 * points already drawn are kept. Enter at the point step creates the roof if at least three points
 * exist. Enter at a numeric step just keeps the current value. The parameter fields are reset in
 * Start, so each run begins from the same defaults.
 */
using System.Linq;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// <c>ROOF</c> — vẽ biên một vùng mái bằng các điểm, kèm độ dốc, hướng dốc,
/// bề dày, phần vươn ra và cao độ mái đua.
/// </summary>
public sealed class RoofCommand : CadCommandBase
{
    /// <summary>
    /// Bước đang chờ: điểm biên, hoặc một giá trị vừa đổi (độ dốc, hướng
    /// dốc, bề dày, phần vươn, cao độ) — mỗi giá trị nhập xong quay về bước
    /// chờ điểm, không tự kết thúc biên đã vẽ.
    /// </summary>
    private enum Buoc { ChoDiem, ChoDoDoc, ChoHuongDoc, ChoBeDay, ChoVuonRa, ChoCaoDoMaiDua }

    /// <summary>
    /// Holds the outline in click order; it is cleared in Start and copied, not shared, when the
    /// roof is built.
    /// </summary>
    private readonly List<Vec2> _pts = new();
    private Buoc _buoc;
    /// <summary>
    /// Defaults are 30 % slope, 150 mm thickness, 600 mm overhang and 3000 mm eave height above the
    /// level. They are shown in angle brackets on each numeric prompt.
    /// </summary>
    private double _doDoc = 30, _beDay = 150, _vuonRa = 600, _caoDoMaiDua = 3000;
    private double _huongDoc;

    public override string Name => "ROOF";

    /// <summary>
    /// Every field is reset here, so values typed in an earlier run do not carry over into a new
    /// roof.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _pts.Clear();
        _doDoc = 30;
        _huongDoc = 0;
        _beDay = 150;
        _vuonRa = 600;
        _caoDoMaiDua = 3000;
        RubberBandFrom = null;
        ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer("ROOF").Id;
        HoiDiem();
        ctx.Msg("ROOF — mái dựng thẳng trong ZalleTia, không cần phần mềm ngoài");
    }

    /// <summary>
    /// Returning here turns off numeric text entry, so the next typed input is read as a keyword
    /// again.
    /// </summary>
    private void HoiDiem()
    {
        _buoc = Buoc.ChoDiem;
        ExpectsNumericText = false;
        Prompt = "Chỉ điểm biên mái (≥3, Enter kết thúc) hoặc [S=độ dốc/A=hướng dốc/T=bề dày/O=vươn ra/E=cao độ mái đua]:";
    }

    /// <summary>
    /// Switches to a numeric step and shows its prompt; the returned Continue lets keyword branches
    /// exit in one statement.
    /// </summary>
    private CommandResult HoiSo(Buoc buoc, string prompt)
    {
        _buoc = buoc;
        ExpectsNumericText = true;
        Prompt = prompt;
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Clicks during a numeric step are ignored instead of being added to the outline.
        if (_buoc != Buoc.ChoDiem) return CommandResult.Continue;

        _pts.Add(point);
        RubberBandFrom = point;
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input is treated as empty, and surrounding spaces are removed before both number
        // parsing and keyword matching.
        var chu = (text ?? "").Trim();

        // Each case either stores a value and returns to point entry, or prints a hint and stays
        // in the same step. Text therefore reaches the keyword checks below only while waiting for
        // points.
        switch (_buoc)
        {
            case Buoc.ChoDoDoc:
                // Zero is accepted as a flat roof, and negative slopes are rejected.
                if (!SoNhapVao.TryDouble(chu, out var doDoc) || doDoc < 0)
                {
                    ctx.Msg("Độ dốc mái là số phần trăm ≥ 0 (ví dụ 30 là dốc 30%).");
                    return CommandResult.Continue;
                }
                _doDoc = doDoc;
                ctx.Msg($"Độ dốc mái = {_doDoc:0.#}%.");
                HoiDiem();
                return CommandResult.Continue;
            case Buoc.ChoHuongDoc:
                // Any number is stored as typed, with no limit or wrapping; 450 stays 450 and -90
                // stays -90.
                if (!SoNhapVao.TryDouble(chu, out var huongDoc))
                {
                    ctx.Msg("Hướng dốc là góc (độ) của hướng nước chảy xuống,"
                          + " ngược chiều kim đồng hồ từ trục X.");
                    return CommandResult.Continue;
                }
                _huongDoc = huongDoc;
                ctx.Msg($"Hướng dốc = {_huongDoc:0.#}° (hướng nước chảy xuống).");
                HoiDiem();
                return CommandResult.Continue;
            case Buoc.ChoBeDay:
                // Thickness must be strictly positive, so 0 is rejected.
                if (!SoNhapVao.TryDouble(chu, out var beDay) || beDay <= 0)
                {
                    ctx.Msg("Chiều dày mái phải là số dương (mm).");
                    return CommandResult.Continue;
                }
                _beDay = beDay;
                ctx.Msg($"Chiều dày mái = {_beDay:0} mm.");
                HoiDiem();
                return CommandResult.Continue;
            case Buoc.ChoVuonRa:
                // Zero is allowed and means no overhang past the walls.
                if (!SoNhapVao.TryDouble(chu, out var vuonRa) || vuonRa < 0)
                {
                    ctx.Msg("Phần vươn ra là số mm ≥ 0; 0 là mái cắt phẳng theo mép tường.");
                    return CommandResult.Continue;
                }
                _vuonRa = vuonRa;
                ctx.Msg($"Mái vươn ra khỏi tường {_vuonRa:0} mm.");
                HoiDiem();
                return CommandResult.Continue;
            case Buoc.ChoCaoDoMaiDua:
                // Any value is accepted, including negative heights below the level.
                if (!SoNhapVao.TryDouble(chu, out var caoDo))
                {
                    ctx.Msg("Cao độ mái đua là số mm so với cốt tầng.");
                    return CommandResult.Continue;
                }
                _caoDoMaiDua = caoDo;
                ctx.Msg($"Cao độ mái đua = {_caoDoMaiDua:0} mm so với cốt tầng.");
                HoiDiem();
                return CommandResult.Continue;
        }

        // Keywords are matched case-insensitively, so "s" and "S" both open the slope step.
        if (chu.Equals("S", StringComparison.OrdinalIgnoreCase))
            return HoiSo(Buoc.ChoDoDoc, $"Độ dốc mái (%) <{_doDoc:0.#}>:");
        if (chu.Equals("A", StringComparison.OrdinalIgnoreCase))
            return HoiSo(Buoc.ChoHuongDoc,
                $"Hướng nước chảy xuống (độ, ngược chiều kim đồng hồ từ trục X) <{_huongDoc:0.#}>:");
        if (chu.Equals("T", StringComparison.OrdinalIgnoreCase))
            return HoiSo(Buoc.ChoBeDay, $"Chiều dày mái (mm) <{_beDay:0}>:");
        if (chu.Equals("O", StringComparison.OrdinalIgnoreCase))
            return HoiSo(Buoc.ChoVuonRa, $"Mái vươn ra khỏi tường (mm) <{_vuonRa:0}>:");
        if (chu.Equals("E", StringComparison.OrdinalIgnoreCase))
            return HoiSo(Buoc.ChoCaoDoMaiDua, $"Cao độ mái đua so với cốt tầng (mm) <{_caoDoMaiDua:0}>:");

        // Text that matches no keyword falls through to the base command's handling.
        return base.OnText(text ?? "", ctx);
    }

    /// <summary>
    /// Enter has two meanings: at a numeric step it keeps the current value, and at the point step
    /// it ends the outline.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter ở bước chờ một số giữ số đang hiện và quay về chờ điểm —
        // không kết thúc lệnh.
        if (_buoc != Buoc.ChoDiem)
        {
            HoiDiem();
            return CommandResult.Continue;
        }
        // Fewer than three points cannot enclose an area, so two clicks followed by Enter cancel
        // the command without creating a roof.
        if (_pts.Count < 3) return CommandResult.Cancelled;

        // The roof receives its own copy of the outline along with the current parameter values,
        // on the ROOF layer of the active level.
        ctx.AddNewWithUndo(new AecRoof
        {
            Boundary = _pts.ToList(),
            SlopePercent = _doDoc,
            SlopeDirectionDeg = _huongDoc,
            ThicknessMm = _beDay,
            OverhangMm = _vuonRa,
            EaveHeightMm = _caoDoMaiDua,
            LayerId = ctx.Document.GetOrCreateLayer("ROOF").Id,
            LevelId = ctx.Document.ActiveLevelId,
        }, "ROOF");

        return CommandResult.Completed;
    }
}
