using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// INSERT — chèn khối. Hỏi tên -> điểm chèn -> (với -INSERT) tỉ lệ -> góc xoay -> thuộc tính.
/// Cách hỏi kiểu AutoCAD:
///   Scale:   gõ 2            (một số - tỉ lệ đều)
///            gõ C (CORNER)   rồi chỉ góc đối diện của khung, tỉ lệ tính từ khung đó
///                            so với kích thước khung bao gốc của khối
///            gõ XYZ          rồi hỏi X, Y, Z (Enter = lấy theo X)
///   Rotation: gõ 45          (số độ)
///            hoặc chỉ một điểm để lấy góc quay từ điểm chèn tới điểm đó
///   Khối được gán lớp và tầng hiện hành khi chèn.
///   Đưa Scale và Rotation lên trước chỉ điểm chèn bằng cách gõ S, X, Y, Z, XYZ hoặc R
///   trên dòng hỏi điểm chèn; tham số đã gõ thì bước sau không hỏi lại.
///   Gõ -INSERT thì hỏi tỉ lệ và góc xoay sau điểm chèn; INSERT chèn ngay với tỉ lệ
///   và góc đã đặt trước.
///   B (BASE)   hỏi điểm gốc mới cho khối, theo hệ toạ độ của khối; điểm ấy sẽ nằm
///              đúng chỗ chỉ điểm chèn.
///   E         nổ khối thành đối tượng rời ngay sau khi chèn, không hỏi thuộc tính.
///   RE        chèn lặp: sau mỗi bản hỏi điểm chèn tiếp, Enter kết thúc; cả mẻ là một
///             nhóm undo.
/// </summary>
public sealed class InsertCommand : CadCommandBase
{
    public bool HoiSauDiem { get; init; }
    public override string Name => HoiSauDiem ? "-INSERT" : "INSERT";

    /// <summary>
    /// Khung bao của khối: bề rộng theo X, bề cao theo Y trong hệ toạ độ của khối.
    /// Trả false khi không có khối hoặc khối không có hình.
    /// </summary>
    internal static bool KhungBaoKhoi(ProjectDocument doc, string ten,
        out double rong, out double cao)
    {
        rong = 0; cao = 0;
        if (!doc.Blocks.TryGetValue(ten, out var khoi)) return false;
        var coHinh = false;
        double xMin = 0, xMax = 0, yMin = 0, yMax = 0;
        foreach (var diem in DiemKhungNhin.CuaTap(doc, khoi.Entities))
        {
            // The first point seeds all four bounds, so the box never includes the origin unless
            // the geometry does.
            if (!coHinh) { xMin = xMax = diem.X; yMin = yMax = diem.Y; coHinh = true; continue; }
            if (diem.X < xMin) xMin = diem.X;
            if (diem.X > xMax) xMax = diem.X;
            if (diem.Y < yMin) yMin = diem.Y;
            if (diem.Y > yMax) yMax = diem.Y;
        }
        // With no points, rong and cao stay 0 and the caller falls back to typed scales.
        if (!coHinh) return false;  // geometry rỗng: bỏ chế độ chỉ góc
        rong = xMax - xMin;
        cao = yMax - yMin;
        return true;
    }

    private Phase _phase;
    private string? _name;
    private Vec2 _insertPoint;
    // Tỉ lệ X; tỉ lệ Y và Z đặt riêng (null = lấy theo X).
    private double _tiLe = 1.0;
    private bool _daDatTiLe;
    private bool _daDatGoc;
    private bool _daDatTiLeX;
    private double? _tiLeYDat;
    private bool _daQuaY;
    private double? _tiLeZDat;
    private bool _xyzTruocDiem;            // X/Y/Z vừa đặt trước chỉ-điểm-chèn: cờ ngắn mạch
    private Vec2? _diemGocMoi;             // B đặt trước chỉ: khối đổi điểm gốc tới đó rồi mới chèn
    private bool _no;                       // E: nổ khối rời ngay sau khi chèn
    private bool _lap;                      // RE: chèn lặp, Enter kết thúc
    private bool _nhomLapMo;                // nhóm undo đang gom các bản RE, đóng khi kết thúc
    private int _soBanDaChen;
    private Dictionary<string, string>? _giaTriDaHoi;
    private double _gocXoayRad;
    private List<CadAttributeDef> _attdefs = new();
    private List<CadAttributeDef> _attdefsHoi = new();
    private readonly Dictionary<string, string> _attrValues = new(StringComparer.OrdinalIgnoreCase);
    private int _attrIndex;

