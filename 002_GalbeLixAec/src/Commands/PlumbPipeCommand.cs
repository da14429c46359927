/*
 * Draws one plumbing pipe run as a small state machine that collects plan points plus keyword-set
 * options, then builds and adds an AecPipeRun when Enter is pressed. Start resets every option,
 * puts the document on the PLUMB layer and asks for points. OnText either answers the pending
 * question chosen by _buoc or, while waiting for points, treats the text as a keyword that opens
 * such a question. Each answered or skipped question returns to the point step through HoiDiem.
 * OnEnter at the point step needs two or more points; it derives the end invert, adds the pipe
 * with undo and reports its tally warnings.
 */
using System;
using System.Collections.Generic;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// <c>PLUMBPIPE</c> — vẽ một tuyến ống nước theo các điểm chỉ. Hệ, đường kính, vật liệu, cao độ đáy
/// và độ dốc được khai bằng chữ tắt trong lúc vẽ, có mặc định theo hệ.
/// </summary>
public sealed class PlumbPipeCommand : CadCommandBase
{
    /// <summary>
    /// Plan points of the run in click order; copied into the pipe's Path at the end, and fewer
    /// than two cancels the command.
    /// </summary>
    private readonly List<Vec2> _diem = new();
    /// <summary>
    /// Which question is pending; only ChoDiem accepts clicks and keywords, every other step waits
    /// for one typed value.
    /// </summary>
    private Buoc _buoc = Buoc.ChoDiem;

    // Cao độ đáy tính bằng mm.
    private PipeSystem _he = PipeSystem.ColdSupply;
    /// <summary>
    /// Diameter and material start at these values but are overwritten by DoiHe whenever the system
    /// changes.
    /// </summary>
    private double _duongKinh = 25;
    private PipeMaterial _vatLieu = PipeMaterial.Ppr;
    /// <summary>
    /// Start invert in mm relative to floor level; null means not declared, and negative values are
    /// accepted.
    /// </summary>
    private double? _dayDau;
    /// <summary>
    /// A typed end invert and a typed slope exclude each other: setting either one clears the
    /// other, so the end invert comes from just one source.
    /// </summary>
    private double? _dayCuoiNhap;
    private double? _docNhap;

    private string _ten = "";
    /// <summary>
    /// Label spacing in mm, passed to the pipe's LabelSpacingMm and shown as the default when L is
    /// used.
    /// </summary>
    private double _khoangNhan = 6000;

    public override string Name => "PLUMBPIPE";

    /// <summary>
    /// Every option is reset here, so a new run never inherits values typed during an earlier run
    /// of the command.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _diem.Clear();
        _buoc = Buoc.ChoDiem;
        _he = PipeSystem.ColdSupply;
        _duongKinh = 25;
        _vatLieu = PipeMaterial.Ppr;
        _dayDau = _dayCuoiNhap = _docNhap = null;
        _ten = "";
        _khoangNhan = 6000;
        RubberBandFrom = null;

