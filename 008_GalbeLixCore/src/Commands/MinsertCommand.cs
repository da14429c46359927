/*
 * Runs the MINSERT command as a step machine: it takes the name of a block the document holds, an
 * insertion point, a scale, a rotation, a row and column count and spacings, then adds one
 * CadArray whose single source is a CadBlockReference to that block. Typed text, Enter and picked
 * points arrive in OnText or OnPoint, which branch on _buoc, move it forward and set Prompt for
 * the next step. Scale, rotation and base point can be set through keywords before the point is
 * given. The flags _daDatTiLe and _daDatGoc then make the later scale and rotation prompts be
 * skipped. Start must run first, because it resets the scale, rotation, grid and base-point state
 * a previous run may have left.
 */
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

public sealed class MinsertCommand : CadCommandBase
{
    /// <summary>
    /// Each value is one prompt. HoiS, HoiXTruoc, HoiYTruoc, HoiZTruoc, HoiR and HoiB are reached
    /// only from the point step. GocDoiDien, TiLeY and the XyzX to XyzZ chain start only from TiLe.
    /// </summary>
    private enum Buoc { Ten, Diem, HoiS, HoiXTruoc, HoiYTruoc, HoiZTruoc, HoiR, HoiB, TiLe, GocDoiDien, TiLeY, XyzX, XyzY, XyzZ, GocXoay, SoHang, SoCot, CachHang, CachCot }
    private Buoc _buoc;
    private string _ten = "";
    private Vec2 _diem;
    /// <summary>
    /// X factor, and also the Y factor whenever _tiLeY is null. Start sets it to 1, and Enter at a
    /// scale prompt keeps its current value.
    /// </summary>
    private double _tiLe = 1;
    // TILEY/TILEZ — tỉ lệ riêng theo trục, bỏ trống là theo X lúc chèn.
    private double? _tiLeY;
    /// <summary>
    /// Passed on to DatTiLeCoDau as it stands, null included.
    /// </summary>
    private double? _tiLeZ;
    /// <summary>
    /// Kept in radians; prompts convert to and from degrees, so 90 typed becomes about 1.5708.
    /// </summary>
    private double _gocRad;
    private int _soHang = 1;
    private int _soCot = 1;
    /// <summary>
    /// May be negative. Column spacing has no field and goes straight into Chot as an argument.
    /// </summary>
    private double _cachHang;
    // SCALE/XYZ trong quy trình MINSERT.
    private bool _daDatTiLe;          // đã chốt tỉ lệ trước điểm chèn?
    private bool _daDatGoc;           // đã chốt góc xoay trước điểm chèn?

    // BASEPOINT — điểm trong hệ toạ độ của khối sẽ nằm đúng chỗ điểm chèn
    // thay cho điểm gốc định nghĩa.
    private Vec2? _diemGocMoi;

    public override string Name => Ten;
    private const string Ten = "MINSERT";

    public override void Start(CommandContext ctx)
    {
        // _ten and _diem are not reset here; each is written before it is read, the name at the
        // first step and the point before any scale, corner or grid step.
        _buoc = Buoc.Ten;
        _tiLe = 1; _tiLeY = null; _tiLeZ = null; _gocRad = 0; _soHang = 1; _soCot = 1; _cachHang = 0;
        _daDatTiLe = false; _daDatGoc = false;
        _diemGocMoi = null;
        Prompt = "Tên khối để chèn:";
        ctx.Msg("MINSERT — chèn khối thành lưới hàng × cột, ra một đối tượng duy nhất.");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Points only count in the point, base-point and scale steps; in any other step they are
        // ignored and the step stays.
        switch (_buoc)
        {
            case Buoc.Diem:
                _diem = point;
                return SauDiem();
            case Buoc.HoiB:
                // BASEPOINT qua chỉ điểm — nhận luôn.
                _diemGocMoi = point;
                // After the base point the command goes back to the point prompt, so B can still
                // be followed by S, R or the insertion point itself.
                return VeBuocChiDiem();
            // TILE-PICK — ở bước tỉ lệ hoặc góc đối diện, điểm chỉ ra cho tỉ lệ
            // theo khung.
            case Buoc.GocDoiDien:
            // A point picked at the scale prompt is taken as the opposite corner straight away,
            // without typing C first.
            case Buoc.TiLe:
                return TiLeTuGocDoiDien(point, ctx);
            default:
                return CommandResult.Continue;
        }
    }

