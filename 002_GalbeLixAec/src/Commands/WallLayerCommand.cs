using System.Globalization;
using System.Text;
using GalbeLix.Aec.Styles;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>Quy đổi chữ ↔ số cho WALLLAYER và TWALL. Lõi thuần, không chạm giao diện — kiểm được trong lõi.</summary>
public static class WallLayerText
{
    /// <summary>Mã vai trò hay gõ tắt. S/F/I/C/W/A là đủ 6 vai trò tường; để ai gõ rời cũng vào đúng lớp.</summary>
    public static WallLayerRole DocVaiTro(string s)
    {
        var t = (s ?? "").Trim();
        if (t.Length == 0) return WallLayerRole.Finish;
        // Full role names are tried first, ignoring case, before the one-letter codes; anything
        // unrecognised, including empty input, falls back to Finish.
        if (Enum.TryParse(t, true, out WallLayerRole r)) return r;
        return t.ToUpperInvariant() switch
        {
            "S" => WallLayerRole.Structure,
            "F" => WallLayerRole.Finish,
            "I" => WallLayerRole.Insulation,
            "C" => WallLayerRole.Cladding,
            "W" => WallLayerRole.Waterproofing,
            "A" => WallLayerRole.AirGap,
            _ => WallLayerRole.Finish
        };
    }

    public static string MaTat(WallLayerRole r) => r switch
    {
        WallLayerRole.Structure => "S",
        WallLayerRole.Finish => "F",
        WallLayerRole.Insulation => "I",
        WallLayerRole.Cladding => "C",
        WallLayerRole.Waterproofing => "W",
        WallLayerRole.AirGap => "A",
        _ => "F"
    };

    public static string TenViet(WallLayerRole r) => r switch
    {
        WallLayerRole.Structure => "Chịu lực",
        WallLayerRole.Finish => "Hoàn thiện",
        WallLayerRole.Insulation => "Cách nhiệt",
        WallLayerRole.Cladding => "Ốp",
        WallLayerRole.Waterproofing => "Chống thấm",
        WallLayerRole.AirGap => "Khe rỗng",
        _ => "Hoàn thiện"
    };

    /// <summary>Nhận lại vai trò từ tên tiếng Việt đúng như hộp chọn TWALL hiển thị. Không nhận ra thì lấy
    /// lớp hoàn thiện — nguyên tắc an toàn: không bao giờ vẽ nhầm thành lớp chịu lực.</summary>
    public static WallLayerRole VaiTroTuTenViet(string ten)
    {
        var t = (ten ?? "").Trim();
        foreach (var r in MoiVaiTro)
            if (string.Equals(TenViet(r), t, StringComparison.OrdinalIgnoreCase)) return r;
        return WallLayerRole.Finish;
    }

    /// <summary>
    /// The order follows the enum declaration and is the order VaiTroTuTenViet checks names in.
    /// </summary>
    public static IReadOnlyList<WallLayerRole> MoiVaiTro { get; } =
        Enum.GetValues<WallLayerRole>();

    public static string MoTaLop(WallLayer l) =>
        $"{So(l.ThicknessMm)} {(string.IsNullOrWhiteSpace(l.MaterialName) ? "-" : l.MaterialName)} {MaTat(l.Role)}";

    public static string MoTaKieu(WallStyle k) =>
        !k.HasLayers ? "(chưa khai lớp)" : string.Join(" | ", k.Layers.Select(MoTaLop));