    public override void Start(CommandContext ctx)
    {
        // Every field is reset, so nothing carries over from a previous run of this command
        // object.
        _phase = Phase.Name; _name = null;
        _insertPoint = Vec2.Zero;
        _tiLe = 1.0; _gocXoayRad = 0;
        _daDatTiLe = false; _daDatGoc = false; _daDatTiLeX = false; _tiLeYDat = null;
        _daQuaY = false; _tiLeZDat = null;
        _xyzTruocDiem = false; _diemGocMoi = null;
        _no = false; _lap = false; _nhomLapMo = false; _soBanDaChen = 0; _giaTriDaHoi = null;
        _attdefs = new();
        _attdefsHoi = new();
        _attrIndex = 0; _attrValues.Clear();
        // With no blocks, no prompt is set and the command asks nothing further.
        if (ctx.Document.Blocks.Count == 0)
        {
            ctx.Msg($"{Name}: chưa có block. Dùng BLOCK trước.");
            return;
        }
        ctx.Msg("Blocks: " + string.Join(", ", ctx.Document.Blocks.Keys));
        HoiTen(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Gõ attribute trả lời chữ tự do (gõ hay dán, giữ nguyên ký tự), không phải số.
        if (_phase == Phase.AttrPrompt) return AcceptAttrValue(text, ctx);
        // Null input is treated as empty, so the options and the numeric parsing below never see
        // null.
        var t = (text ?? "").Trim();

        switch (_phase)
        {
            case Phase.HoiTiLe:
                if (!DocTiLe(t, ctx, out var tiLeHoi)) return CommandResult.Continue;
                _tiLe = tiLeHoi;
                // A single uniform scale replaces any separate Y set before.
                _tiLeYDat = null;
                // This marks the scale as set, so SauDiemChen skips all scale questions for
                // -INSERT.
                _daDatTiLe = true;
                ctx.Msg($"{Name}: tỉ lệ {tiLeHoi:0.###}");
                return VeBuocChiDiem();

            case Phase.HoiGocXoay:
                if (!DocGoc(t, ctx, out var gocDo)) return CommandResult.Continue;
                // Degrees are typed, but radians are stored.
                _gocXoayRad = gocDo * Math.PI / 180;
                _daDatGoc = true;
                ctx.Msg($"{Name}: góc xoay {gocDo:0.###} độ");
                return VeBuocChiDiem();

            case Phase.HoiTiLeXTruoc:
                if (!DocTiLe(t, ctx, out var txHoi)) return CommandResult.Continue;
                _tiLe = txHoi;
                // Only X is marked. SauTiLeX still asks for Y after the point unless Y was set or
                // S was used.
                _daDatTiLeX = true;
                ctx.Msg($"{Name}: tỉ lệ X {txHoi:0.###}.");
                return VeBuocChiDiem();

            case Phase.HoiTiLeYTruoc:
                if (!DocTiLe(t, ctx, out var tyHoi)) return CommandResult.Continue;
                ctx.Msg($"{Name}: tỉ lệ Y {tyHoi:0.###}");
                // _daQuaY records that Y was answered, even when the answer was Enter, which
                // leaves null, so Y is not asked again.
                _tiLeYDat = tyHoi; _daQuaY = true;
                return VeBuocChiDiem();

            case Phase.HoiTiLeZ:
                if (!DocTiLe(t, ctx, out var tzHoi)) return CommandResult.Continue;
                _tiLeZDat = Math.Abs(tzHoi);  // chỉ giữ trị tuyệt đối
                ctx.Msg($"{Name}: tỉ lệ Z {Math.Abs(tzHoi):0.###} — bản vẽ 2D không dùng tới, khối chèn không đổi.");
                return VeBuocChiDiem();

            case Phase.TiLeX:
                switch (t.ToUpperInvariant())
                {
                    case "C" or "CORNER": return HoiGocDoiDien();
                    case "XYZ": return HoiTiLeXCuaXYZ();
                }
                if (!DocTiLe(t, ctx, out var tiLeX)) return CommandResult.Continue;
                _tiLe = tiLeX;
                return SauTiLeX(ctx);

            case Phase.GocDoiDien:
                ctx.Msg($"{Name}: chỉ một điểm làm góc đối diện của khung (bấm chuột hoặc gõ toạ độ), Enter để hỏi lại tỉ lệ X.");
                return CommandResult.Continue;

            case Phase.TiLeXCuaXYZ:
                if (!DocTiLe(t, ctx, out var txCuaXyz)) return CommandResult.Continue;
                _tiLe = txCuaXyz;
                _tiLeYDat = null;
                return HoiTiLeYCuaXYZ();

            case Phase.TiLeYCuaXYZ:
                if (!DocTiLe(t, ctx, out var ty)) return CommandResult.Continue;
                _tiLeYDat = ty; _daQuaY = true;
                return HoiTiLeZCuaXYZ();

            case Phase.TiLeZCuaXYZ:
                if (!DocTiLe(t, ctx, out var tzCuaXyz)) return CommandResult.Continue;
                _tiLeZDat = tzCuaXyz;
                ctx.Msg($"{Name}: tỉ lệ Z {tzCuaXyz:0.###} — bản vẽ 2D không dùng tới, khối chèn không đổi.");
                return XongXyz(ctx);

            case Phase.TiLeY:
                if (!DocTiLe(t, ctx, out var tiLeY)) return CommandResult.Continue;
                _tiLeYDat = tiLeY;
                return SauTiLe(ctx);

            case Phase.TiLeChung:
                if (!DocTiLe(t, ctx, out var tiLeChung)) return CommandResult.Continue;
                _tiLe = tiLeChung; _tiLeYDat = null;
                return SauTiLe(ctx);

            case Phase.GocXoay:
                if (!DocGoc(t, ctx, out var gocDoXoay)) return CommandResult.Continue;
                _gocXoayRad = gocDoXoay * Math.PI / 180;
                return SauGocXoay(ctx);

            case Phase.InsertPoint:
                return TuyChonTruocDiem(t, ctx);

            case Phase.Name:
                if (t == "?")
                {
                    ctx.Msg("Blocks: " + string.Join(", ", ctx.Document.Blocks.Keys));
                    return CommandResult.Continue;
                }
                return NhanTen(t, ctx);
        }
        return CommandResult.Continue;
    }

    /// <summary>
    /// Tuỳ chọn gõ ở dòng hỏi chỉ-điểm-chèn (bước InsertPoint). Mỗi tuỳ chọn đưa bước
    /// Scale hoặc Rotation lên trước khi chỉ điểm chèn; tham số nào đã gõ thì bỏ qua,
    /// chưa gõ thì hỏi ở sau (SauDiemChen) như thường.
    /// </summary>
    private CommandResult TuyChonTruocDiem(string t, CommandContext ctx)
    {
        // Options are matched case-insensitively. Unknown text leaves the step unchanged.
        switch (t.ToUpperInvariant())
        {
            case "S":
                _phase = Phase.HoiTiLe;
                ExpectsNumericText = true;
                Prompt = $"{Name} - tỉ lệ <{_tiLe:0.###}>:";
                return CommandResult.Continue;
            case "R":
                _phase = Phase.HoiGocXoay;
                ExpectsNumericText = true;
                Prompt = $"{Name} - góc xoay theo độ <{_gocXoayRad * 180 / Math.PI:0.###}>:";
                return CommandResult.Continue;
            case "X":
                _phase = Phase.HoiTiLeXTruoc; ExpectsNumericText = true;
                Prompt = $"Tỉ lệ X <{_tiLe:0.###}>:";
                return CommandResult.Continue;
            case "Y":
                _phase = Phase.HoiTiLeYTruoc; ExpectsNumericText = true;
                Prompt = $"Tỉ lệ Y <{_tiLe:0.###}>:";
                return CommandResult.Continue;
            case "XYZ":
                // Cờ theo dõi: XYZ xong sẽ quay lại chỉ-điểm-chèn thay vì sang hỏi
                // góc xoay (xem XongXyz).
                _xyzTruocDiem = true;
                return HoiTiLeXCuaXYZ();
            case "Z":
                _phase = Phase.HoiTiLeZ; ExpectsNumericText = true;
                Prompt = "Tỉ lệ Z <1>:";
                return CommandResult.Continue;
            case "B":
                // BASE: hỏi điểm gốc MỚI cho khối, trong hệ toạ độ của khối; điểm ấy sẽ
                // nằm đúng chỗ chỉ điểm chèn.
                _phase = Phase.HoiDiemGoc;
                ExpectsNumericText = false;
                Prompt = "Chỉ điểm gốc mới cho khối:";
                ctx.Msg($"{Name}: điểm gốc mới tính theo hệ toạ độ của khối (lệch so với điểm gốc định nghĩa); điểm ấy sẽ nằm đúng chỗ chỉ điểm chèn.");
                return CommandResult.Continue;
            case "E":
                // E and RE only set flags and stay on the point prompt, so they can be combined
                // with other options in any order.
                _no = true;
                ctx.Msg($"{Name}: khối sẽ được nổ thành đối tượng rời ngay sau khi chèn.");
                return CommandResult.Continue;
            case "RE":
                _lap = true;
                ctx.Msg($"{Name}: chèn lặp — sau mỗi bản hỏi điểm chèn tiếp, Enter để xong.");
                return CommandResult.Continue;
        }
        return CommandResult.Continue;
    }

    private void HoiTen(CommandContext ctx)
    {
        _phase = Phase.Name;
        var macDinh = ctx.Settings.InsertName;
        // The remembered name is offered as the default only if that block still exists.
        Prompt = macDinh.Length > 0 && ctx.Document.Blocks.ContainsKey(macDinh)
            ? $"Tên block hoặc [?] <{macDinh}>:"
            : "Tên block hoặc [?]:";
    }

    private CommandResult NhanTen(string ten, CommandContext ctx)
    {
        if (string.IsNullOrEmpty(ten) || !ctx.Document.Blocks.ContainsKey(ten))
        {
            ctx.Msg($"Không có block '{ten}'.");
            return CommandResult.Continue;
        }
        _name = ten;
        // Remember the accepted name as the default for the next run.
        ctx.Settings.InsertName = ten;
        return VeBuocChiDiem();
    }

    private bool DocTiLe(string t, CommandContext ctx, out double v)
    {
        // Zero is rejected because DatTiLeCoDau divides by the X magnitude. Negative values are
        // allowed and mean mirroring.
        if (NumberInput.TryParse(t, out v) && double.IsFinite(v) && v != 0) return true;
        ctx.Msg($"{Name}: tỉ lệ phải là số dương hoặc số âm khác không.");
        return false;
    }

    private bool DocGoc(string t, CommandContext ctx, out double deg)
    {
        // Any finite angle is accepted, including values beyond 360 and negative values.
        if (NumberInput.TryParse(t, out deg) && double.IsFinite(deg)) return true;
        ctx.Msg($"{Name}: góc xoay phải là số (độ).");
        return false;
    }

    private CommandResult VeBuocChiDiem()
    {
        _phase = Phase.InsertPoint;
        ExpectsNumericText = false;
        Prompt = "Chỉ điểm chèn hoặc [B=điểm gốc/S=tỉ lệ/X/Y/Z/R=góc xoay/E=nổ/RE=lặp]:";
        return CommandResult.Continue;
    }

    private CommandResult HoiTiLeX()
    {
        _phase = Phase.TiLeX;
        ExpectsNumericText = true;
        Prompt = $"Tỉ lệ X, chỉ góc đối diện hoặc [C=góc đối diện/XYZ] <{_tiLe:0.###}>:";
        return CommandResult.Continue;
    }

    private CommandResult HoiGocDoiDien()
    {
        _phase = Phase.GocDoiDien;
        ExpectsNumericText = false;
        Prompt = "Chỉ góc đối diện:";
        return CommandResult.Continue;
    }

    private CommandResult HoiTiLeXCuaXYZ()
    {
        _phase = Phase.TiLeXCuaXYZ;
        ExpectsNumericText = true;
        Prompt = $"Tỉ lệ X <{_tiLe:0.###}>:";
        return CommandResult.Continue;
    }

    private CommandResult HoiTiLeYCuaXYZ()
    {
        _phase = Phase.TiLeYCuaXYZ;
        ExpectsNumericText = true;
        Prompt = "Tỉ lệ Y <lấy theo X>:";
        return CommandResult.Continue;
    }

    private CommandResult HoiTiLeZCuaXYZ()
    {
        _phase = Phase.TiLeZCuaXYZ;
        ExpectsNumericText = true;
        Prompt = "Tỉ lệ Z <lấy theo X>:";
        return CommandResult.Continue;
    }

    private CommandResult HoiTiLeY()
    {
        _phase = Phase.TiLeY;
        ExpectsNumericText = true;
        Prompt = "Tỉ lệ Y <lấy theo X>:";
        return CommandResult.Continue;
    }

    private CommandResult HoiTiLeChung()
    {
        _phase = Phase.TiLeChung;
        ExpectsNumericText = true;
        Prompt = $"Tỉ lệ chung XYZ <{_tiLe:0.###}>:";
        return CommandResult.Continue;
    }

    private CommandResult HoiGocXoay()
    {
        _phase = Phase.GocXoay;
        ExpectsNumericText = true;
        RubberBandFrom = _insertPoint;
        Prompt = $"Góc xoay <{_gocXoayRad * 180 / Math.PI:0.###}>:";
        return CommandResult.Continue;
    }

    private CommandResult SauDiemChen(CommandContext ctx)
    {
        // INSERT without the dash never asks scale or rotation after the point. It uses whatever
        // was set before, or 1 and 0.
        if (!HoiSauDiem)
            return SangThuocTinh(ctx);
        // E sau chỉ-điểm-chèn: chưa đặt tỉ lệ thì chỉ hỏi một tỉ lệ chung.
        if (_no)
        {
            // With E, a single uniform scale is asked unless S or X was already given before the
            // point.
            if (!_daDatTiLe && !_daDatTiLeX) return HoiTiLeChung();
            return SauTiLe(ctx);
        }
        if (_daDatTiLe) return SauTiLe(ctx);
        if (!_daDatTiLeX) return HoiTiLeX();
        return SauTiLeX(ctx);
    }

    private CommandResult SauTiLeX(CommandContext ctx)
    {
        // Y is asked only when neither S nor an earlier Y answer exists.
        if (!_daDatTiLe && !_daQuaY) return HoiTiLeY();
        return SauTiLe(ctx);
    }

    private CommandResult SauTiLe(CommandContext ctx)
    {
        if (!_daDatGoc) return HoiGocXoay();
        return SauGocXoay(ctx);
    }

    private CommandResult XongXyz(CommandContext ctx)
    {
        // XYZ đặt trước chỉ-điểm-chèn: xong thì quay về chỉ điểm, tỉ lệ coi như đã đặt;
        // không có cờ này thì sang bước góc xoay.
        if (!_xyzTruocDiem) return SauTiLe(ctx);
        // Clear the flag so a later XYZ typed after the point continues to rotation.
        _xyzTruocDiem = false;
        // After XYZ, X and Y count as set, so the scale steps after the point are skipped.
        _daDatTiLe = true;
        return VeBuocChiDiem();
    }

    private CommandResult SauGocXoay(CommandContext ctx)
    {
        // Leave numeric mode before attribute prompts or the final insert.
        ExpectsNumericText = false;
        return SangThuocTinh(ctx);
    }

    /// <summary>
    /// Tỉ lệ tính từ góc đối diện của khung so với khung bao của khối. Dấu của tỉ lệ
    /// theo hướng từ điểm chèn tới góc đối diện; tỉ lệ Y chỉ đặt riêng khi khác X.
    /// </summary>
    internal static KhungKetQua TiLeTuKhung(ProjectDocument doc, string ten,
        Vec2 diemChen, Vec2 gocDoiDien,
        out double tiLeX, out double? tiLeY, out double rongKhoi, out double caoKhoi)
    {
        tiLeX = 1.0; tiLeY = null; rongKhoi = 0; caoKhoi = 0;
        // The sign of each component gives the direction of the frame from the insertion point,
        // and so the sign of that axis's scale.
        var chenh = gocDoiDien - diemChen;
        // Coincident points are checked before the block is measured, so a zero-length pick
        // reports TrungDiem even for a block with no geometry.
        if (chenh.Length < 1e-9) return KhungKetQua.TrungDiem;
        if (!KhungBaoKhoi(doc, ten, out rongKhoi, out caoKhoi)) return KhungKetQua.KhoiKhongHinh;
        // Width is the divisor for the X scale. A block with zero width cannot yield a ratio, even
        // if it has height.
        if (rongKhoi < 1e-9) return KhungKetQua.KhoiRongKhong;
        var khungRong = Math.Abs(chenh.X);
        var khungCao = Math.Abs(chenh.Y);
        if (khungRong < 1e-9) return KhungKetQua.KhungThangHang;
        // For example, a 4×2 block with a corner delta of (-8,6) gives X scale -2.
        tiLeX = (chenh.X < 0 ? -1.0 : 1.0) * khungRong / rongKhoi;
        // A zero block height or a flat frame leaves Y following X instead of dividing by zero or
        // forcing Y to 0.
        if (caoKhoi > 1e-9 && khungCao > 1e-9)
        {
            var yDich = (chenh.Y < 0 ? -1.0 : 1.0) * khungCao / caoKhoi;
            // Continuing the example, Y is 6/2 = 3, which differs from -2, so Y is stored
            // separately. A delta of (8,4) gives 2 and 2, and tiLeY stays null.
            if (Math.Abs(yDich - tiLeX) > 1e-6) tiLeY = yDich;
        }
        return KhungKetQua.Ok;
    }

    /// <summary>Tỉ lệ Y âm thì đảo dấu cả X lẫn Y và xoay thêm nửa vòng; tỉ lệ Y và Z
    /// lưu tương đối so với độ lớn tỉ lệ X, dấu X còn lại thành cờ soi gương.</summary>
    internal static void DatTiLeCoDau(CadBlockReference br, double sx, double sy, double? z, double gocRad)
    {
        // The magnitude is taken before any sign flip, so Scale is always positive. DocTiLe
        // rejects zero, so the divisions below never divide by zero.
        var doLon = Math.Abs(sx);
        // A mirror about X plus a half turn equals a mirror about Y. A negative Y is therefore
        // turned into a negative X and a rotation of pi. For example, sx=2, sy=-3 gives Scale 2,
        // TiLeY 1.5, SoiGuong true, and the rotation plus pi.
        if (sy < 0)
        {
            sx = -sx; sy = -sy;
            gocRad += Math.PI;
        }
        br.Scale = doLon;
        br.TiLeY = sy / doLon;
        // Z is stored relative to the X magnitude like Y. Null means it follows X, which gives a
        // ratio of 1.
        br.TiLeZ = z == null ? 1.0 : z.Value / doLon;
        // After the flip, only the sign of X is left to record, and it is kept as the mirror flag.
        br.SoiGuong = sx < 0;
        br.RotationRad = gocRad;
    }

    /// <summary>
    /// Enter ở mỗi bước: lấy giá trị mặc định rồi sang bước kế tiếp.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.Name:
            {
                var ten = ctx.Settings.InsertName;
                // Enter reuses the remembered name only if the block still exists. Otherwise the
                // step stays in place.
                if (ten.Length > 0 && ctx.Document.Blocks.ContainsKey(ten)) return NhanTen(ten, ctx);
                ctx.Msg($"{Name}: cần tên block (gõ ? để liệt kê).");
                return CommandResult.Continue;
            }
            case Phase.AttrPrompt:
                // Enter lấy giá trị mặc định của attribute đang hỏi.
                return AcceptAttrValue("", ctx);
            case Phase.HoiTiLe:
                // Enter accepts the current scale as set, so no scale question follows the point.
                _daDatTiLe = true;
                return VeBuocChiDiem();
            case Phase.HoiGocXoay:
                _daDatGoc = true;
                return VeBuocChiDiem();
            case Phase.HoiTiLeXTruoc:
                _daDatTiLeX = true;
                return VeBuocChiDiem();
            case Phase.HoiTiLeYTruoc:
                // Enter clears any separate Y, so Y follows X, and it is still counted as
                // answered.
                _tiLeYDat = null; _daQuaY = true;
                return VeBuocChiDiem();
            case Phase.HoiTiLeZ:
            case Phase.HoiDiemGoc:
                return VeBuocChiDiem();
            case Phase.TiLeX:
                return SauTiLeX(ctx);
            case Phase.TiLeY:
            case Phase.TiLeChung:
                return SauTiLe(ctx);
            case Phase.GocXoay:
                return SauGocXoay(ctx);
            case Phase.GocDoiDien:
                // Chưa chỉ góc đối diện: quay về hỏi tỉ lệ X.
                ctx.Msg($"{Name}: chưa chỉ góc đối diện — hỏi lại tỉ lệ X.");
                // An empty Enter on the corner step returns to the X prompt instead of advancing.
                return HoiTiLeX();
            case Phase.TiLeXCuaXYZ:
                return HoiTiLeYCuaXYZ();
            case Phase.TiLeYCuaXYZ:
                return HoiTiLeZCuaXYZ();
            case Phase.TiLeZCuaXYZ:
                // Enter for Z leaves it null, so Z follows X.
                _tiLeZDat = null;
                return XongXyz(ctx);
            case Phase.LapDiem:
                ChotNhomLap(ctx);
                ctx.Msg($"{Name}: đã chèn {_soBanDaChen} bản.");
                return CommandResult.Completed;
        }
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Góc xoay có thể tới từ một điểm chỉ trên màn hình, trái hẳn các bước nhập
        // tỉ lệ chỉ nhận số. Góc có gốc tại điểm chèn; hai điểm trùng nhau chẳng có hướng nào.
        if (_phase == Phase.GocXoay)
        {
            var huong = point - _insertPoint;
            // Coincident points give no direction, so the step stays in place and a number or
            // another point is requested.
            if (huong.Length < 1e-9)
            {
                ctx.Msg($"{Name}: điểm trùng điểm chèn, không ra hướng — gõ số độ hoặc bấm điểm khác.");
                return CommandResult.Continue;
            }
            // Atan2 gives radians in (-pi, pi], measured from the insertion point toward the pick.
            _gocXoayRad = Math.Atan2(huong.Y, huong.X);
            return SauGocXoay(ctx);
        }
        // In the X-scale step, a pick is taken as the opposite corner directly, without typing C
        // first.
        if (_phase == Phase.TiLeX || _phase == Phase.GocDoiDien) return TiLeTuGocDoiDien(point, ctx);
        // Các bước nhập tỉ lệ chỉ nhận số; chỉ điểm khi đó chỉ nhắc lại.
        if (_phase == Phase.HoiTiLe || _phase == Phase.HoiTiLeXTruoc || _phase == Phase.HoiTiLeYTruoc
            || _phase == Phase.HoiTiLeZ || _phase == Phase.TiLeY || _phase == Phase.TiLeChung
            || _phase == Phase.TiLeXCuaXYZ || _phase == Phase.TiLeYCuaXYZ || _phase == Phase.TiLeZCuaXYZ)
        {
            ctx.Msg($"{Name}: gõ số tỉ lệ — bước này chỉ nhận số.");
            return CommandResult.Continue;
        }
        if (_phase == Phase.HoiGocXoay)
        {
            ctx.Msg($"{Name}: gõ số độ cho góc xoay.");
            return CommandResult.Continue;
        }
        if (_phase == Phase.HoiDiemGoc)
        {
            _diemGocMoi = point;
            ctx.Msg($"{Name}: điểm gốc mới ({point.X:0.###},{point.Y:0.###}) theo hệ khối.");
            return VeBuocChiDiem();
        }
        if (_phase == Phase.LapDiem)
        {
            // Vòng lặp: block có thể bị xoá/đổi tên giữa chừng (undo) thì đừng insert rỗng.
            if (!ctx.Document.Blocks.ContainsKey(_name!))
            {
                ctx.Msg($"Không có block '{_name}' nữa.");
                ChotNhomLap(ctx);
                return CommandResult.Cancelled;
            }
            _insertPoint = point;
            // Vòng lại dùng y hệt giá trị thuộc tính vừa hỏi, không hỏi lại.
            return FinishInsert(ctx, _giaTriDaHoi ?? FillDefaults(_attdefs));
        }
        // Picks in any other phase, or before a name is chosen, are ignored.
        if (_phase != Phase.InsertPoint || _name == null) return CommandResult.Continue;
        // The name is checked again at pick time, because the block may have been removed since it
        // was accepted.
        if (!ctx.Document.Blocks.ContainsKey(_name))
        {
            ctx.Msg($"Không có block '{_name}'.");
            return CommandResult.Continue;
        }
        _insertPoint = point;
        return SauDiemChen(ctx);
    }

    /// <summary>
    /// Tỉ lệ lấy theo khung từ điểm chèn tới góc đối diện so với khung bao của khối,
    /// đều (tỉ lệ Y lấy theo X) hay riêng mỗi trục (khi khung mang chiều cao riêng).
    /// </summary>
    private CommandResult TiLeTuGocDoiDien(Vec2 gocDoiDien, CommandContext ctx)
    {
        var ketQua = TiLeTuKhung(ctx.Document, _name!, _insertPoint, gocDoiDien,
            out var tiLeX, out var tiLeY, out var rongKhoi, out var caoKhoi);
        // The delta is recomputed only for the frame size in the message. The scales come from
        // TiLeTuKhung.
        var chenh = gocDoiDien - _insertPoint;
        switch (ketQua)
        {
            case KhungKetQua.TrungDiem:
                ctx.Msg($"{Name}: góc đối diện trùng điểm chèn, không ra khung — gõ số tỉ lệ hoặc bấm điểm khác.");
                return HoiTiLeX();
            case KhungKetQua.KhoiKhongHinh:
                ctx.Msg($"{Name}: khối '{_name}' không có hình để đo khung bao — gõ số tỉ lệ.");
                return HoiTiLeX();
            case KhungKetQua.KhoiRongKhong:
                ctx.Msg($"{Name}: khối '{_name}' có bề rộng 0, không chia được tỉ lệ từ khung — gõ số tỉ lệ.");
                return HoiTiLeX();
            case KhungKetQua.KhungThangHang:
                ctx.Msg($"{Name}: góc đối diện thẳng hàng với điểm chèn theo X, khung không có bề rộng — gõ số tỉ lệ hoặc bấm điểm khác.");
                return HoiTiLeX();
        }
        var khungRong = Math.Abs(chenh.X);
        var khungCao = Math.Abs(chenh.Y);
        // A null Y here means Y follows X, which clears any separate Y set earlier.
        _tiLeYDat = tiLeY;
        _tiLe = tiLeX;
        ctx.Msg(tiLeY != null
            ? $"{Name}: tỉ lệ X {tiLeX:0.###}, tỉ lệ Y {tiLeY.Value:0.###} theo khung {khungRong:0.###}×{khungCao:0.###} (khối {rongKhoi:0.###}×{caoKhoi:0.###})."
            : $"{Name}: tỉ lệ {tiLeX:0.###} theo khung {khungRong:0.###}×{khungCao:0.###} (khối {rongKhoi:0.###}×{caoKhoi:0.###}).");
        return SauTiLe(ctx);
    }

    /// <summary>Kết quả tính tỉ lệ từ góc đối diện một khung, tách riêng để soát.</summary>
    internal enum KhungKetQua { Ok, TrungDiem, KhoiKhongHinh, KhoiRongKhong, KhungThangHang }

    private enum Phase
    {
        Name,
        InsertPoint,
        HoiTiLe,
        HoiGocXoay,
        HoiTiLeXTruoc,
        HoiTiLeYTruoc,
        HoiTiLeZ,
        HoiDiemGoc,
        TiLeX,
        TiLeY,
        TiLeChung,
        GocDoiDien,
        TiLeXCuaXYZ,
        TiLeYCuaXYZ,
        TiLeZCuaXYZ,
        GocXoay,
        AttrPrompt,
        LapDiem
    }

    private CommandResult SangThuocTinh(CommandContext ctx)
    {
        // The block is checked again here because it may have been removed after the name was
        // accepted. An RE group that is open is closed before cancelling.
        if (!ctx.Document.Blocks.TryGetValue(_name!, out var blockDef))
        {
            ctx.Msg($"Không có block '{_name}' nữa.");
            ChotNhomLap(ctx);
            return CommandResult.Cancelled;
        }
        // Lấy các attdef của khối, bỏ những cái không có tag.
        _attdefs = AttsyncCommand.CollectAttdefs(blockDef)
            .Where(a => !string.IsNullOrWhiteSpace(a.Tag))
            .ToList();
        // With no tagged attdefs, the empty defaults are passed and nothing is asked.
        if (_attdefs.Count == 0)
            return FinishInsert(ctx, FillDefaults(_attdefs));
        // E: nổ ngay sau khi chèn nên không hỏi giá trị.
        if (_no) return FinishInsert(ctx, FillDefaults(_attdefs));
        // Tắt ATTREQ thì bỏ hỏi, giá trị lấy mặc định block.
        if (!ctx.Settings.AttReq) return FinishInsert(ctx, FillDefaults(_attdefs));
        // Attdef hằng hoặc đặt sẵn thì không hỏi.
        _attdefsHoi = _attdefs.Where(d => !d.Constant && !d.Preset).ToList();

        // Không còn ô nhập nào thì chèn luôn.
        if (_attdefsHoi.Count == 0)
            return FinishInsert(ctx, FillDefaults(_attdefs));

        // Hỏi từng tag trên dòng lệnh như AutoCAD: "Giá trị <mặc định>:". Enter lấy
        // mặc định.
        _attrValues.Clear();
        // Seed every tag with its default, so constant and preset tags, which are never asked,
        // still carry values into FinishInsert.
        foreach (var kv in FillDefaults(_attdefs)) _attrValues[kv.Key] = kv.Value;
        _attrIndex = 0;
        _phase = Phase.AttrPrompt;
        PromptCurrentAttr();
        return CommandResult.Continue;
    }

    private void PromptCurrentAttr()
    {
        // Prompt rỗng thì hỏi bằng tag.
        var def = _attdefsHoi[_attrIndex];
        var cau = string.IsNullOrWhiteSpace(def.Prompt) ? def.Tag : def.Prompt;
        // Giá trị thuộc tính là chữ tự do, không phải số.
        ExpectsFreeText = true;
        ExpectsNumericText = false;
        Prompt = string.IsNullOrEmpty(def.DefaultValue)
            ? $"{cau}:"
            : $"{cau} <{def.DefaultValue}>:";
    }

    private CommandResult AcceptAttrValue(string text, CommandContext ctx)
    {
        var def = _attdefsHoi[_attrIndex];
        // An empty answer takes the default. Other text is kept as typed, without trimming,
        // because OnText routes attribute input here before trimming.
        _attrValues[def.Tag] = string.IsNullOrEmpty(text) ? def.DefaultValue : text;
        _attrIndex++;
        if (_attrIndex >= _attdefsHoi.Count)
            return FinishInsert(ctx, new Dictionary<string, string>(_attrValues, StringComparer.OrdinalIgnoreCase));
        PromptCurrentAttr();
        return CommandResult.Continue;
    }

    /// <summary>Giá trị mặc định của mọi tag, dùng chung cho E, tắt ATTREQ và RE.</summary>
    private static Dictionary<string, string> FillDefaults(
        IReadOnlyList<CadAttributeDef> attdefs)
    {
        var attributeValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var def in attdefs)
            attributeValues[def.Tag] = def.DefaultValue;
        return attributeValues;
    }

    private CommandResult FinishInsert(CommandContext ctx, Dictionary<string, string> attributeValues)
    {
        var br = new CadBlockReference
        {
            BlockName = _name!, Insertion = _insertPoint,
            LayerId = ctx.Document.CurrentLayerId,
            LevelId = ctx.Document.ActiveLevelId
        };
        // Y falls back to X when it was not set separately, which gives a uniform scale.
        DatTiLeCoDau(br, _tiLe, _tiLeYDat ?? _tiLe, _tiLeZDat, _gocXoayRad);
        // Block chèn lấy màu hiện hành.
        ColorCommand.ApplyCurrentColor(br, ctx);
        if (_diemGocMoi is { } gocMoi)
        {
            // Khối đổi điểm gốc: điểm đã chỉ tính theo hệ toạ độ khối, đổi sang toạ độ
            // bản vẽ với điểm chèn tạm bằng 0 để chỉ còn tỉ lệ/xoay.
            br.Insertion = Vec2.Zero;
            // This must run after DatTiLeCoDau, because the offset depends on the final scale,
            // mirror flag and rotation.
            br.Insertion = _insertPoint - br.RaToaDoBanVe(gocMoi);
        }
        foreach (var kv in attributeValues) br.AttributeValues[kv.Key] = kv.Value;
        // The RE group is opened once, before the first copy is added, and stays open across later
        // copies. ChotNhomLap is the only place that closes it.
        if (_lap && !_nhomLapMo)
        {
            // Một lần chèn lặp từ đầu đến Enter là một lệnh, gom để undo không lẻ từng bản.
            ctx.Undo.BeginGroup();
            _nhomLapMo = true;
        }
        if (_no)
        {
            // E: chèn rồi nổ rời ngay trong một nhóm undo (undo gỡ cả hai thứ).
            ctx.Undo.BeginGroup();
            try
            {
                ctx.AddWithUndo(br, "INSERT");
                ExplodeCommand.ExplodeBlockReferences(ctx, new List<CadBlockReference> { br });
            }
            finally { ctx.Undo.EndGroup(Name); }
        }
        else ctx.AddWithUndo(br, "INSERT");
        _soBanDaChen++;
        // Without RE, the command ends after the single copy.
        if (!_lap) return CommandResult.Completed;
        // RE: giữ giá trị thuộc tính đã hỏi, vòng lại chỉ hỏi điểm chèn tiếp.
        _giaTriDaHoi = attributeValues;
        _phase = Phase.LapDiem;
        ExpectsNumericText = false;
        ExpectsFreeText = false;
        // Clear the rubber band from the rotation step so the loop prompt does not draw from the
        // previous insertion point.
        RubberBandFrom = null;
        Prompt = "Chỉ điểm chèn tiếp (Enter=xong):";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Khép nhóm undo của RE. Gọi khi xong, Cancel, hoặc block biến mất giữa
    /// chừng, chỉ một lần (cờ _nhomLapMo).
    /// </summary>
    private void ChotNhomLap(CommandContext ctx)
    {
        // This guard keeps EndGroup to one call per opened group, even when cancel follows a
        // finished or failed loop.
        if (!_nhomLapMo) return;
        _nhomLapMo = false;
        // Đóng nhóm với tên lệnh: một lần undo gỡ hết cả mẻ RE.
        ctx.Undo.EndGroup(Name);
    }

    /// <summary>
    /// Hủy giữa chừng: nhóm undo của các bản đã chèn thì đóng lại, các bản đó giữ nguyên.
    /// </summary>
    public override void OnCancel(CommandContext ctx)
    {
        // Close the RE group before the base cancel runs. Copies already placed remain and undo as
        // one unit.
        ChotNhomLap(ctx);
        base.OnCancel(ctx);
    }
}
