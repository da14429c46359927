using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Tham số đai, đọc từ dòng nhập. Giá trị bỏ trống thì lệnh lấy mặc định của nó.
/// </summary>
internal sealed class StirrupParams
{
    public double? Diameter { get; set; }
    public double? Spacing { get; set; }
    public double? DenseSpacing { get; set; }
    public double? DenseZone { get; set; }
    public double? Cover { get; set; }

    /// <summary>
    /// True if at least one value was read; the commands re-prompt while nothing parsed.
    /// </summary>
    public bool Any =>
        Diameter != null || Spacing != null || DenseSpacing != null
        || DenseZone != null || Cover != null;

    /// <summary>
    /// Cú pháp gần với viết tay trên bản vẽ: 8a100/200, 6a150, VD800. Phần sau chữ a gồm
    /// cả hai bước để gõ một dòng là đủ, hoặc gõ riêng a150 chỉ để đổi bước chính.
    /// </summary>
    public static StirrupParams Parse(string? text)
    {
        var p = new StirrupParams();
        foreach (var tok in (text ?? "").Split(new[] { ' ', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = tok.Trim();
            if (t.Length == 0) continue;
            var up = t.ToUpperInvariant();

            // Checked before the 'a' split, so VD and BV tokens are never read as spacing; "VD800"
            // sets only the dense zone.
            if (up.StartsWith("VD", StringComparison.Ordinal) && RebarParams.So(t[2..], out var vd)) { p.DenseZone = vd; continue; }
            if (up.StartsWith("BV", StringComparison.Ordinal) && RebarParams.So(t[2..], out var bv)) { p.Cover = bv; continue; }

            // Index comes from the upper-cased copy, which works because 'a' and 'A' upper-case to
            // one char at the same index. "8a100/200" gives diameter 8, dense 100, normal 200.
            var a = up.IndexOf('A');
            if (a >= 0)
            {
                // A leading 'a' ("a150") leaves the diameter unset, so only the spacing changes.
                if (a > 0 && RebarParams.So(t[..a], out var dd)) p.Diameter = dd;
                var spacing = t[(a + 1)..].Split('/', StringSplitOptions.RemoveEmptyEntries);
                // Both parts must parse or neither is taken; extra parts after the second are
                // ignored.
                if (spacing.Length >= 2
                    && RebarParams.So(spacing[0], out var dense)
                    && RebarParams.So(spacing[1], out var normal))
                {
                    p.DenseSpacing = dense;
                    p.Spacing = normal;
                }
                else if (spacing.Length == 1 && RebarParams.So(spacing[0], out var only))
                {
                    p.Spacing = only;
                }
                // Any token holding an 'a' ends here, even if nothing in it parsed.
                continue;
            }
            // Diameter marks: D10, Ø10. Plain numeric diameter kept for fast typing.
            if (up[0] == 'D' || up[0] == 'Ø' || up[0] == 'ø')
            {
                // If the rest is not a number, this falls through to the plain-number attempt,
                // which usually fails too.
                if (RebarParams.So(t[1..], out var d)) { p.Diameter = d; continue; }
            }
            // A bare number is read as the diameter, never as a spacing.
            if (RebarParams.So(t, out var plain)) p.Diameter = plain;
        }
        return p;
    }
}

/// <summary>
/// Đặt một nhóm thép dọc vào cấu kiện. Giống cửa sổ, đây là loại cần cấu kiện chủ có sẵn —
/// thép là phần tử khai báo (AecReinforcement) nên phải dựng cột hay dầm trước.
/// </summary>
public sealed class RebarCommand : CadCommandBase
{
    public override string Name => "REBAR";
    private Entity? _cauKien;
    private RebarHost.MemberShape _hinh;
    private Vec2 _diem;

    public override void Start(CommandContext ctx)
    {
        _cauKien = null;
        ctx.Msg("REBAR — đặt thép dọc vào cột hoặc dầm.");
        Prompt = "Chỉ điểm trên cột hoặc dầm cần đặt thép:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // After a host is chosen, later clicks are ignored until the text is entered.
        if (_cauKien != null) return CommandResult.Continue;
        var cauKien = RebarCommands.TimCauKien(ctx, point);
        if (cauKien == null || !RebarHost.TryDescribe(cauKien, out var hinh))
        {
            ctx.Msg("REBAR: không có cột hay dầm nào ở chỗ này — dựng cấu kiện trước rồi mới đặt thép.");
            return CommandResult.Cancelled;
        }
        _cauKien = cauKien; _hinh = hinh; _diem = point;
        ctx.Msg("REBAR: " + RebarHost.Describe(hinh) + ".");
        // From here on the command waits for typed notation instead of points.
        ExpectsFreeText = true;
        Prompt = "Thép dọc, ví dụ 4d20 CV BV25 M250 [CV=chu vi/T=lớp trên/D=lớp dưới, L=dài thân, BV=lớp bảo vệ, N=số đầu neo]:";
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_cauKien == null) return CommandResult.Continue;
        var p = RebarParams.Parse(text);
        if (!p.Any)
        {
            ctx.Msg("Không đọc được tham số. Ví dụ: 4d20 CV BV25 M250, hoặc 3d16 D L6000.");
            return CommandResult.Continue;
        }
        var rebar = new AecRebar
        {
            HostMemberId = _cauKien.Id,
            Marker = _diem,
            DiameterMm = p.Diameter ?? 16,
            Count = Math.Max(1, p.Count ?? 4),
            LengthMm = p.Length ?? _hinh.LengthMm,
            CoverMm = p.Cover ?? 25,
            AnchoredEnds = p.AnchoredEnds ?? 2,
            Placement = p.Placement ?? (_hinh.Ten == "dầm" ? RebarPlacement.Top : RebarPlacement.Perimeter),
            ConcreteGrade = p.Grade ?? "",
            StyleName = $"Thép dọc {_hinh.Ten}",
        };
        ctx.AddNewWithUndo(rebar, "REBAR");
        ctx.Msg($"REBAR: {rebar.Label} trong {_hinh.Ten}, thân {rebar.LengthMm:0} mm"
            + (rebar.AnchoredEnds > 0 ? $", neo {rebar.AnchoredEnds}×{rebar.AnchorageLengthMm:0} mm" : "")
            + $" → {rebar.TotalLengthMm / 1000:0.00} m, {rebar.MassKg:0.0} kg.");
        // Message matches the empty grade set above.
        if (rebar.ConcreteGrade.Length == 0)
            ctx.Msg("REBAR: chưa ghi mác bê tông — chiều dài neo đang lấy bậc dài nhất cho an toàn.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Cancelled;
}

/// <summary>
/// Đặt đai cho cột hoặc dầm. Một lệnh quản luôn cả dầm lẫn cột; hình dạng cấu kiện lấy từ
/// <see cref="RebarHost"/>.
/// </summary>
public sealed class StirrupCommand : CadCommandBase
{
    public override string Name => "STIRRUP";
    private Entity? _cauKien;
    private RebarHost.MemberShape _hinh;
    private Vec2 _diem;

    public override void Start(CommandContext ctx)
    {
        _cauKien = null;
        ctx.Msg("STIRRUP — đặt thép đai cho cột hoặc dầm.");
        Prompt = "Chỉ điểm trên cột hoặc dầm cần đặt đai:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_cauKien != null) return CommandResult.Continue;
        var cauKien = RebarCommands.TimCauKien(ctx, point);
        if (cauKien == null || !RebarHost.TryDescribe(cauKien, out var hinh))
        {
            ctx.Msg("STIRRUP: không có cột hay dầm nào ở chỗ này — dựng cấu kiện trước rồi mới đặt đai.");
            return CommandResult.Cancelled;
        }
        _cauKien = cauKien; _hinh = hinh; _diem = point;
        ctx.Msg("STIRRUP: " + RebarHost.Describe(hinh) + ".");
        ExpectsFreeText = true;
        Prompt = "Đai, ví dụ 8a100/200 VD800 [a=bước dày/bước thưa, VD=vùng dày mỗi đầu, BV=lớp bảo vệ]:";
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_cauKien == null) return CommandResult.Continue;
        var p = StirrupParams.Parse(text);
        if (!p.Any)
        {
            ctx.Msg("Không đọc được tham số. Ví dụ: 8a100/200 VD800, hoặc 6a150.");
            return CommandResult.Continue;
        }
        var dai = new AecStirrup
        {
            HostMemberId = _cauKien.Id,
            Marker = _diem,
            DiameterMm = p.Diameter ?? 8,
            SpacingMm = p.Spacing ?? 200,
            DenseSpacingMm = p.DenseSpacing ?? p.Spacing ?? 100,
            DenseZoneMm = p.DenseZone ?? VungDayMacDinh(_hinh),
            CoverMm = p.Cover ?? 25,
            StyleName = $"Đai {_hinh.Ten}",
        };
        ctx.AddNewWithUndo(dai, "STIRRUP");
        ctx.Msg($"STIRRUP: {dai.Label} trong {_hinh.Ten}, vùng dày {dai.DenseZoneMm:0} mm mỗi đầu"
            + $" → {dai.StirrupCount(_hinh)} vòng, {dai.TotalLengthMm(_hinh) / 1000:0.00} m,"
            + $" {dai.MassKg(_hinh):0.0} kg.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Cancelled;

    /// <summary>
    /// Vùng dày gần đầu cột/dầm theo quy tắc thực hành: lấy 1,5 lần chiều cao tiết diện
    /// nhưng không dưới 500 mm, và mỗi đầu không quá một phần tư chiều dài để cấu kiện ngắn
    /// vẫn còn phần bước thường. Đây là giá trị gợi ý — kỹ sư kết cấu chốt lại trong hồ sơ.
    /// </summary>
    private static double VungDayMacDinh(RebarHost.MemberShape hinh)
    {
        // Example: depth 400, length 3000 gives 600, capped at 750, so 600 per end; length 1600
        // gives a cap of 400, below the 500 floor.
        var theoTiet = 1.5 * hinh.DepthMm;
        // Negative lengths are clamped so the cap is never below zero; the cap wins over the 500
        // mm floor.
        var gioiHanTren = Math.Max(0, hinh.LengthMm) / 4;
        return Math.Min(Math.Max(theoTiet, 500), gioiHanTren);
    }
}

/// <summary>
/// Khối lượng thép từng nhóm đang chọn, hoặc cả tầng khi không chọn gì — cùng con số
/// REBAR/STIRRUP đã báo khi đặt.
/// </summary>
public sealed class RebarListCommand : CadCommandBase
{
    public override string Name => "REBARLIST";

    public override void Start(CommandContext ctx)
    {
        var chon = ctx.Document.SelectedEntities().OfType<AecReinforcement>().ToList();
        var coTatCa = chon.Count == 0;
        // With nothing selected, every reinforcement on the active entities is listed.
        if (coTatCa) chon = ctx.Document.ActiveEntities.OfType<AecReinforcement>().ToList();
        if (chon.Count == 0)
        {
            ctx.Msg("REBARLIST: tầng này chưa khai thép cho cấu kiện nào.");
            return;
        }
        // Keyed by Id; ToDictionary throws if two hosts share an Id.
        var chuNha = ctx.Document.ActiveEntities
            .Where(e => RebarHost.TryDescribe(e, out _))
            .ToDictionary(e => e.Id, e => e);

        ctx.Msg($"REBARLIST — {chon.Count} nhóm thép{(coTatCa ? " (cả tầng)" : " đang chọn")}:");
        double dai = 0, kg = 0;
        int so = 1;
        foreach (var thanh in chon)
        {
            // A missing host leaves null, and TryDescribe is then given null.
            chuNha.TryGetValue(thanh.HostMemberId, out var host);
            var biet = RebarHost.TryDescribe(host, out var hinh);
            var ten = biet ? RebarHost.Describe(hinh) : "KHÔNG rõ cấu kiện chủ";
            if (thanh is AecRebar doc)
            {
                var ne = doc.AnchoredEnds > 0 ? $", neo {doc.AnchoredEnds}×{doc.AnchorageLengthMm:0} mm" : "";
                ctx.Msg($"  T{so++} {doc.Label} — {ten}, thân {doc.LengthMm:0} mm{ne} → {doc.TotalLengthMm / 1000:0.00} m, {doc.MassKg:0.0} kg.");
                // Bar totals do not need the host, so they count even when the host is unknown.
                dai += doc.TotalLengthMm; kg += doc.MassKg;
            }
            else if (thanh is AecStirrup dai2)
            {
                // A stirrup count needs host dimensions, so an orphan stirrup is listed but adds
                // nothing to the totals.
                if (!biet) { ctx.Msg($"  T{so++} {dai2.Label} — {ten}: chưa tính được số vòng đai."); continue; }
                ctx.Msg($"  T{so++} {dai2.Label} — {ten}, vùng dày {dai2.DenseZoneMm:0} mm mỗi đầu"
                    + $" → {dai2.StirrupCount(hinh)} vòng, {dai2.TotalLengthMm(hinh) / 1000:0.00} m,"
                    + $" {dai2.MassKg(hinh):0.0} kg.");
                dai += dai2.TotalLengthMm(hinh); kg += dai2.MassKg(hinh);
            }
        }
        ctx.Msg($"REBARLIST: tổng {dai / 1000:0.00} m thép, {kg:0.0} kg. "
            + "Chiều dài neo là gợi ý dựng hồ sơ, không thay tính toán của kỹ sư kết cấu.");
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

/// <summary>
/// Soi lỗi bố trí thép ở tầng hiện hành. Phần kiểm tra nằm ở <see cref="RebarAudit"/>,
/// tách khỏi lệnh.
/// </summary>
public sealed class RebarCheckCommand : CadCommandBase
{
    public override string Name => "REBARCHECK";

    public override void Start(CommandContext ctx)
    {
        var issues = RebarAudit.Audit(ctx.Document.ActiveEntities.ToList());
        if (issues.Count == 0)
        {
            ctx.Msg("REBARCHECK: không thấy lỗi bố trí thép nào trên tầng này.");
            return;
        }
        ctx.Msg($"REBARCHECK — {issues.Count} chỗ cần xem lại:");
        foreach (var i in issues)
        {
            // Style names are shown for reinforcement and the entity type for anything else.
            var ten = i.Item is AecReinforcement r ? r.StyleName : i.Item.EntityType;
            ctx.Msg($"  · {ten}: {i.Message}");
        }
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

/// <summary>
/// Vẽ mặt cắt bố trí thép của một cột/dầm ra 2D — viền bê tông, đai và vị trí thép.
/// Kết quả đổ thẳng vào bản vẽ thành đường và vòng tròn thường thay vì vật thể sống.
/// </summary>
public sealed class RebarSectionCommand : CadCommandBase
{
    public override string Name => "REBARSECTION";
    private Entity? _cauKien;
    private RebarHost.MemberShape _hinh;

    public override void Start(CommandContext ctx)
    {
        _cauKien = null;
        ctx.Msg("REBARSECTION — vẽ mặt cắt bố trí thép.");
        Prompt = "Chỉ điểm trên cột hoặc dầm cần vẽ mặt cắt:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_cauKien == null)
        {
            var cauKien = RebarCommands.TimCauKien(ctx, point);
            if (cauKien == null || !RebarHost.TryDescribe(cauKien, out var hinh))
            {
                ctx.Msg("REBARSECTION: không có cột hay dầm nào ở chỗ này.");
                return CommandResult.Cancelled;
            }
            _cauKien = cauKien; _hinh = hinh;
            RubberBandFrom = point;
            Prompt = "Chỉ điểm đặt tâm mặt cắt:";
            return CommandResult.Continue;
        }

        // All longitudinal groups on the host are drawn, but only the first stirrup found.
        var rebars = ctx.Document.ActiveEntities.OfType<AecRebar>()
            .Where(t => t.HostMemberId == _cauKien.Id).ToList();
        var stirrup = ctx.Document.ActiveEntities.OfType<AecStirrup>()
            .FirstOrDefault(d => d.HostMemberId == _cauKien.Id);
        var m = RebarSection.Build(_hinh, rebars, stirrup, point);
        // An empty outline means zero section, so nothing is added and no empty undo group is
        // opened.
        if (m.Outline.Count == 0)
        {
            ctx.Msg("REBARSECTION: tiết diện cấu kiện bằng 0 — không có gì để cắt.");
            return CommandResult.Cancelled;
        }

        // Gom cả mặt cắt vào một nhóm hoàn tác để Undo một lần là gỡ hết.
        ctx.Undo.BeginGroup();
        foreach (var (a, b) in m.Outline.Concat(m.Stirrup))
            ctx.AddNewWithUndo(new CadLine { Start = a, End = b }, "REBARSECTION");
        foreach (var t in m.Bars)
            ctx.AddNewWithUndo(new CadCircle { Center = t.Center, Radius = t.DiameterMm / 2 }, "REBARSECTION");
        ctx.Undo.EndGroup("REBARSECTION");

        ctx.Msg($"REBARSECTION: mặt cắt {RebarHost.Describe(_hinh)} — {m.Bars.Count} thanh"
            + (stirrup == null ? ", chưa khai đai" : ", đai " + stirrup.Label) + ".");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Cancelled;
}
