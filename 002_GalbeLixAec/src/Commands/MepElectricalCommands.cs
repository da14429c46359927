/*
 * Registers the electrical commands and selection kinds, and supplies shared helpers for number
 * parsing, circuit lookup, naming and report text. It also implements ELECDEV, which places
 * devices interactively. ElecDeviceCommand keeps one template device whose settings are copied
 * into a new device at each clicked point. Typed letters either switch the device kind or open a
 * sub-step; the sub-step reads one value and then always returns to waiting for points. Start must
 * run before points or text arrive, because it resets the counters, the template and the default
 * circuit for that run.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using System.Globalization;
using System.Linq;

namespace GalbeLix.Aec.Commands;

/// <summary>Đăng ký và vỏ dùng chung cho hệ lỗ trình mạch + phủ chọn của thiết bị điện.</summary>
public static class MepElectricalCommands
{
    /// <summary>
    /// Start makes this the current layer, and OnPoint puts every placed device on it.
    /// </summary>
    internal const string LayerName = "ELEC";

    public static void Register(CommandEngine engine)
    {
        AecElectricalReferences.Register();

        // Phủ chọn & SELECTSIMILAR cho thiết bị điện.
        EntityKindRegistry.Register("ELECDEV", "Thiết bị điện", e => e is AecElectricalDevice);
        EntityKindRegistry.Register("CIRCUIT", "Mạch điện", e => e is AecElectricalCircuit);
        EntityKindRegistry.Register("WIRE", "Tuyến dây", e => e is AecWireRun);

        // Every alias maps to the same factory lambda, which builds a new command object, so
        // per-run fields start fresh on each invocation.
        engine.RegisterMany(["ELECDEV", "ELECDEVICE", "EDEV"], () => new ElecDeviceCommand());
        engine.RegisterMany(["ELECCIRCUIT", "ECIR"], () => new ElecCircuitCommand());
        engine.RegisterMany(["ELECWIRE", "EWIRE"], () => new ElecWireCommand());
        engine.Register("ELECASSIGN", () => new ElecAssignCommand());
        engine.Register("ELECLIST", () => new ElecListCommand());
        engine.Register("ELECCHECK", () => new ElecCheckCommand());

        CableTrayCommands.Register(engine);
    }
}

// Helpers dùng chung ---------------------------------------------------------

internal static class ElecNumberParser
{
    /// <summary>Đọc số theo văn hoá CÓ CẢ dấu "," lẫn "." làm phần thập phân.</summary>
    public static bool TryDouble(string? text, out double value)
    {
        // A null input becomes an empty string, which none of the parses accept, so the method
        // returns false.
        string t = (text ?? "").Trim();
        // Attempts run in order: invariant culture, then the current culture, then the text with
        // commas turned into dots. NumberStyles.Float allows no group separators, so in a
        // dot-decimal culture "2,5" fails the first two attempts and the third reads it as 2.5.
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
            || double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    public static bool TryInt(string? text, out int value)
    {
        // The output is zero whenever parsing fails.
        value = 0;
        if (!TryDouble(text, out double d)) return false;
        // Math.Round defaults to rounding half to even, so "2.5" gives 2 and "3.5" gives 4.
        value = (int)System.Math.Round(d);
        return true;
    }
}

internal static class ElecShared
{
    /// <summary>
    /// Builds a new list from active entities on every call, so callers see the current drawing
    /// each time.
    /// </summary>
    public static System.Collections.Generic.List<AecElectricalCircuit> Circuits(CommandContext ctx) =>
        ctx.Document.ActiveEntities.OfType<AecElectricalCircuit>().ToList();

    public static AecElectricalCircuit? FindByName(CommandContext ctx, string? ten)
    {
        string t = (ten ?? "").Trim();
        // A blank name never matches, even if some circuit has an empty name.
        if (t.Length == 0) return null;
        // The comparison ignores case and trims only the query, and the first match in document
        // order wins.
        return Circuits(ctx).FirstOrDefault(c => string.Equals(c.Name, t, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Mạch đang chọn (đúng một cái) hoặc null — dùng làm câu trả lời sẵn khi đặt thiết bị.</summary>
    public static AecElectricalCircuit? SelectedCircuit(CommandContext ctx)
    {
        var chon = ctx.Document.SelectedEntities().OfType<AecElectricalCircuit>().ToList();
        // Zero or several selected circuits both give null.
        return chon.Count == 1 ? chon[0] : null;
    }

    public static string NextCircuitName(CommandContext ctx)
    {
        // The set ignores case, so an existing "l1" blocks "L1".
        var dung = new System.Collections.Generic.HashSet<string>(Circuits(ctx).Select(c => c.Name),
            System.StringComparer.OrdinalIgnoreCase);
        // Tries L1, L2 and so on, returning the first name the set did not already hold. With
        // circuits "l1" and "L3", the result is "L2". The set is finite, so the loop always ends.
        for (int i = 1; ; i++)
        {
            string ten = $"L{i}";
            if (dung.Add(ten)) return ten;
        }
    }

    /// <summary>
    /// These are the prefixes for auto tags; any kind not listed gets "TB".
    /// </summary>
    public static string TagPrefix(ElectricalDeviceKind kind) => kind switch
    {
        ElectricalDeviceKind.Outlet => "O",
        ElectricalDeviceKind.Switch => "CT",
        ElectricalDeviceKind.Light => "Đ",
        ElectricalDeviceKind.Fan => "Q",
        ElectricalDeviceKind.AirConditioner => "ĐH",
        _ => "TB"
    };

    /// <summary>Khối thông số dùng lặp lại trong ELECCIRCUIT / ELECCHECK.</summary>
    public static string Describe(AecElectricalCircuit c, ElectricalCircuitTally s)
    {
        // Any phase count of 3 or more is reported as three-phase; everything else is reported as
        // single-phase.
        string pha = c.Phases >= 3 ? "3 pha" : "1 pha";
        return $"{c.PlanLabel} — {pha} {c.VoltageV:0} V, {s.DeviceCount} thiết bị, " +
               $"{s.DesignLoadW:0} W / {s.DesignApparentPowerVa:0} VA, cosφ {s.PowerFactor:0.00}, " +
               $"I={s.CurrentA:0.0} A / aptomat {c.BreakerRatingA:0} A";
    }

    public static string DescribeWiring(AecElectricalCircuit c, ElectricalCircuitTally s)
    {
        // Without a route, no length or voltage-drop figures exist, so only the chosen conductor
        // size is shown.
        if (!s.HasRoute)
            return $"chưa vẽ tuyến dây — chưa soát được rớt áp (dây đang chọn {c.ConductorSizeMm2:0.0} mm²)";
        // Route and conductor lengths are stored in millimetres and divided by 1000 to show
        // metres.
        return $"tuyến {s.RouteLengthMm / 1000.0:0.0} m, dây {c.ConductorSizeMm2:0.0} mm², " +
               $"rớt áp {s.VoltageDropVolt:0.00} V ({s.VoltageDropPercent:0.00}%), " +
               $"đề nghị ≥{s.RequiredConductorMm2:0.0} mm², dây phải mua {s.ConductorLengthMm / 1000.0:0.0} m";
    }
}

/// <summary>ELECDEV [điểm] — đặt thiết bị điện. Một lệnh bày cả lưới ổ cắm: bấm ELECDEV một lần rồi bấm
/// nhiều điểm, mỗi điểm một cái, nhãn tự tăng (O1, O2, O3…).</summary>
public sealed class ElecDeviceCommand : CadCommandBase
{
    public override string Name => "ELECDEV";

    /// <summary>
    /// Only ChoDiem places devices; every other step waits for one typed value.
    /// </summary>
    private enum Buoc { ChoDiem, ChoCongSuat, ChoCaoDo, ChoSoLuong, ChoNhan, ChoMach }
    private Buoc _buoc = Buoc.ChoDiem;

    /// <summary>Thiết bị được vẽ tiếp THEO BỘ tất cả tham số hiện tại (không chỉ loại).</summary>
    private readonly AecElectricalDevice _mau = new();
    private string _nhanGoTay = "";           // nếu người dùng vừa nhập nhãn, dùng nhãn đó cho cái kế tiếp
    /// <summary>
    /// The counter goes up on every placement, even when a typed tag is used, so auto numbers skip.
    /// After O1 and a typed tag, the next auto tag is O3.
    /// </summary>
    private int _dem = 1;
    /// <summary>
    /// Counts devices placed in this run; OnEnter uses it to choose Cancelled or Completed.
    /// </summary>
    private int _daDat;
    private System.Guid _machId = System.Guid.Empty;  // mạch được gán, rỗng = chưa gán
    private string _tenMach = "";

    public override void Start(CommandContext ctx)
    {
        _buoc = Buoc.ChoDiem;
        _dem = 1;
        _daDat = 0;
        _nhanGoTay = "";
        // Each run restarts the template as an outlet, whatever was used in the last run.
        _mau.ApplyKindDefaults(ElectricalDeviceKind.Outlet);

        // A single preselected circuit becomes the default assignment for every device in this
        // run.
        var chon = ElecShared.SelectedCircuit(ctx);
        if (chon is not null) { _machId = chon.Id; _tenMach = chon.Name; }
        else { _machId = System.Guid.Empty; _tenMach = ""; }

        ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer(MepElectricalCommands.LayerName).Id;
        ctx.Msg($"ELECDEV — đặt thiết bị điện. Đang là {MoTaMau()}.");
        HoiDiem();
    }

    private string MoTaMau()
        => $"{_mau.KindLabel} {_mau.PowerW:0} W (cosφ {_mau.PowerFactor:0.00}), cao {_mau.MountLabel}" +
           (_mau.Quantity > 1 ? $", {_mau.Quantity} cái" : "") +
           (_machId == System.Guid.Empty ? ", chưa gán mạch" : $", mạch {_tenMach}");

    private void HoiDiem()
    {
        _buoc = Buoc.ChoDiem;
        // Only the tag and circuit sub-steps turn free text on, and returning here turns it off
        // again.
        ExpectsFreeText = false;
        Prompt = "Chỉ vị trí thiết bị hoặc [O=ổ cắm/C=công tắc/D=đèn/Q=quạt/M=điều hoà/X=khác/" +
                 "W=công suất/H=cao lắp/N=số lượng/T=nhãn/G=gán mạch]:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Points are ignored while a sub-step is waiting for text.
        if (_buoc != Buoc.ChoDiem) return CommandResult.Continue;

        // The tag is the typed tag if there is one; otherwise it is the prefix plus the counter. A
        // light placed with the counter at 4 gets "Đ4".
        var d = new AecElectricalDevice
        {
            Position = point,
            Kind = _mau.Kind,
            PowerW = _mau.PowerW,
            PowerFactor = _mau.PowerFactor,
            Phases = _mau.Phases,
            Quantity = _mau.Quantity,
            MountHeightMm = _mau.MountHeightMm,
            MountReference = _mau.MountReference,
            StyleName = _mau.StyleName,
            SymbolSizeMm = _mau.SymbolSizeMm,
            CircuitId = _machId,
            Tag = _nhanGoTay.Length > 0 ? _nhanGoTay : $"{ElecShared.TagPrefix(_mau.Kind)}{_dem}",
            LayerId = ctx.Document.GetOrCreateLayer(MepElectricalCommands.LayerName).Id,
            LevelId = ctx.Document.ActiveLevelId
        };
        // A typed tag applies to one device only, after which numbering resumes.
        _nhanGoTay = "";
        _dem++;
        _daDat++;
        ctx.AddNewWithUndo(d, Name);
        ctx.Msg($"ELECDEV: {d.KindLabel} {d.Tag} — {d.ConnectedLoadW:0} W, cao {d.MountLabel}" +
                (d.IsOrphan ? ", CHƯA gán mạch." : $", mạch {_tenMach}."));
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty.
        string t = (text ?? "").Trim();
        // Each sub-step case returns, so the letter switch below runs only in the point step.
        switch (_buoc)
        {
            case Buoc.ChoCongSuat:
                // Invalid or negative input keeps the same step, so the user can type again.
                if (!ElecNumberParser.TryDouble(t, out double w) || w < 0)
                {
                    ctx.Msg("Công suất là số W không âm. Ví dụ: 300, hoặc 0 cho thiết bị chỉ đóng cắt.");
                    return CommandResult.Continue;
                }
                _mau.PowerW = w;
                ctx.Msg($"Công suất = {w:0} W.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoCaoDo:
                if (!ElecNumberParser.TryDouble(t, out double cao) || cao < 0)
                {
                    ctx.Msg("Cao độ lắp là số mm không âm. Ổ cắm 300, công tắc 1200 theo nếp hồ sơ.");
                    return CommandResult.Continue;
                }
                _mau.MountHeightMm = cao;
                ctx.Msg($"Cao độ lắp = {_mau.MountLabel}.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoSoLuong:
                // TryInt rounds first, so "1.4" is accepted as 1 and "0.4" is rejected as 0.
                if (!ElecNumberParser.TryInt(t, out int sl) || sl < 1) { ctx.Msg("Số lượng là số nguyên ≥ 1 (ổ cắm đôi = 2)."); return CommandResult.Continue; }
                _mau.Quantity = sl;
                ctx.Msg($"Số lượng mỗi vị trí = {sl}.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoNhan:
                // An empty tag clears any pending typed tag.
                _nhanGoTay = t;
                ctx.Msg(t.Length == 0 ? "Nhãn quay lại tự đánh số." : $"Nhãn cái kế tiếp = {t}.");
                HoiDiem();
                return CommandResult.Continue;

            case Buoc.ChoMach:
            {
                // Empty input clears the circuit assignment for the devices placed next.
                if (t.Length == 0) { _machId = System.Guid.Empty; _tenMach = ""; ctx.Msg("Thiết bị đặt tiếp sẽ CHƯA gán mạch."); HoiDiem(); return CommandResult.Continue; }
                var m = ElecShared.FindByName(ctx, t);
                if (m is null)
                {
                    // Lists the non-blank circuit names and stays in this step, so the user can
                    // retype.
                    var sansang = ElecShared.Circuits(ctx).Select(c => c.Name).Where(x => x.Length > 0).ToList();
                    ctx.Msg($"Không có mạch tên \"{t}\"." + (sansang.Count == 0
                        ? " Bản vẽ chưa có mạch nào — chạy ELECCIRCUIT trước."
                        : $" Đang có: {string.Join(", ", sansang)}."));
                    return CommandResult.Continue;
                }
                _machId = m.Id;
                _tenMach = m.Name;
                ctx.Msg($"Gán vào mạch {m.PlanLabel}.");
                HoiDiem();
                return CommandResult.Continue;
            }
        }

        // Letters are matched without regard to case.
        switch (t.ToUpperInvariant())
        {
            case "O": return DoiLoai(ctx, ElectricalDeviceKind.Outlet);
            case "C": return DoiLoai(ctx, ElectricalDeviceKind.Switch);
            case "D": return DoiLoai(ctx, ElectricalDeviceKind.Light);
            case "Q": return DoiLoai(ctx, ElectricalDeviceKind.Fan);
            case "M": return DoiLoai(ctx, ElectricalDeviceKind.AirConditioner);
            case "X": return DoiLoai(ctx, ElectricalDeviceKind.Other);
            case "W": _buoc = Buoc.ChoCongSuat; Prompt = $"Công suất một cái (W) <{_mau.PowerW:0}>:"; return CommandResult.Continue;
            case "H": _buoc = Buoc.ChoCaoDo;
                // The prompt wording depends on whether the height is measured up from the floor
                // or down from the ceiling.
                Prompt = _mau.MountReference == ElectricalMountReference.Floor
                    ? $"Cao độ lắp tính từ sàn (mm) <{_mau.MountHeightMm:0}>:"
                    : $"Khoảng cách hạ xuống khỏi trần (mm) <{_mau.MountHeightMm:0}>:";
                return CommandResult.Continue;
            case "N": _buoc = Buoc.ChoSoLuong; Prompt = $"Số cái tại mỗi vị trí <{_mau.Quantity}>:"; return CommandResult.Continue;
            case "T": _buoc = Buoc.ChoNhan; ExpectsFreeText = true; Prompt = "Nhãn cho cái kế tiếp (Enter = tự đánh số):"; return CommandResult.Continue;
            case "G": _buoc = Buoc.ChoMach; ExpectsFreeText = true; Prompt = "Tên mạch để gán (Enter = chưa gán):"; return CommandResult.Continue;
            default: ctx.Msg($"ELECDEV: không nhận \"{text}\" ở bước này. Xem lại các chữ tắt trong ngoặc vuông."); return CommandResult.Continue;
        }
    }

    private CommandResult DoiLoai(CommandContext ctx, ElectricalDeviceKind kind)
    {
        // Changing kind resets the template, and the counter restarts at 1, so tags for the new
        // kind begin from 1 again.
        _mau.ApplyKindDefaults(kind);
        _dem = 1;
        ctx.Msg("Đổi sang " + MoTaMau() + ".");
        HoiDiem();
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter in a sub-step keeps the old value, except that the pending tag and the circuit
        // assignment are cleared. It then returns to the point step.
        if (_buoc != Buoc.ChoDiem)
        {
            if (_buoc == Buoc.ChoNhan) _nhanGoTay = "";
            if (_buoc == Buoc.ChoMach) { _machId = System.Guid.Empty; _tenMach = ""; }
            HoiDiem();
            return CommandResult.Continue;
        }
        // Ending with nothing placed reports Cancelled; otherwise the command reports Completed.
        if (_daDat == 0) { ctx.Msg("ELECDEV: chưa đặt thiết bị nào."); return CommandResult.Cancelled; }
        ctx.Msg($"ELECDEV: đặt {_daDat} thiết bị.");
        return CommandResult.Completed;
    }
}