    // SCALE/ROTATE đã chốt thì không hỏi lại — thẳng sang bước kế tiếp.
    private CommandResult SauDiem() => _daDatTiLe ? SauTiLe() : HoiTiLeX();

    private CommandResult HoiTiLeX()
    {
        // Also the return path after a failed corner pick, which leaves _tiLe unchanged.
        _buoc = Buoc.TiLe; ExpectsNumericText = true;
        Prompt = $"Tỉ lệ X, chỉ góc đối diện hoặc [C=góc đối diện/XYZ] <{_tiLe:0.###}>:";
        return CommandResult.Continue;
    }

    // Sau khi có tỉ lệ (1 số, theo khung, hoặc 3 số theo trục) thì qua góc/lưới.
    private CommandResult SauTiLe()
        => _daDatGoc ? SauGoc() : HoiGoc();

    private CommandResult SauGoc()
    {
        _buoc = Buoc.SoHang; ExpectsNumericText = true; Prompt = "Số hàng <1>:";
        return CommandResult.Continue;
    }

    private CommandResult VeBuocChiDiem()
    {
        // ExpectsNumericText goes false here, as in the other steps that wait for a point.
        _buoc = Buoc.Diem; ExpectsNumericText = false;
        Prompt = "Chỉ điểm chèn hoặc [B=điểm gốc/S=tỉ lệ/X/Y/Z/R=góc xoay]:";
        return CommandResult.Continue;
    }

    private CommandResult TiLeTuGocDoiDien(Vec2 goc, CommandContext ctx)
    {
        // The four results handled below each print a reason and return to the X scale prompt; any
        // other result falls through and uses the out values.
        var ket = InsertCommand.TiLeTuKhung(ctx.Document, _ten, _diem, goc,
            out var tiLeX, out var tiLeY, out var rongKhung, out var xaKhung);
        switch (ket)
        {
            case InsertCommand.KhungKetQua.TrungDiem:
                ctx.Msg("MINSERT: góc đối diện trùng điểm chèn, không ra khung — gõ số tỉ lệ hoặc bấm điểm khác.");
                return HoiTiLeX();
            case InsertCommand.KhungKetQua.KhoiKhongHinh:
                ctx.Msg($"MINSERT: khối '{_ten}' không có hình để đo khung bao — gõ số tỉ lệ.");
                return HoiTiLeX();
            case InsertCommand.KhungKetQua.KhoiRongKhong:
                ctx.Msg($"MINSERT: khối '{_ten}' có bề rộng 0, không chia được tỉ lệ từ khung — gõ số tỉ lệ.");
                return HoiTiLeX();
            case InsertCommand.KhungKetQua.KhungThangHang:
                ctx.Msg("MINSERT: góc đối diện thẳng hàng với điểm chèn theo X, khung không có bề rộng — gõ số tỉ lệ hoặc bấm điểm khác.");
                return HoiTiLeX();
        }
        // toX and toY only feed the message; the factors themselves come from the out values.
        var khung = goc - _diem;
        var toX = Math.Abs(khung.X);
        var toY = Math.Abs(khung.Y);

        _tiLe = tiLeX;
        // tiLeY may come back null, in which case Chot uses tiLeX for Y as well; Z is cleared
        // because a 2D frame gives no Z.
        _tiLeY = tiLeY;
        _tiLeZ = null;
        ctx.Msg(tiLeY is { } chot
            ? $"{Ten}: tỉ lệ X {tiLeX:0.###}, tỉ lệ Y {chot:0.###} theo khung {toX:0.###}×{toY:0.###} (khối {rongKhung:0.###}×{xaKhung:0.###})."
            : $"{Ten}: tỉ lệ {tiLeX:0.###} theo khung {toX:0.###}×{toY:0.###} (khối {rongKhung:0.###}×{xaKhung:0.###}).");
        return SauTiLe();
    }

