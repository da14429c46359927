/*
 * Collects points for one wire run plus its route, conductor count, vertical length, conduit size,
 * invert, circuit and label spacing, then adds one AecWireRun on Enter. Start resets every setting
 * and takes the currently selected circuit as the run's circuit. OnPoint gathers points only while
 * _buoc is ChoDiem, and option letters typed then move _buoc to a value step. Each value step
 * checks its text, stores it in a field and calls HoiDiem to resume picking. OnEnter with at least
 * two points builds the run from those fields and ends the command.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

// Vẽ tuyến dây gắn mạch: tuyến mang mạch, số ruột, ống luồn, kiểu đi (trần/sàn/tường)
// và cao độ đáy. Mỗi lần gọi lệnh tạo một tuyến.
public sealed class ElecWireCommand : CadCommandBase
{
    public override string Name => "ELECWIRE";

    /// <summary>
    /// ChoDiem both accepts points and reads option letters; each other member is one pending
    /// prompt handled in the first switch of OnText.
    /// </summary>
    private enum Buoc
    {
        ChoDiem,
        ChoSoRuot,
        ChoDoanDung,
        ChoOng,
        ChoCaoDo,
        ChoMach,
        ChoNhan
    }

    /// <summary>
    /// Picked points in order; copied into the run's Path on Enter and cleared only by Start.
    /// </summary>
    private readonly List<Vec2> _diem = new();
    private Buoc _buoc;
    private WireRoute _loi;
    private int _soRuot = 2;
    private double _doanDung;
    private double _ong = 20;
    // Khoảng lặp nhãn dọc tuyến (mm).
    private double _khoangNhan = 6000;
    /// <summary>
    /// Null means no invert is declared; only the Z step sets a value.
    /// </summary>
    private double? _day;
    private string _tenMach = "";
    // Mã mạch gán cho tuyến; Guid.Empty = chưa gán.
    private Guid _machId;

    public override void Start(CommandContext ctx)
    {
        _diem.Clear();
        _buoc = Buoc.ChoDiem;
        _loi = WireRoute.Ceiling;
        // Mỗi lần gọi lệnh bắt đầu lại từ giá trị mặc định.
        _soRuot = 2;
        _doanDung = 0;
        _ong = 20;
        _day = null;
        _khoangNhan = 6000;

        // Stays null until the first point, after which OnPoint keeps it at the last picked point.
        RubberBandFrom = null;
        // Mạch đang chọn (nếu có) là mạch của tuyến.
        var mach = ElecShared.SelectedCircuit(ctx);
        // With no selection the run starts unassigned (Guid.Empty) and the circuit name stays
        // empty until M is used.
        _machId = mach?.Id ?? Guid.Empty;
        _tenMach = mach?.Name ?? "";
        ctx.Document.CurrentLayerId =
            ctx.Document.GetOrCreateLayer("ELEC").Id;
        ctx.Msg(mach == null
            ? "ELECWIRE — vẽ tuyến dây. Chưa chọn mạch nào; dùng M để gõ tên lộ."
            : $"ELECWIRE — vẽ tuyến cho mạch {mach.PlanLabel}, xuất tuyến tại {mach.Origin}.");
        HoiDiem();
    }

    /// <summary>
    /// Clears both text flags because value steps set one of them; the prompt lists the options
    /// only before the first point.
    /// </summary>
    private void HoiDiem()
    {
        _buoc = Buoc.ChoDiem;
        ExpectsFreeText = false;
        ExpectsNumericText = false;
        Prompt = _diem.Count == 0
            ? "Chỉ điểm đầu tuyến hoặc [T=đi trần/S=đi sàn/W=đi tường/N=số ruột/V=đoạn đứng/O=ống/Z=cao độ đáy/M=mạch/L=nhãn]:"
            : "Điểm tiếp (Enter kết thúc, cần ≥2 điểm):";
    }

    // Bước đang hỏi số.
    private void HoiSo(string prompt)
    {
        ExpectsNumericText = true;
        ExpectsFreeText = false;
        Prompt = prompt;
    }

    /// <summary>
    /// Points typed during a value prompt are ignored; each accepted point becomes the rubber band
    /// start for the next one.
    /// </summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_buoc != Buoc.ChoDiem) return CommandResult.Continue;

        _diem.Add(point);
        RubberBandFrom = point;
        HoiDiem();
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();

        // Every non-point step is handled here and returns, so the letter switch below runs only
        // while picking points.
        switch (_buoc)
        {
            case Buoc.ChoSoRuot:
                // Non-integers and counts below 1 keep the prompt open.
                if (!ElecNumberParser.TryInt(trimmed, out int n) || n < 1)
                {
                    ctx.Msg("Số ruột là số nguyên ≥ 1. Chiếu sáng thường 2, ổ cắm có tiếp địa là 3.");
                    return CommandResult.Continue;
                }
                _soRuot = n;
                ctx.Msg($"Số ruột = {n}.");
                HoiDiem();
                return CommandResult.Continue;

            // Zero is valid for both vertical length and conduit diameter; only negatives and
            // unparsable text are refused.
            case Buoc.ChoDoanDung:
                if (!ElecNumberParser.TryDouble(trimmed, out double doan) || doan < 0)
                {
                    ctx.Msg("Đoạn đứng là số mm không âm — tổng chiều dài thả xuống hoặc kéo lên.");
                    return CommandResult.Continue;
                }
                _doanDung = doan;
                ctx.Msg($"Đoạn đứng = {doan:0} mm.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoOng:
                if (!ElecNumberParser.TryDouble(trimmed, out double v) || v < 0)
                {
                    ctx.Msg("Đường kính ống là số mm không âm; 0 = không luồn ống.");
                    return CommandResult.Continue;
                }
                _ong = v;
                ctx.Msg($"Ống luồn = {v:0} mm.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoCaoDo:
                // There is no range check: any parsable value is stored, including negatives for
                // runs inside the slab.
                if (!ElecNumberParser.TryDouble(trimmed, out double day))
                {
                    ctx.Msg("Cao độ đáy tuyến là số mm so với cốt sàn tầng; số âm là bình thường (tuyến đi trong sàn).");
                    return CommandResult.Continue;
                }
                _day = day;
                ctx.Msg($"Cao độ đáy tuyến = {day:0} mm so với cốt sàn tầng.");
                HoiDiem();
                return CommandResult.Continue;

            // Empty text clears the assignment; an unknown name keeps the previous circuit and
            // leaves the prompt open.
            case Buoc.ChoMach:
                if (trimmed.Length == 0)
                {
                    _machId = Guid.Empty;
                    _tenMach = "";
                    ctx.Msg("Tuyến sẽ chưa thuộc mạch nào.");
                    HoiDiem();
                    return CommandResult.Continue;
                }
                var miem = ElecShared.FindByName(ctx, trimmed);
                if (miem == null)
                {
                    ctx.Msg($"Không có mạch tên \"{trimmed}\". Chạy ELECCIRCUIT để tạo lộ trước.");
                    return CommandResult.Continue;
                }
                _machId = miem.Id;
                _tenMach = miem.Name;
                ctx.Msg($"Tuyến thuộc mạch {miem.PlanLabel}.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoNhan:
            {
                // NhanTuyenLenh.Doc reads the spacing using this command's number parser; when it
                // returns false the step stays open and _khoangNhan is unchanged.
                if (!NhanTuyenLenh.Doc(trimmed, x =>
                {
                    bool ok = ElecNumberParser.TryDouble(x, out var giaTri);
                    return (ok, giaTri);
                }, ctx, out double khoang)) return CommandResult.Continue;
                _khoangNhan = khoang;
                HoiDiem();
                return CommandResult.Continue;
            }
        }

        // Letters match case-insensitively; T, S and W switch the route at once without opening a
        // prompt.
        switch (trimmed.ToUpperInvariant())
        {
            case "T": return DoiLoi(ctx, WireRoute.Ceiling);
            case "S": return DoiLoi(ctx, WireRoute.Floor);
            case "W": return DoiLoi(ctx, WireRoute.Wall);
            case "N":
                _buoc = Buoc.ChoSoRuot;
                HoiSo($"Số ruột dây <{_soRuot}>:");
                return CommandResult.Continue;
            case "V":
                _buoc = Buoc.ChoDoanDung;
                HoiSo($"Tổng đoạn đứng của tuyến (mm) <{_doanDung:0}>:");
                return CommandResult.Continue;
            case "O":
                _buoc = Buoc.ChoOng;
                HoiSo($"Đường kính ống luồn (mm, 0 = không ống) <{_ong:0}>:");
                return CommandResult.Continue;
            case "Z":
                _buoc = Buoc.ChoCaoDo;
                // The prompt shows the declared invert, or a not-declared note while _day is null.
                HoiSo($"Cao độ đáy tuyến (mm so với cốt sàn tầng) <{(_day is { } k ? $"{k:0}" : "chưa khai")}>:");
                return CommandResult.Continue;
            // The circuit name is free text, so this step sets ExpectsFreeText instead of using
            // HoiSo.
            case "M":
                _buoc = Buoc.ChoMach;
                ExpectsFreeText = true;
                Prompt = "Tên mạch của tuyến (Enter = chưa gán):";
                return CommandResult.Continue;
            case "L":
                _buoc = Buoc.ChoNhan;
                HoiSo(NhanTuyenLenh.PromptKhoangLap(_khoangNhan));
                return CommandResult.Continue;
            default:
                ctx.Msg($"ELECWIRE: không nhận \"{trimmed}\" ở bước này. Xem lại các chữ tắt trong ngoặc vuông.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// The temporary run exists only to read the route's label for the message and is never added
    /// to the document.
    /// </summary>
    private CommandResult DoiLoi(CommandContext ctx, WireRoute loi)
    {
        _loi = loi;
        var probe = new AecWireRun { Route = loi };
        ctx.Msg($"Tuyến {probe.RouteLabel}.");
        HoiDiem();
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // At a value step, Enter returns to picking points without changing the value. At the
        // circuit prompt Enter leaves the run unassigned, as the prompt says.
        if (_buoc == Buoc.ChoMach) return OnText("", ctx);
        if (_buoc != Buoc.ChoDiem)
        {
            // Enter ở bước hỏi số = dùng giá trị đang hiển thị trong ngoặc vuông.
            HoiDiem();
            return CommandResult.Continue;
        }
        // With no points Enter cancels silently; with one point it warns, then cancels and drops
        // that point.
        if (_diem.Count < 2)
        {
            if (_diem.Count > 0) ctx.Msg("ELECWIRE: tuyến dây cần ít nhất 2 điểm.");
            return CommandResult.Cancelled;
        }

        // ToList gives the run its own list of points. StyleName joins the conductor count with a
        // fixed word, so 3 conductors give 3×dây.
        var run = new AecWireRun
        {
            Path = _diem.ToList(),
            CircuitId = _machId,
            Route = _loi,
            ConductorCount = _soRuot,
            ConduitDiameterMm = _ong,
            VerticalRunMm = _doanDung,
            // Một giá trị Z dùng cho cả đầu và cuối tuyến.
            DeclaredStartInvertMm = _day,
            DeclaredEndInvertMm = _day,
            StyleName = $"{_soRuot}×dây",
            LabelSpacingMm = _khoangNhan,
            LayerId = ctx.Document.GetOrCreateLayer("ELEC").Id,
            LevelId = ctx.Document.ActiveLevelId
        };

        ctx.AddNewWithUndo(run, Name);

        // Lengths are reported in metres: a TotalRunLengthMm of 12500 prints as 12.50 m.
        ctx.Msg($"ELECWIRE: tuyến {run.RouteLabel} dài {run.TotalRunLengthMm / 1000.0:0.00} m, " +
                $"{run.ConductorCount} ruột → {run.ConductorLengthMm / 1000.0:0.00} m dây" +
                (run.IsOrphan ? ", CHƯA thuộc mạch nào." : $", mạch {_tenMach}.") +
                CauCaoDo(run));
        return CommandResult.Completed; // một tuyến mỗi lần
    }

    // Câu báo cao độ đáy; tuyến chưa khai cao độ bị phép dò va chạm xếp vào "chưa dò được".
    private static string CauCaoDo(AecWireRun tuyen) =>
        tuyen.InvertDeclared
            ? $" Đáy tuyến {tuyen.DeclaredStartInvertMm!.Value:0} mm so với cốt sàn tầng."
            : " CHƯA khai cao độ đáy — phép dò va chạm sẽ xếp tuyến này vào \"chưa dò được\", " +
              "không phải \"sạch\". Gõ Z lúc vẽ để khai.";
}
