/*
 * Reads foundation sizes from typed text and provides three commands: placing isolated or strip
 * footings, editing the selected footings, and listing footings with concrete quantities.
 * FoundationParamParser turns strings such as "1200x1500" or "1400x1600 H400 C-1800 MB25" into
 * values. FootingCommand uses only the size form, and FootingEditCommand uses the full form, where
 * a missing field means "leave unchanged". FootingCommand keeps its size, elevation and grade
 * across runs and passes them to a new AecFoundation in Dat. The edit and list commands work on
 * the document's selected foundations; the list falls back to every active foundation when nothing
 * is selected.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>Đọc kích thước móng từ chuỗi ("800", "800x1000", tham số hoá).</summary>
internal static class FoundationParamParser
{
    /// <summary>
    /// Separators accepted between width and length: x, X, * and ×.
    /// </summary>
    private static readonly char[] TachSo = ['x', 'X', '*', '×'];

    /// <summary>Kích thước đáy móng đơn: một số là móng vuông, hai số là rộng×dài.</summary>
    public static bool TryParseSize(string? text, out double rong, out double dai)
    {
        rong = dai = 0;
        var phan = (text ?? "").Split(TachSo, StringSplitOptions.RemoveEmptyEntries);
        if (phan.Length == 0) return false;
        // The first part must be a number of at least 1, otherwise the whole parse fails.
        if (!SlabParamParser.TryDouble(phan[0], out rong) || rong < 1) return false;
        if (phan.Length == 1) { dai = rong; return true; } // vuông
        // A bad or too small second number falls back to a square rather than failing: "1200x0"
        // gives 1200×1200. Parts after the second are ignored.
        if (!SlabParamParser.TryDouble(phan[1], out dai) || dai < 1) dai = rong;
        return true;
    }

    /// <summary>
    /// Each token from SlabParamParser.TachPhan is read on its own, and a later token overrides an
    /// earlier one for the same field. Outputs left null mean "not given".
    /// </summary>
    public static bool TryParse(string? text,
        out double? rong, out double? dai, out double? cao, out double? cotDay, out string? mac)
    {
        rong = dai = cao = cotDay = null;
        mac = null;
        foreach (var phan in SlabParamParser.TachPhan(text))
        {
            var p = phan.Trim();
            if (p.Length == 0) continue;
            // Any token of two or more characters that starts with M becomes the grade with the M
            // removed: "MB25" gives "B25". This check runs before the letter prefixes, so such a
            // token never reaches size parsing.
            if (p.Length > 1 && (p[0] == 'M' || p[0] == 'm')) { mac = p[1..]; continue; }
            var chu = char.ToUpperInvariant(p[0]);
            // A prefixed token whose remainder is not a number is skipped entirely and is not
            // retried as a size.
            if (p.Length > 1 && chu is 'B' or 'C' or 'H' or 'L')
            {
                if (!SlabParamParser.TryDouble(p[1..], out var soTri)) continue;
                switch (chu)
                {
                    // C accepts any value, including negatives for buried bases. H, B and L values
                    // below 1 are silently ignored.
                    case 'C': cotDay = soTri; break;
                    case 'H' when soTri >= 1: cao = soTri; break;
                    case 'B' when soTri >= 1: rong = soTri; break;
                    case 'L' when soTri >= 1: dai = soTri; break;
                }
                continue;
            }
            // A bare size sets both width and length ("1400" gives 1400×1400), overriding any
            // earlier B or L token.
            if (TryParseSize(p, out var r, out var d)) { rong = r; dai = d; }
        }
        // Succeeds if any field was recognised, so "H400" alone is enough. Text with nothing
        // recognised returns false.
        return rong != null || dai != null || cao != null || cotDay != null || mac != null;
    }
}

/// <summary>
/// FOOTING — móng; tương tự Revit Structural Foundation.
/// Móng đơn (một cú bấm là đặt xong một đế); móng băng chỉ các điểm tim rồi Enter.
/// </summary>
public sealed class FootingCommand : CadCommandBase
{
    private enum Buoc { ChoDiem, ChoKichThuoc, ChoChieuCao, ChoCaoDoDay, ChoMac }
    private readonly List<Vec2> _tim = [];
    private Buoc _buoc = Buoc.ChoDiem;

    /// <summary>
    /// Default size and height in mm. A negative _cotDay is a base below the ±0.00 datum. Start
    /// does not reset these values.
    /// </summary>
    private double _rong = 1200, _dai = 1200, _cao = 350, _cotDay = -1500;
    private string _mac = "M250";
    private FoundationKind _loai = FoundationKind.Isolated;

    public override string Name => "FOOTING";

    public override void Start(CommandContext ctx)
    {
        _tim.Clear();
        _buoc = Buoc.ChoDiem;
        // The footing kind, unlike the dimensions, returns to isolated on every run.
        _loai = FoundationKind.Isolated;
        RubberBandFrom = null;
        ctx.Document.CurrentLayerId = ctx.Document.GetOrCreateLayer("FOOTING").Id;
        // The format +0;-0;0 always shows a sign: -1500 prints as "-1500", 0 as "0", 300 as
        // "+300".
        ctx.Msg($"FOOTING — móng. Đáy {_rong:0}×{_dai:0}, cao {_cao:0}, "
            + $"đáy móng {_cotDay:+0;-0;0} so với cốt ±0.00, bê tông {_mac}.");
        HoiDiem();
    }

    private void HoiDiem()
    {
        _buoc = Buoc.ChoDiem;
        // The prompt offers D in strip mode and B in isolated mode, but OnText accepts both
        // letters in either mode.
        Prompt = _loai == FoundationKind.Strip
            ? "Chỉ điểm tim móng băng (Enter kết thúc, cần ≥2) hoặc [D=móng đơn/K=bề rộng/H=chiều cao/C=cao độ đáy/M=mác]:"
            : "Chỉ tim móng đơn hoặc [B=móng băng/K=kích thước đáy/H=chiều cao/C=cao độ đáy/M=mác]:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_buoc != Buoc.ChoDiem) return CommandResult.Continue;
        // In isolated mode each click creates one footing and ends the command with Completed.
        if (_loai == FoundationKind.Isolated) return Dat(ctx, [point]); // một cú bấm, một đế
        _tim.Add(point);
        RubberBandFrom = point;
        Prompt = "Điểm tim tiếp theo (Enter kết thúc):";
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string? text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        switch (_buoc)
        {
            case Buoc.ChoKichThuoc:
                // Strip mode uses the same parser, so typing "600" sets both width and length.
                if (!FoundationParamParser.TryParseSize(t, out var r, out var d))
                    ctx.Msg($"Kích thước đáy là số ≥ {1} mm, ví dụ 1200 (vuông) hoặc 1200x1500.");
                else { _rong = r; _dai = d; ctx.Msg($"Đáy móng = {_rong:0}×{_dai:0} mm."); HoiDiem(); }
                return CommandResult.Continue;
            case Buoc.ChoChieuCao:
                if (!SlabParamParser.TryDouble(t, out var cao) || cao < 1)
                    ctx.Msg($"Chiều cao móng phải là số ≥ {1} mm.");
                else { _cao = cao; ctx.Msg($"Chiều cao móng = {_cao:0} mm."); HoiDiem(); }
                return CommandResult.Continue;
            case Buoc.ChoCaoDoDay:
                if (!SlabParamParser.TryDouble(t, out var day))
                    ctx.Msg("Cao độ đáy móng là số mm so với cốt ±0.00; âm là chôn sâu (ví dụ -1500).");
                else { _cotDay = day; ctx.Msg($"Cao độ đáy móng = {_cotDay:+0;-0;0} mm."); HoiDiem(); }
                return CommandResult.Continue;
            case Buoc.ChoMac:
                // Empty text keeps the current grade but still returns to the point prompt.
                if (t.Length > 0) _mac = t;
                ctx.Msg($"Mác bê tông móng = {_mac}.");
                HoiDiem();
                return CommandResult.Continue;
            default:
                if (t.Equals("B", StringComparison.OrdinalIgnoreCase))
                {
                    // Switching kind discards any axis points already collected.
                    _loai = FoundationKind.Strip; _tim.Clear();
                    ctx.Msg("Chuyển sang móng băng — chỉ các điểm tim, Enter để kết thúc.");
                    HoiDiem();
                }
                else if (t.Equals("D", StringComparison.OrdinalIgnoreCase))
                {
                    _loai = FoundationKind.Isolated; _tim.Clear();
                    ctx.Msg("Chuyển sang móng đơn — một cú bấm là đặt xong một đế.");
                    HoiDiem();
                }
                else if (t.Equals("K", StringComparison.OrdinalIgnoreCase))
                {
                    _buoc = Buoc.ChoKichThuoc;
                    Prompt = _loai == FoundationKind.Strip
                        ? $"Bề rộng móng băng (mm) <{_rong:0}>:"
                        : $"Kích thước đáy B×L (mm) <{_rong:0}x{_dai:0}>:";
                }
                else if (t.Equals("H", StringComparison.OrdinalIgnoreCase))
                { _buoc = Buoc.ChoChieuCao; Prompt = $"Chiều cao móng (mm) <{_cao:0}>:"; }
                else if (t.Equals("C", StringComparison.OrdinalIgnoreCase))
                {
                    _buoc = Buoc.ChoCaoDoDay;
                    Prompt = $"Cao độ đáy móng so với cốt ±0.00 (mm, âm là chôn sâu) <{_cotDay:0}>:";
                }
                else if (t.Equals("M", StringComparison.OrdinalIgnoreCase))
                { _buoc = Buoc.ChoMac; Prompt = $"Mác bê tông móng <{_mac}>:"; }
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter during a parameter prompt keeps the current value.
        if (_buoc != Buoc.ChoDiem) { HoiDiem(); return CommandResult.Continue; }
        // A strip footing needs at least 2 axis points. In isolated mode, or with no points, Enter
        // cancels without creating anything.
        if (_loai == FoundationKind.Strip && _tim.Count >= 2) return Dat(ctx, _tim);
        if (_loai == FoundationKind.Strip && _tim.Count > 0) ctx.Msg("Móng băng cần ít nhất 2 điểm tim.");
        return CommandResult.Cancelled;
    }

    private CommandResult Dat(CommandContext ctx, IReadOnlyList<Vec2> tim)
    {
        // The path is copied from the list, so later changes to _tim do not affect the footing. An
        // isolated footing's path is its single clicked point.
        var f = new AecFoundation
        {
            Kind = _loai,
            Path = [.. tim],
            WidthMm = _rong,
            LengthMm = _dai,
            HeightMm = _cao,
            BaseElevationMm = _cotDay,
            ConcreteGrade = _mac,
            StyleName = _loai == FoundationKind.Strip ? "Móng băng" : "Móng đơn",
            LayerId = ctx.Document.GetOrCreateLayer("FOOTING").Id,
            LevelId = ctx.Document.ActiveLevelId,
        };
        ctx.AddNewWithUndo(f, "FOOTING");
        ctx.Msg($"FOOTING: {f.KindLabel} {f.SizeLabel}, cao {f.HeightMm:0}, {f.BaseLevelLabel} → "
            + $"đỉnh {f.TopElevationMm:+0;-0;0}, bê tông {f.ConcreteGrade} {f.ConcreteVolumeM3:0.000} m³.");
        return CommandResult.Completed;
    }
}

/// <summary>
/// FOOTINGEDIT — sửa các móng đã chọn.
/// <para>Gõ: <c>kích thước H{cao} C{cao độ đáy} M{mác}</c>, ví dụ <c>1400x1600 H400 C-1800 MB25</c>.
/// Chỉ những gì có ghi mới đổi.</para>
/// </summary>
public sealed class FootingEditCommand : CadCommandBase
{
    public override string Name => "FOOTINGEDIT";

    /// <summary>
    /// With no selection, no prompt is set; OnText then cancels because the selection is still
    /// empty.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        var chon = Chon(ctx);
        if (chon.Count == 0)
        {
            ctx.Msg("FOOTINGEDIT: chưa chọn móng nào. Chọn trước rồi gọi lại lệnh.");
            return;
        }
        ctx.Msg($"FOOTINGEDIT: {chon.Count} móng. {MoTa(chon)}");
        Prompt = "Kích thước đáy (1200x1500), thêm H<cao> C<cao độ đáy> M<mác>:";
    }

    public override CommandResult OnText(string? text, CommandContext ctx)
    {
        // The selection is read again on each text entry instead of being kept from Start.
        var chon = Chon(ctx);
        if (chon.Count == 0) return CommandResult.Cancelled;
        if (!FoundationParamParser.TryParse(text,
                out var rong, out var dai, out var cao, out var cotDay, out var mac))
        {
            ctx.Msg("Không đọc được tham số. Ví dụ: 1400x1600 H400 C-1800 MB25.");
            return CommandResult.Continue;
        }
        // Snapshots are taken before any change. They are paired with the edited entities by index
        // in the undo loop below.
        var truocSua = chon.Select(m => m.CloneEntity()).ToList();
        foreach (var m in chon)
        {
            if (rong != null) m.WidthMm = rong.Value;
            if (dai != null) m.LengthMm = dai.Value;
            if (cao != null) m.HeightMm = cao.Value;
            if (cotDay != null) m.BaseElevationMm = cotDay.Value;
            if (mac != null) m.ConcreteGrade = mac;
        }
        // Each foundation gets its own undo record, holding its before and after clones.
        for (var k = 0; k < chon.Count; k++)
            ctx.PushGeometryUndo(chon[k], truocSua[k], chon[k].CloneEntity(), "FOOTINGEDIT");
        ctx.Msg($"FOOTINGEDIT: {MoTa(chon)} — tổng bê tông {chon.Sum(m => m.ConcreteVolumeM3):0.000} m³.");
        // Redrawing is needed because the properties were changed in place on existing entities.
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Cancelled;

    private static List<AecFoundation> Chon(CommandContext ctx)
        => ctx.Document.SelectedEntities().OfType<AecFoundation>().ToList();

    private static string MoTa(List<AecFoundation> chon)
    {
        // A single shared base elevation is shown as one value; otherwise the range is shown, for
        // example -1800 and -1500 give "đáy -1800…-1500".
        var caoDoDay = chon.Select(m => m.BaseElevationMm).Distinct().ToList();
        var doDayTxt = caoDoDay.Count == 1
            ? $"đáy {caoDoDay[0]:+0;-0;0}"
            : $"đáy {caoDoDay.Min():+0;-0;0}…{caoDoDay.Max():+0;-0;0}";
        var macTxt = chon.Select(m => m.ConcreteGrade).Distinct().ToList();
        // The size label is shown only for exactly one foundation, and the grade only when all of
        // them share it.
        return $"{(chon.Count == 1 ? chon[0].SizeLabel : "kích thước hỗn hợp")}, {doDayTxt} mm, "
            + $"bê tông {(macTxt.Count == 1 ? macTxt[0] : "nhiều mác")}";
    }
}

/// <summary>FOOTINGLIST — liệt kê móng trong tầng hoặc móng đang chọn (bóc bê tông).</summary>
public sealed class FootingListCommand : CadCommandBase
{
    public override string Name => "FOOTINGLIST";

    public override void Start(CommandContext ctx)
    {
        var chon = ctx.Document.SelectedEntities().OfType<AecFoundation>().ToList();
        // Selected foundations are listed if there are any; otherwise every active foundation is
        // listed.
        var caTang = chon.Count == 0;
        if (caTang) chon = ctx.Document.ActiveEntities.OfType<AecFoundation>().ToList();
        if (chon.Count == 0) { ctx.Msg("FOOTINGLIST: tầng này chưa có móng nào."); return; }
        ctx.Msg($"FOOTINGLIST — {chon.Count} móng{(caTang ? " (cả tầng)" : " đang chọn")}:");
        var stt = 1;
        foreach (var m in chon)
        {
            // Run length exists only for strip footings and is converted from mm to m.
            var dai = m.Kind == FoundationKind.Strip ? $", dài tim {m.RunLengthMm / 1000:0.00} m" : "";
            ctx.Msg($"  M{stt++} {m.KindLabel} {m.SizeLabel}, cao {m.HeightMm:0}, {m.BaseLevelLabel}{dai}, "
                + $"{m.ConcreteGrade} → {m.ConcreteVolumeM3:0.000} m³.");
        }
        // Base areas are summed in mm² and divided by 1e6 to give m².
        ctx.Msg($"FOOTINGLIST: tổng {chon.Sum(m => m.BaseAreaMm2) / 1e6:0.00} m² đáy móng, "
            + $"{chon.Sum(m => m.ConcreteVolumeM3):0.000} m³ bê tông.");
    }

    /// <summary>
    /// All output is printed in Start, so Enter just ends the command.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