    // Các tuỳ chọn trước khi chỉ điểm chèn: SCALE/X/Y/Z, ROTATE, BASEPOINT —
    // chỉ số hay từ khoá hỏi lại.
    private CommandResult TuyChonTruocDiem(string s, CommandContext ctx)
    {
        // Matching ignores case, so "s" and "Scale" both work. Any other text that is not a
        // coordinate pair leaves the step unchanged and prints a hint.
        switch (s.ToUpperInvariant())
        {
            case "SCALE":
            case "S":
                _buoc = Buoc.HoiS; ExpectsNumericText = true;
                Prompt = $"{Ten} - tỉ lệ <{_tiLe:0.###}>:";
                return CommandResult.Continue;
            case "X":
                _buoc = Buoc.HoiXTruoc; ExpectsNumericText = true;
                Prompt = $"Tỉ lệ X <{_tiLe:0.###}>:";
                return CommandResult.Continue;
            case "Y":
                _buoc = Buoc.HoiYTruoc; ExpectsNumericText = true;
                Prompt = $"Tỉ lệ Y <{_tiLe:0.###}>:";
                return CommandResult.Continue;
            case "Z":
                _buoc = Buoc.HoiZTruoc; ExpectsNumericText = true;
                Prompt = "Tỉ lệ Z <1>:";
                return CommandResult.Continue;
            case "ROTATE":
            case "R":
                _buoc = Buoc.HoiR; ExpectsNumericText = true;
                Prompt = $"{Ten} - góc xoay theo độ <{_gocRad * 180.0 / Math.PI:0.###}>:";
                return CommandResult.Continue;
            case "BASEPOINT":
            case "B":
                _buoc = Buoc.HoiB; ExpectsNumericText = false;
                Prompt = "Chỉ điểm gốc mới cho khối:";
                ctx.Msg("MINSERT: điểm gốc mới tính theo hệ toạ độ của khối (lệch so với điểm gốc định nghĩa); điểm ấy sẽ nằm đúng chỗ chỉ điểm chèn.");
                return CommandResult.Continue;
            default:
                ctx.Msg("MINSERT: chỉ một điểm trên màn hình hoặc gõ toạ độ x,y.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Enter is handled as empty text, which most steps read as accepting the shown default.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => OnText(string.Empty, ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text becomes empty, so every step below sees a trimmed, non-null string.
        var s = (text ?? string.Empty).Trim();
        switch (_buoc)
        {
            case Buoc.Ten:
                if (s.Length == 0) { ctx.Msg($"{Ten}: cần tên khối."); return CommandResult.Continue; }
                // The name is checked against the document's Blocks dictionary using that
                // dictionary's own key comparison.
                if (!ctx.Document.Blocks.ContainsKey(s))
                { ctx.Msg($"{Ten}: không có khối tên '{s}'. Gõ INSERT rồi Enter để xem danh sách khối."); return CommandResult.Continue; }
                _ten = s;
                return VeBuocChiDiem();

            case Buoc.Diem:
                // TryDiem is tried before the keywords, so "1,5" here is the point (1, 5) and
                // never a number.
                if (!TryDiem(s, out var p))
                {
                    // SCALE / ROTATE trước khi chỉ điểm — chỉ số hay từ khoá hỏi
                    // lại (tỉ lệ có cả X/Y/Z).
                    return TuyChonTruocDiem(s, ctx);
                }
                return OnPoint(p, ctx);

            case Buoc.HoiS:
                // SCALE riêng, không lạm dụng nhánh hợp lưới.
                if (!DocTiLe(s, ctx, out var tayS)) return CommandResult.Continue;
                // S sets X and Y to the same value and clears Z. X alone differs: it keeps Y at 1
                // when Y is unset.
                _tiLe = tayS; _tiLeY = tayS; _tiLeZ = null; _daDatTiLe = true;
                ctx.Msg($"{Ten}: tỉ lệ {tayS:0.###}");
                return VeBuocChiDiem();

            case Buoc.TiLe:
                if (s.Equals("C", StringComparison.OrdinalIgnoreCase) || s.Equals("CORNER", StringComparison.OrdinalIgnoreCase))
                {
                    _buoc = Buoc.GocDoiDien;
                    ExpectsNumericText = false;
                    Prompt = "Chỉ góc đối diện:";
                    return CommandResult.Continue;
                }
                // XYZ — ba bước tỉ lệ, mỗi bước bỏ trống theo giá trị hiện hành.
                if (s.Equals("XYZ", StringComparison.OrdinalIgnoreCase))
                {
                    _buoc = Buoc.XyzX;
                    Prompt = $"Tỉ lệ X <{_tiLe:0.###}>:";
                    return CommandResult.Continue;
                }
                // Empty input keeps _tiLe. A bad number keeps the step so the user can type again.
                if (s.Length > 0)
                {
                    if (!DocTiLe(s, ctx, out var vTiLe)) return CommandResult.Continue;
                    _tiLe = vTiLe;
                }
                // Empty input at the next step leaves _tiLeY as it is, which after Start is null,
                // so Y follows X: typing 2 then Enter gives X 2 and Y 2.
                _buoc = Buoc.TiLeY;
                Prompt = "Tỉ lệ Y <lấy theo X>:";
                return CommandResult.Continue;

            case Buoc.TiLeY:
                if (s.Length > 0)
                {
                    if (!DocTiLe(s, ctx, out var yTiLe)) return CommandResult.Continue;
                    _tiLeY = yTiLe;
                }
                return SauTiLe();

            // XYZ: bước tỉ lệ X — rồi sang các trục khác, độc lập.
            case Buoc.XyzX:
                // Each axis step in the XYZ chain keeps its current value on empty input and
                // repeats on a bad number.
                if (s.Length > 0)
                {
                    if (!DocTiLe(s, ctx, out var xTiLe)) return CommandResult.Continue;
                    _tiLe = xTiLe;
                }
                _buoc = Buoc.XyzY;
                Prompt = "Tỉ lệ Y <lấy theo X>:";
                return CommandResult.Continue;

            case Buoc.XyzY:
                if (s.Length > 0)
                {
                    if (!DocTiLe(s, ctx, out var xyzYTiLe)) return CommandResult.Continue;
                    _tiLeY = xyzYTiLe;
                }
                _buoc = Buoc.XyzZ;
                Prompt = "Tỉ lệ Z <lấy theo X>:";
                return CommandResult.Continue;

            case Buoc.XyzZ:
                if (s.Length > 0)
                {
                    if (!DocTiLe(s, ctx, out var zTiLe)) return CommandResult.Continue;
                    _tiLeZ = zTiLe;
                    // Z is stored and passed to DatTiLeCoDau, but the message tells the user it
                    // has no effect on the 2D block.
                    ctx.Msg($"{Ten}: tỉ lệ Z {zTiLe:0.###} — bản vẽ 2D không dùng tới, khối chèn không đổi.");
                }

                // Z là bước cuối trong chuỗi XYZ — đi tiếp như sau bước tỉ lệ.
                return SauTiLe();

            // TILEX: tỉ lệ X gõ trước khi chỉ điểm chèn.
            case Buoc.HoiXTruoc:
                if (!DocTiLe(s, ctx, out var tayX)) return CommandResult.Continue;
                _tiLe = tayX;
                // Y and Z are pinned to 1 when unset, so X typed alone stretches only X: X 2 gives
                // 2 × 1 rather than 2 × 2.
                _tiLeY ??= 1;
                _tiLeZ ??= 1;
                _daDatTiLe = true;
                ctx.Msg($"{Ten}: tỉ lệ X {tayX:0.###}.");
                return VeBuocChiDiem();

            case Buoc.HoiYTruoc:
                if (!DocTiLe(s, ctx, out var tayY)) return CommandResult.Continue;
                _tiLeY = tayY;
                _tiLeZ ??= 1;
                _daDatTiLe = true;
                ctx.Msg($"{Ten}: tỉ lệ Y {tayY:0.###}");
                return VeBuocChiDiem();

            case Buoc.HoiZTruoc:
                // Bản vẽ 2D: Z chỉ được giữ, không thay đổi nội dung khối.
                if (!DocTiLe(s, ctx, out var tayZ)) return CommandResult.Continue;
                // Only the size of Z is kept; -3 becomes 3.
                _tiLeZ = Math.Abs(tayZ);
                _tiLeY ??= 1;
                _daDatTiLe = true;
                ctx.Msg($"{Ten}: tỉ lệ Z {Math.Abs(tayZ):0.###} — bản vẽ 2D không dùng tới, khối chèn không đổi.");
                return VeBuocChiDiem();

            // ROTATE: góc gõ trước khi chỉ điểm chèn, như TILEX/TILEY.
            case Buoc.HoiR:
                if (s.Length > 0)
                {
                    // Empty input keeps the current angle but still marks it as set, so the
                    // rotation prompt after the scale is skipped.
                    if (!TrySo(s, out var vGoc) || !double.IsFinite(vGoc))
                    { ctx.Msg($"{Ten}: góc xoay phải là số."); return CommandResult.Continue; }
                    _gocRad = vGoc * Math.PI / 180.0;
                }
                _daDatGoc = true;
                ctx.Msg($"{Ten}: góc xoay {_gocRad * 180.0 / Math.PI:0.###} độ");
                return VeBuocChiDiem();

            // BASEPOINT: chữ không hợp lệ thì chờ tiếp, không thả lệnh.
            case Buoc.HoiB:
                // Mong đợi một điểm trên màn hình hoặc toạ độ — xử ở OnPoint.
                return CommandResult.Continue;

            case Buoc.GocDoiDien:
                // Enter at the corner step gives up on the corner and asks for the X scale again.
                if (s.Length == 0) return HoiTiLeX();
                ctx.Msg($"{Ten}: chỉ một điểm làm góc đối diện của khung (bấm chuột hoặc gõ toạ độ), Enter để hỏi lại tỉ lệ X.");
                return CommandResult.Continue;

            case Buoc.GocXoay:
                if (s.Length > 0)
                {
                    // Empty input keeps the angle, including one set earlier through R.
                    if (!TrySo(s, out var g)) { ctx.Msg($"{Ten}: góc xoay phải là số."); return CommandResult.Continue; }
                    _gocRad = g * Math.PI / 180.0;
                }
                return SauGoc();

            case Buoc.SoHang:
                if (s.Length > 0)
                {
                    // TryDem needs a whole number of at least 1; 0, -2 and 1.5 are rejected and
                    // the prompt stays.
                    if (!TryDem(s, out var sh)) { ctx.Msg($"{Ten}: số hàng phải là số nguyên từ 1 trở lên."); return CommandResult.Continue; }
                    _soHang = sh;
                }
                _buoc = Buoc.SoCot;
                Prompt = "Số cột <1>:";
                return CommandResult.Continue;

            case Buoc.SoCot:
                if (s.Length > 0)
                {
                    if (!TryDem(s, out var sc)) { ctx.Msg($"{Ten}: số cột phải là số nguyên từ 1 trở lên."); return CommandResult.Continue; }
                    _soCot = sc;
                }
                // Spacing is asked only in directions with more than one copy: 1×4 asks only for
                // columns, 3×1 only for rows, 3×2 for both.
                if (_soHang <= 1)
                {
                    if (_soCot <= 1) return Chot(ctx, 0);   // 1 × 1 — không cần khoảng cách
                    _buoc = Buoc.CachCot;
                    return HoiCachCot();
                }
                _buoc = Buoc.CachHang;
                Prompt = "Khoảng cách giữa các hàng (mm):";
                return CommandResult.Continue;

            case Buoc.CachHang:
                // Row spacing has no default: empty text fails TrySo and the prompt repeats.
                if (!TrySo(s, out var ch)) { ctx.Msg($"{Ten}: khoảng cách hàng phải là số (âm = lưới trải xuống dưới)."); return CommandResult.Continue; }
                _cachHang = ch;
                if (_soCot <= 1) return Chot(ctx, 0);
                _buoc = Buoc.CachCot;
                return HoiCachCot();

            default:
                // This branch serves the column-spacing step. With a single column it finishes
                // without reading the text.
                if (_soCot <= 1) return Chot(ctx, 0);
                if (!TrySo(s, out var cc)) { ctx.Msg($"{Ten}: khoảng cách cột phải là số (âm = lưới trải sang trái)."); return CommandResult.Continue; }
                return Chot(ctx, cc);
        }
    }

    // Góc xoay là bước riêng sát trước số hàng.
    private CommandResult HoiGoc()
    {
        _buoc = Buoc.GocXoay; ExpectsNumericText = true;
        Prompt = $"Góc xoay (độ) <{_gocRad * 180.0 / Math.PI:0.###}>:";
        return CommandResult.Continue;
    }

    // Tỉ lệ phải là số thực hữu hạn, khác 0, kể cả âm — tỉ lệ âm lật hình,
    // vẫn là một tỉ lệ hợp lệ.
    private static bool DocTiLe(string s, CommandContext ctx, out double v)
    {
        // NaN, infinities and 0 are refused; -1 passes and is handed on as a signed factor.
        if (TrySo(s, out v) && double.IsFinite(v) && v != 0) return true;
        ctx.Msg($"{Ten}: tỉ lệ phải là số dương hoặc số âm khác không."); return false;
    }

    private CommandResult HoiCachCot()
    {
        Prompt = _soCot <= 1 ? "Enter để hoàn tất:" : "Khoảng cách giữa các cột (mm):";
        return CommandResult.Continue;
    }

    private CommandResult Chot(CommandContext ctx, double cachCot)
    {
        // The reference and the array both get the current layer, level and colour. Only the array
        // is added to the document, under the command name for undo.
        var kb = new CadBlockReference { BlockName = _ten, Insertion = _diem, LayerId = ctx.Document.CurrentLayerId, LevelId = ctx.Document.ActiveLevelId };
        // Tỉ lệ có dấu và góc xoay đặt như lệnh INSERT.
        InsertCommand.DatTiLeCoDau(kb, _tiLe, _tiLeY ?? _tiLe, _tiLeZ, _gocRad);
        // BASEPOINT: cùng cách dời insertion như lệnh INSERT.
        if (_diemGocMoi is { } goc)
        {
            // Insertion is set to zero before RaToaDoBanVe reads the reference, so the value
            // subtracted from _diem is worked out with a zero insertion rather than with _diem.
            kb.Insertion = Vec2.Zero;
            kb.Insertion = _diem - kb.RaToaDoBanVe(goc);
        }
        ColorCommand.ApplyCurrentColor(kb, ctx);
        // With one row and one column the array holds a single copy, so even a plain insert goes
        // through CadArray.
        var mang = new CadArray
        {
            SourceEntities = [kb],
            Rows = _soHang,
            Cols = _soCot,
            RowSpacing = _cachHang,
            ColSpacing = cachCot,
            LayerId = ctx.Document.CurrentLayerId,
            LevelId = ctx.Document.ActiveLevelId,
        };
        ColorCommand.ApplyCurrentColor(mang, ctx);
        ctx.AddWithUndo(mang, Ten);
        ctx.Msg($"{Ten}: đã chèn '{_ten}' thành lưới {_soHang}×{_soCot} " +
                $"({_soHang * _soCot} bản) — một đối tượng, sửa bằng ARRAYEDIT.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// The invariant culture is tried first, then the current one. "2.5" always parses, while "2,5"
    /// parses only where the current culture uses a comma as its decimal separator.
    /// </summary>
    public static bool TrySo(string s, out double v)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
           || double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out v);

    /// <summary>
    /// Parses with the invariant culture and requires a count of at least 1.
    /// </summary>
    public static bool TryDem(string s, out int n)
        => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 1;

    /// <summary>
    /// Exactly one comma is needed; "3", "1,2,3" and "1;2" all fail and leave p at zero.
    /// </summary>
    private static bool TryDiem(string s, out Vec2 p)
    {
        p = Vec2.Zero;
        var parts = s.Split(',');
        if (parts.Length != 2) return false;
        if (!TrySo(parts[0].Trim(), out var x) || !TrySo(parts[1].Trim(), out var y)) return false;
        p = new Vec2(x, y);
        return true;
    }
}