    public static string So(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>Đọc danh sách lớp. Trả lỗi có nghĩa thay vì ném ngoại lệ vào đầu người dùng gõ nhầm dấu phẩy.</summary>
    public static bool ThuDocDanhSachLop(string text, out List<WallLayer> lop, out string loi)
    {
        lop = new List<WallLayer>();
        loi = "";
        // Both comma and semicolon separate layers, and empty pieces from doubled separators are
        // dropped, so "15 VuaTrat F,,220 GachOng S" yields two layers.
        var ds = (text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        if (ds.Length == 0) { loi = "chưa gõ lớp nào"; return false; }
        for (int i = 0; i < ds.Length; i++)
        {
            var p = ds[i].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // A piece holding only spaces is skipped without an error; the layer number in
            // messages still counts it, so numbering follows the typed pieces.
            if (p.Length == 0) continue;
            // Thickness is parsed with the invariant culture, so "15.5" is accepted and "15,5" is
            // split at the comma into two layers instead.
            if (!double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double dax))
            {
                loi = $"lớp {i + 1}: \"{p[0]}\" không phải bề dày. Bề dày phải đứng đầu, ví dụ \"15 VuaTrat F\".";
                return false;
            }
            if (dax <= 0) { loi = $"lớp {i + 1}: bề dày phải lớn hơn 0 (đang là {So(dax)})."; return false; }
            // A lone "-" in the material slot means a layer with no material, such as a kept gap;
            // it is stored as an empty name, never as "-".
            var vl = p.Length > 1 && p[1] != "-" ? p[1] : "";      // '-' = lớp không gắn vật liệu (giữ khe, giữ khoảng)
            var vt = p.Length > 2 ? DocVaiTro(p[2]) : WallLayerRole.Finish;
            // Without a fourth token the hatch comes from a fresh WallLayer, so the default lives
            // in one place.
            lop.Add(new WallLayer { MaterialName = vl, ThicknessMm = dax, Role = vt, PlanHatch = p.Length > 3 ? p[3] : new WallLayer().PlanHatch });
        }
        // Input made only of blank pieces passes the first empty check but adds no layer, so it is
        // rejected here.
        if (lop.Count == 0) { loi = "chưa gõ lớp nào"; return false; }
        return true;
    }
}

/// <summary>
/// WALLLAYER — dựng cấu tạo lớp của một kiểu tường.
/// </summary>
public sealed class WallLayerCommand : CadCommandBase
{
    private readonly StyleLibrary _styles;
    private WallStyle? _kieu;

    public WallLayerCommand(StyleLibrary styles) => _styles = styles;

    public override string Name => "WALLLAYER";