        // New pipes are drawn on the PLUMB layer, and the same layer is assigned again to the pipe
        // itself when it is built.
        ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer("PLUMB").Id;
        ctx.Msg($"PLUMBPIPE — vẽ tuyến ống. Đang là {MoTa()}.");
        HoiDiem();
    }

    /// <summary>
    /// Builds a throwaway AecPipeRun only to reuse its system and material labels. The slope part
    /// prefers a typed slope, then a typed end invert, and notes a missing slope only for drain
    /// systems; a slope of 0.02 shows as 2.00%.
    /// </summary>
    private string MoTa()
    {
        var mau = new AecPipeRun { SystemKind = _he, Material = _vatLieu, DiameterMm = _duongKinh };
        var doc = _docNhap is { } docFixed ? $", dốc nhập {docFixed * 100:0.00}%"
                : _dayCuoiNhap is { } day ? $", đáy cuối {day:0}"
                : (mau.IsDrain ? ", chưa khai dốc" : "");
        var dayDau = _dayDau is { } f ? $"đáy đầu {f:0}" : "CHƯA khai cao độ đáy";
        return $"ống {mau.SystemLabel} {mau.MaterialLabel} D{_duongKinh:0}, {dayDau}{doc}";
    }

    /// <summary>
    /// Returns to the point step and turns off the free-text and numeric-text modes that the M and
    /// L keywords switch on.
    /// </summary>
    private void HoiDiem()
    {
        _buoc = Buoc.ChoDiem;
        ExpectsFreeText = false;
        ExpectsNumericText = false;
        // The keyword list is offered only before the first point; afterwards the prompt asks for
        // further points, although keywords are still accepted.
        Prompt = _diem.Count == 0
            ? "Chỉ điểm đầu tuyến hoặc [C=cấp lạnh/N=cấp nóng/T=thoát/TX=thoát xí/TR=thoát rửa/TM=thoát mưa/H=thông hơi/D=đường kính/V=vật liệu/B=cao đáy đầu/E=cao đáy cuối/I=độ dốc/M=tên tuyến/L=nhãn]:"
            : "Điểm tiếp (Enter kết thúc, cần ≥2 điểm):";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Clicks made while a value is pending are ignored, so a point cannot land in the middle
        // of a question.
        if (_buoc != Buoc.ChoDiem) return CommandResult.Continue;
        _diem.Add(point);
        // Rubber band starts from the last clicked point.
        RubberBandFrom = point;
        HoiDiem();
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input is treated as empty text.
        var raw = (text ?? "").Trim();

        switch (_buoc)
        {
            case Buoc.ChoDuongKinh:
                // Rejects text that is not a number and any value of zero or less, leaving the
                // step unchanged so the user can retype.
                if (!PlumbNumberParser.TryDouble(raw, out var d) || d <= 0)
                {
                    // Gợi danh mục THEO HỆ đang khai ngay trong lời từ chối. Bắt chọn trước rồi mới
                    // hỏi đường kính khiến người dùng phải lần lượt gọi C rồi D rồi lại C.
                    var thongDung = new AecPipeRun { SystemKind = _he }.IsDrain || _he == PipeSystem.Vent
                        ? AecPipeRun.CommonDrainDiametersMm : AecPipeRun.CommonSupplyDiametersMm;
                    // Only the first six diameters are listed, taken from the drain list for drain
                    // or vent systems and from the supply list otherwise.
                    ctx.Msg($"Đường kính là số mm dương. Thông dụng: {string.Join(", ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(thongDung, 6), x => $"D{x:0}"))}…");
                    return CommandResult.Continue;
                }
                _duongKinh = d;
                ctx.Msg($"Đường kính = D{d:0}.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoVatLieu:
                // Letters are compared case-insensitively; an unknown letter keeps the step so the
                // user can choose again.
                switch (raw.ToUpperInvariant())
                {
                    case "P": _vatLieu = PipeMaterial.Ppr; break;
                    case "U": _vatLieu = PipeMaterial.Upvc; break;
                    case "H": _vatLieu = PipeMaterial.Hdpe; break;
                    case "G": _vatLieu = PipeMaterial.CastIron; break;
                    case "T": _vatLieu = PipeMaterial.GalvanisedSteel; break;
                    case "K": _vatLieu = PipeMaterial.Other; break;
                    default:
                        ctx.Msg("Chọn một chữ trong [P/U/H/G/T/K].");
                        return CommandResult.Continue;
                }
                ctx.Msg($"Vật liệu = {new AecPipeRun { Material = _vatLieu }.MaterialLabel}.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoDayDau:
                // Âm là BÌNH THƯỜNG — ống thoát chạy dưới sàn. Chỉ từ chối chữ không phải số.
                if (!PlumbNumberParser.TryDouble(raw, out var dayDau))
                {
                    ctx.Msg("Cao độ đáy ống là số mm so với cốt sàn; số âm là bình thường (ống chạy dưới sàn).");
                    return CommandResult.Continue;
                }
                // No sign check is made, unlike diameter and slope.
                _dayDau = dayDau;
                ctx.Msg($"Cao độ đáy đầu tuyến = {dayDau:0} mm.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoDayCuoi:
                if (!PlumbNumberParser.TryDouble(raw, out var dayCuoi))
                {
                    ctx.Msg("Cao độ đáy ống là số mm so với cốt sàn; số âm là bình thường.");
                    return CommandResult.Continue;
                }
                _dayCuoiNhap = dayCuoi;
                _docNhap = null;
                ctx.Msg($"Cao độ đáy cuối tuyến = {dayCuoi:0} mm (bỏ độ dốc đã gõ, nếu có).");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoDoDoc:
                // Slope must parse as a positive fraction; 0.01, 1/100 and 1% all give 0.01,
                // reported as 1/100 (1.00%).
                if (!PlumbNumberParser.TrySlope(raw, out var doc) || doc <= 0)
                {
                    ctx.Msg("Độ dốc là số dương, gõ được ba lối: 0.01 hoặc 1/100 hoặc 1%.");
                    return CommandResult.Continue;
                }
                _docNhap = doc;
                _dayCuoiNhap = null;  // khai lại dốc thì đáy cuối phải suy lại từ chiều dài, không giữ số cũ
                ctx.Msg($"Độ dốc = 1/{1 / doc:0} ({doc * 100:0.00}%). " +
                        "Cao độ đáy cuối sẽ suy ra từ chiều dài lúc kết thúc tuyến.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoTen:
                // Empty text clears the name, so a generated name is used when the run is
                // finished.
                _ten = raw;
                ctx.Msg(raw.Length == 0 ? "Tên tuyến quay lại tự đặt." : $"Tên tuyến = {raw}.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoNhan:
                // NhanTuyenLenh.Doc reads the spacing through the given numeric parser; when it
                // returns false the step stays pending.
                if (!NhanTuyenLenh.Doc(raw,
                        x => (PlumbNumberParser.TryDouble(x, out var kc), kc), ctx,
                        out var kc)) return CommandResult.Continue;
                _khoangNhan = kc;
                HoiDiem();
                return CommandResult.Continue;
        }

        // Reached only at the point step, because every case of the step switch above returns.
        switch (raw.ToUpperInvariant())
        {
            case "C": return DoiHe(ctx, PipeSystem.ColdSupply);
            case "N": return DoiHe(ctx, PipeSystem.HotSupply);
            case "T": return DoiHe(ctx, PipeSystem.Drain);
            case "TX": return DoiHe(ctx, PipeSystem.SoilDrain);
            case "TR": return DoiHe(ctx, PipeSystem.WasteDrain);
            case "TM": return DoiHe(ctx, PipeSystem.StormDrain);
            case "H": return DoiHe(ctx, PipeSystem.Vent);
            case "D":
                _buoc = Buoc.ChoDuongKinh;
                Prompt = $"Đường kính ống (mm) <{_duongKinh:0}>:";
                return CommandResult.Continue;
            case "V":
                _buoc = Buoc.ChoVatLieu;
                Prompt = "Vật liệu ống [P=PP-R/U=uPVC/H=HDPE/G=gang/T=thép tráng kẽm/K=khác]:";
                return CommandResult.Continue;
            case "B":
                _buoc = Buoc.ChoDayDau;
                Prompt = $"Cao độ đáy ống tại đầu tuyến (mm so với cốt sàn) <{(_dayDau is { } b ? $"{b:0}" : "chưa khai")}>:";
                return CommandResult.Continue;
            case "E":
                _buoc = Buoc.ChoDayCuoi;
                // The end invert suggested in the prompt falls back to the start invert when no
                // end invert has been typed.
                var dayCuoiHienTai = _dayCuoiNhap ?? _dayDau;
                Prompt = $"Cao độ đáy ống tại cuối tuyến (mm so với cốt sàn) <{(dayCuoiHienTai is { } b2 ? $"{b2:0}" : "chưa khai")}>:";
                return CommandResult.Continue;
            case "I":
                _buoc = Buoc.ChoDoDoc;
                // The default shown is the minimum drain slope for the current diameter, written
                // as 1/x; it is only displayed and does not set _docNhap.
                Prompt = $"Độ dốc ống thoát (0.01 / 1/100 / 1%) <1/{1 / AecPipeRun.MinimumDrainSlope(_duongKinh):0}>:";
                return CommandResult.Continue;
            case "M":
                _buoc = Buoc.ChoTen;
                ExpectsFreeText = true;
                Prompt = "Tên tuyến ống (Enter = tự đặt):";
                return CommandResult.Continue;
            case "L":
                _buoc = Buoc.ChoNhan;
                ExpectsNumericText = true;
                Prompt = NhanTuyenLenh.PromptKhoangLap(_khoangNhan);
                return CommandResult.Continue;
            default:
                ctx.Msg($"PLUMBPIPE: không nhận \"{raw}\" ở bước này. Xem lại các chữ tắt trong ngoặc vuông.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Đổi hệ ống, lấy đường kính và vật liệu mặc định của hệ mới.
    /// </summary>
    private CommandResult DoiHe(CommandContext ctx, PipeSystem he)
    {
        // Changing the system discards any diameter or material typed earlier, so D and V must
        // come after C/N/T/TX/TR/TM/H to stick.
        _he = he;
        var (d, m) = PlumbShared.MacDinhCuaHe(he);
        _duongKinh = d;
        _vatLieu = m;
        ctx.Msg("Đổi sang " + MoTa() + ".");
        HoiDiem();
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_buoc != Buoc.ChoDiem)
        {
            // Enter đang là MẶC ĐỊNH của chính câu hỏi đó: đường kính để trống là nhận số cũ, tuyến
            // không tên là nhận tên tự đặt. Không được kết thúc cả lệnh chỉ vì bấm Enter ngược dòng.
            if (_buoc == Buoc.ChoTen) _ten = "";
            HoiDiem();
            return CommandResult.Continue;
        }
        // A single point triggers the message; with no points the command just cancels quietly.
        if (_diem.Count < 2)
        {
            if (_diem.Count > 0) ctx.Msg("PLUMBPIPE: tuyến ống cần ít nhất 2 điểm.");
            return CommandResult.Cancelled;
        }

        // Chưa khai đáy đầu mà đã khai dốc hoặc đáy cuối thì lấy đáy đầu bằng 0.
        var dayDau = _dayDau ?? (_docNhap is null && _dayCuoiNhap is null ? (double?)null : 0);

        // The points are copied into a new list so the pipe does not share _diem with the command.
        var pipe = new AecPipeRun
        {
            Path = new List<Vec2>(_diem),
            Name = _ten.Length > 0 ? _ten : PlumbShared.NextPipeName(ctx, _he),
            SystemKind = _he,
            DiameterMm = _duongKinh,
            Material = _vatLieu,
            DeclaredStartInvertMm = dayDau,
            StyleName = $"{new AecPipeRun { Material = _vatLieu }.MaterialLabel} D{_duongKinh:0}",
            LabelSpacingMm = _khoangNhan,
            LayerId = ctx.Document.GetOrCreateLayer("PLUMB").Id,
            LevelId = ctx.Document.ActiveLevelId,
        };
        // The end invert is set only after construction because the slope branch reads
        // pipe.PlanLengthMm from the Path; for example, a start of -300, slope 0.01 and plan
        // length 5000 give an end of -300 - 50 = -350.
        PlumbShared.ApMauHe(ctx.Document, pipe);

        // Đáy cuối: có dốc thì suy từ chiều dài tuyến, không thì lấy đáy cuối đã khai, không nữa thì bằng đáy đầu.
        pipe.DeclaredEndInvertMm = _docNhap is { } doc ? (dayDau ?? 0) - doc * pipe.PlanLengthMm
                                 : _dayCuoiNhap ?? dayDau;

        ctx.AddNewWithUndo(pipe, Name);

        // The run is tallied against all active entities; backfall is reported in preference to a
        // too-flat slope, so at most one warning appears.
        var v = pipe.Tally(System.Linq.Enumerable.ToList(ctx.Document.ActiveEntities));
        var canh = v.Backfall ? " — DỐC NGƯỢC, xem lại hai cao độ đáy."
                 : v.TooFlat ? $" — thoải hơn mức tối thiểu gợi ý 1/{1 / v.MinimumSlope:0} cho D{pipe.DiameterMm:0}."
                 : "";
        ctx.Msg($"PLUMBPIPE: {PlumbShared.Describe(pipe, v)}.{canh}"
              + CauCaoDo(pipe));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Câu báo cao độ đáy ở cuối thông điệp kết thúc tuyến.
    /// </summary>
    private static string CauCaoDo(AecPipeRun ong)
    {
        // A run without a declared invert is named explicitly, so its clash status reads as
        // unchecked rather than clear.
        if (!ong.InvertDeclared)
            return " CHƯA khai cao độ đáy — phép dò va chạm sẽ xếp tuyến này vào \"chưa dò được\", không phải \"sạch\". Gõ B lúc vẽ để khai.";
        return $" Đáy đầu {ong.DeclaredStartInvertMm.Value:0} mm so với cốt sàn tầng.";
    }

    /// <summary>
    /// Steps of the state machine; ChoDiem is the resting step and each of the others holds one
    /// pending typed value.
    /// </summary>
    private enum Buoc
    {
        ChoDiem, ChoDuongKinh, ChoVatLieu, ChoDayDau, ChoDayCuoi, ChoDoDoc, ChoTen, ChoNhan
    }
}