    public override void Start(CommandContext ctx)
    {
        _kieu = null;
        ExpectsFreeText = true;                     // chữ, không phải toạ độ — đừng để nó tưởng là điểm bản vẽ
        ctx.Msg("WALLLAYER — cấu tạo lớp của kiểu tường:");
        LietKe(ctx);
        HoiKieu();
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();

        if (_kieu == null)
        {
            // An empty reply at the style prompt picks the current wall style.
            if (t.Length == 0) t = _styles.CurrentWallStyle;    // Enter liên tiếp mà chưa gõ tên — theo thói AutoCAD
            if (t == "?") { LietKe(ctx); HoiKieu(); return CommandResult.Continue; }
            // After loading presets the command returns to the style prompt with _kieu still null,
            // so the user can pick one of the new styles straight away.
            if (t.Equals("P", StringComparison.OrdinalIgnoreCase))
            {
                // Nạp bộ dựng sẵn ngay giữa lệnh. Gõ P xong quay lại HỎI KIỂU, không để người dùng phải thoát lệnh,
                // chạy WALLPRESET rồi gõ lại WALLLAYER.
                var napP = WallLayerBootstrap.NapBoDungSanChoPhien(_styles);
                ctx.Msg($"Đã nạp {napP} kiểu tường Việt Nam vào bản vẽ này.");
                LietKe(ctx);
                HoiKieu();
                return CommandResult.Continue;
            }
            var k = _styles.FindWall(t);
            if (k == null) { ctx.Msg("WALLLAYER: không có kiểu tường \"" + t + "\". Gõ ? để xem danh sách, hoặc P để nạp bộ dựng sẵn."); return CommandResult.Continue; }
            _kieu = k;
            ctx.Msg($"{k.Name}: {WallLayerText.MoTaKieu(k)} — tổng {WallLayerText.So(k.ThicknessMm)}mm");
            Prompt = "Cấu tạo lớp \"bề dày vật liệu vai trò\" cách nhau bằng dấu phẩy [S=chịu lực/F=hoàn thiện/I=cách nhiệt/C=ốp/W=chống thấm/A=khe rỗng], -=xoá hết lớp, Enter=giữ nguyên:";
            return CommandResult.Continue;
        }

        // Enter trống = giữ nguyên cấu tạo hiện có, không xoá lớp hay đổi tổng bề dày
        if (t.Length == 0) { ctx.Msg("WALLLAYER: giữ nguyên " + _kieu.Name + "."); return CommandResult.Completed; }

        // The thickness is captured before any change so the message can report the old value when
        // the new layer list sums to a different total.
        var batDauTruoc = _kieu.ThicknessMm;

        if (t == "-")
        {
            _kieu.Layers.Clear();
            // Re-assigning the thickness captured before Clear keeps the wall width unchanged even
            // if ThicknessMm is derived from the layers, so drawn and new walls keep their size.
            _kieu.ThicknessMm = batDauTruoc;        // chỉ bỏ cấu tạo lớp, không tự đẩy bề dày về 0
            ctx.Msg($"WALLLAYER: {_kieu.Name} bỏ cấu tạo lớp, giữ bề dày {WallLayerText.So(batDauTruoc)}mm.");
            return CommandResult.Completed;
        }

        // A parse error keeps the command on the same prompt so the user can retype; the style's
        // layers are replaced only after the whole list parses.
        if (!WallLayerText.ThuDocDanhSachLop(t, out var lop, out var loi))
        { ctx.Msg("WALLLAYER: " + loi); return CommandResult.Continue; }

        _kieu.Layers = lop;

        // Only named materials absent from the catalogue are listed, each once regardless of case,
        // so "VuaTrat, vuatrat" gives a single warning.
        var thieu = lop.Select(l => l.MaterialName).Where(n => !string.IsNullOrWhiteSpace(n)
            && _styles.Materials.Find(n) == null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The tolerance of 1e-9 avoids reporting a change that is only floating-point noise, for
        // example 15+220+15 summing to 250.0000000001 against 250.
        ctx.Msg($"WALLLAYER: {_kieu.Name} — {lop.Count} lớp, tổng {WallLayerText.So(_kieu.ThicknessMm)}mm" +
                (Math.Abs(_kieu.ThicknessMm - batDauTruoc) > 1e-9 ? " (trước là " + WallLayerText.So(batDauTruoc) + "mm; tường đã vẽ giữ nguyên bề dày cũ, chỉ tường vẽ mới theo số này)" : "") + ".");
        if (thieu.Count > 0)
            ctx.Msg("WALLLAYER: chưa có vật liệu " + string.Join(", ", thieu) + " trong danh mục — cột khối lượng và thành tiền của các lớp đó sẽ ra 0. Gõ WALLPRESET để nạp danh mục dựng sẵn.");

        return CommandResult.Completed;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        ctx.Msg("WALLLAYER không nhận điểm — hãy gõ cấu tạo lớp, ví dụ: 15 VuaTrat F, 220 GachOng S, 15 VuaTrat F");
        return CommandResult.Continue;
    }

    // Enter trống trên dòng cấu tạo lớp là "giữ nguyên".
    public override CommandResult OnEnter(CommandContext ctx) => OnText("", ctx);

    private void HoiKieu() => Prompt = "Kiểu tường <" + _styles.CurrentWallStyle + "> hoặc [?=liệt kê lại/P=nạp bộ Việt Nam]:";

    private void LietKe(CommandContext ctx)
    {
        foreach (var k in _styles.Walls)
        {
            var sb = new StringBuilder();
            sb.Append(k.Name == _styles.CurrentWallStyle ? "  * " : "    ");
            sb.Append(k.Name).Append("  ").Append(WallLayerText.So(k.ThicknessMm)).Append("mm  ");
            sb.Append(WallLayerText.MoTaKieu(k));
            ctx.Msg(sb.ToString());
        }
    }
}

/// <summary>WALLPRESET — nạp bộ kiểu tường chuẩn Việt Nam dựng sẵn vào bản vẽ.</summary>
public sealed class WallPresetCommand : CadCommandBase
{
    private readonly StyleLibrary _styles;

    public WallPresetCommand(StyleLibrary styles) => _styles = styles;

    public override string Name => "WALLPRESET";

    public override void Start(CommandContext ctx)
    {
        // Counts taken before and after loading give how many styles and materials were actually
        // added; zero on both means the drawing already had the full set.
        var truocW = _styles.Walls.Count;
        var truocM = _styles.Materials.Items.Count;
        WallLayerBootstrap.NapBoDungSanChoPhien(_styles);
        var themW = _styles.Walls.Count - truocW;
        var themM = _styles.Materials.Items.Count - truocM;

        ctx.Msg(themW == 0 && themM == 0
            ? "WALLPRESET: bản vẽ đã có đủ bộ kiểu tường Việt Nam và danh mục vật liệu."
            : $"WALLPRESET: nạp thêm {themW} kiểu tường và {themM} vật liệu.");

        foreach (var ps in VietnamWallStylePresets.All())
        {
            var k = _styles.FindWall(ps.Name);
            // Presets whose name is not found in the library are skipped instead of listed.
            if (k == null) continue;
            ctx.Msg($"    {k.Name}  {WallLayerText.So(k.ThicknessMm)}mm  {WallLayerText.MoTaKieu(k)}");
        }
        ctx.Msg("Kiểu đang chọn vẫn là " + _styles.CurrentWallStyle + " — đổi bằng WALLSTYLE.");
    }

    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx) => Array.Empty<Entity>();
}
