/*
 * Runs the XREF command as a step machine: Start resets the per-run fields, and OnText, OnEnter
 * and OnPoint each dispatch on _buoc to move between prompts. The option step either starts the
 * attach/overlay flow or asks for a name pattern for the list, bind, detach, path, path-type,
 * reload and unload operations. The attach flow takes a path, then an insertion point with
 * optional S/X/Y/Z/R answers before it, then any missing X scale, Y scale and angle, and Gan hands
 * everything to Attach. Every operation that changes the document pushes LambdaUndo entries that
 * snapshot path, loaded flag, content and dependent layers before and after. Only one uniform
 * scale is kept, so Y and Z answers only validate input and print messages.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// XREF — gắn tham chiếu ngoại vào bản vẽ hiện hành.
/// Tuỳ chọn [?/B/D/P/T/R/U/O/A]:
///   ? = liệt kê; B = gộp; D = tách; P = đổi đường dẫn; T = đổi kiểu đường dẫn;
///   R = nạp lại; U = gỡ nạp; O = phủ; A = gắn (mặc định).
///
/// Trước khi chỉ điểm chèn:
///   S → tỉ lệ chung; X/Y/Z → tỉ lệ từng trục (bản vẽ 2D không dùng tới Z);
///   R = góc xoay.
/// </summary>
public sealed class XrefCommand : CadCommandBase
{
    /// <summary>
    /// Empty input at this prompt is treated as A, both in TuyChon (the "" case) and in OnEnter.
    /// </summary>
    private const string NhacTuyChon = "Tuỳ chọn xref [?/B=gộp/D=tách/P=đường dẫn/T=kiểu đường dẫn/R=nạp lại/U=gỡ nạp/O=phủ/A=gắn] <A>:";
    private const string NhacKieuDuong = "Kiểu đường dẫn mới [F=đầy đủ/R=tương đối/N=chỉ tên tệp]:";
    /// <summary>
    /// Current step; OnText, OnEnter and OnPoint all switch on it, so each helper that asks a new
    /// question must set it before returning Continue.
    /// </summary>
    private Buoc _buoc;
    /// <summary>
    /// Trimmed, unquoted path exactly as typed; Gan returns Cancelled when it is still null or
    /// empty.
    /// </summary>
    private string? _duong;
    /// <summary>
    /// True when the flow was started with O (overlay) rather than A; passed straight to Attach.
    /// </summary>
    private bool _phu;
    private Vec2 _diemChen;
    /// <summary>
    /// The single uniform scale given to Attach; the S, X (before or after the point) steps write
    /// it, while Y answers are never stored here.
    /// </summary>
    private double _tiLe = 1;
    /// <summary>
    /// Stored in radians; typed answers are in degrees and converted, picked points give Atan2
    /// directly.
    /// </summary>
    private double _gocRad;
    /// <summary>
    /// Record options already answered before the insertion point, so SauDiemChen and SauTiLe skip
    /// asking them again; Enter on a pre-point prompt also sets them, accepting the shown default.
    /// </summary>
    private bool _daDatTiLe, _daDatGoc, _daDatTiLeX;
    /// <summary>
    /// Non-null once Y was answered before the point; SauTiLeX then skips the Y prompt and the
    /// TiLeX step compares the new X against it.
    /// </summary>
    private double? _tiLeYDat;
    /// <summary>
    /// Set by ChonXrefDoiDuong and read by DoiDuongDan; null there means the selection step was
    /// never reached.
    /// </summary>
    private CadXref? _xrefDoiDuong; // P — xref đang đổi đường dẫn (chờ đường mới)
    /// <summary>
    /// Holds every xref matched at the T step; DoiKieuDuong converts all of them with the one
    /// chosen path style.
    /// </summary>
    private List<CadXref> _xrefDoiKieu = new(); // T — xref được chọn đổi kiểu đường dẫn
    public override string Name => "XREF";

    /// <summary>
    /// Steps named ...Truoc are answered before the insertion point and always return to DiemChen;
    /// TiLeX, TiLeY and GocXoay follow the point in that order.
    /// </summary>
    private enum Buoc { TuyChon, DuongDan, DiemChen, HoiTiLeTruoc, HoiGocTruoc, HoiTiLeXTruoc, HoiTiLeYTruoc, HoiTiLeZ, TiLeX, TiLeY, GocXoay, TenLietKe, TenGop, TenTach, TenNapLai, TenGoNap, TenDoiDuong, DuongDanMoi, TenKieuDuong, KieuDuongMoi }
    private enum KieuDuong { DayDu, TuongDoi, ChiTen }

    public override void Start(CommandContext ctx)
    {
        // Every field is reset so a reused command instance does not carry scale, angle or
        // selections over from the previous run.
        _buoc = Buoc.TuyChon; _duong = null; _phu = false;
        _diemChen = Vec2.Zero; _tiLe = 1; _gocRad = 0;
        _daDatTiLe = _daDatGoc = _daDatTiLeX = false; _tiLeYDat = null;
        _xrefDoiDuong = null; _xrefDoiKieu = new();
        ExpectsFreeText = false;
        ExpectsNumericText = false;
        RubberBandFrom = null;
        Prompt = NhacTuyChon;
        ctx.Msg("XREF");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Trimmed text for option and number steps; the path steps receive the raw text because
        // they trim whitespace and quotes themselves.
        var t = (text ?? "").Trim();
        switch (_buoc)
        {
            case Buoc.TuyChon:
                return TuyChon(t, ctx);

            case Buoc.DuongDan:
                return NhanDuongDan(text ?? "", ctx);

            case Buoc.DiemChen:
                return TuyChonTruocDiem(t, ctx);

            case Buoc.HoiTiLeTruoc:
                // A rejected number leaves _buoc unchanged, so the same prompt is simply answered
                // again.
                if (!DocTiLe(t, ctx, out var tlS)) return CommandResult.Continue;
                _tiLe = tlS; _daDatTiLe = true;
                ctx.Msg($"XREF: tỉ lệ {tlS:0.###}");
                return VeBuocChiDiem();

            case Buoc.HoiGocTruoc:
                if (!DocGoc(t, ctx, out var deg)) return CommandResult.Continue;
                // Degrees to radians, e.g. 90 becomes π/2 ≈ 1.5708.
                _gocRad = deg * Math.PI / 180; _daDatGoc = true;
                ctx.Msg($"XREF: góc xoay {deg:0.###} độ");
                return VeBuocChiDiem();

            case Buoc.HoiTiLeXTruoc:
                if (!DocTiLe(t, ctx, out var tlXs)) return CommandResult.Continue;
                _tiLe = tlXs; _daDatTiLeX = true;
                return VeBuocChiDiem();

            case Buoc.HoiTiLeYTruoc:
                if (!DocTiLe(t, ctx, out var tlYs)) return CommandResult.Continue;
                // The typed Y is only checked against the current X; the stored Y answer is the
                // current X scale, which marks Y as settled while the scale stays uniform.
                BaoNeuYKhacX(tlYs, ctx);
                _tiLeYDat = _tiLe;
                return VeBuocChiDiem();

            case Buoc.HoiTiLeZ:
                if (!DocTiLe(t, ctx, out var tlZs)) return CommandResult.Continue;
                // Z is validated and reported, then discarded.
                ctx.Msg($"XREF: tỉ lệ Z {tlZs:0.###} — bản vẽ 2D không dùng tới.");
                return VeBuocChiDiem();

            case Buoc.TiLeX:
                if (!DocTiLe(t, ctx, out var tlX)) return CommandResult.Continue;
                // Example: Y answered as 1 before the point, then X typed as 2 here; the
                // difference exceeds 1e-9, a message is shown and 2 becomes the scale.
                if (_tiLeYDat is { } yDat2 && Math.Abs(tlX - yDat2) > 1e-9)
                    ctx.Msg($"XREF: tỉ lệ Y khác X chưa hỗ trợ (xref chỉ có một tỉ lệ đều) — dùng tỉ lệ X {tlX:0.###}.");
                _tiLe = tlX;
                // SauTiLeX either asks Y, asks the angle, or returns Chained, which NoiTiep turns
                // into the final Gan.
                return NoiTiep(SauTiLeX(), ctx);

            case Buoc.TiLeY:
                if (!DocTiLe(t, ctx, out var tlL)) return CommandResult.Continue;
                BaoNeuYKhacX(tlL, ctx);
                // The Y answer after the point only triggers the mismatch message; _tiLe is left
                // as X.
                return NoiTiep(SauTiLe(), ctx);

            case Buoc.GocXoay:
                if (!DocGoc(t, ctx, out var d)) return CommandResult.Continue;
                _gocRad = d * Math.PI / 180;
                return Gan(ctx);

            case Buoc.TenLietKe:
                return LietKe(t, ctx);
            case Buoc.TenGop:
                return GopTheoTen(t, ctx);
            case Buoc.TenTach:
                return TachTheoTen(t, ctx);
            case Buoc.TenNapLai:
                return NapLaiTheoTen(t, ctx);
            case Buoc.TenGoNap:
                return GoNapTheoTen(t, ctx);
            case Buoc.TenDoiDuong:
                return ChonXrefDoiDuong(t, ctx);
            case Buoc.DuongDanMoi:
                return DoiDuongDan(text ?? "", ctx);
            case Buoc.TenKieuDuong:
                return ChonXrefDoiKieu(t, ctx);
            case Buoc.KieuDuongMoi:
                return DoiKieuDuong(t, ctx);
        }
        return CommandResult.Continue;
    }

    private CommandResult TuyChon(string t, CommandContext ctx)
    {
        // Uppercasing with the invariant culture lets "a", "A" and "attach" match the same case.
        switch (t.ToUpperInvariant())
        {
            case "ATTACH" or "A" or "": return HoiDuongDan(phu: false);
            case "OVERLAY" or "O": return HoiDuongDan(phu: true);
            // Unlike the other name steps, the list step accepts plain Enter, which OnEnter turns
            // into the pattern "*".
            case "?":
                _buoc = Buoc.TenLietKe;
                ExpectsFreeText = true;
                Prompt = "Tên xref cần liệt kê <*>:";
                return CommandResult.Continue;
            case "BIND" or "B":
                return HoiTen(Buoc.TenGop,
                    "Tên xref cần gộp thành khối:");
            case "DETACH" or "D":
                return HoiTen(Buoc.TenTach,
                    "Tên xref cần tách:");
            case "PATH" or "P":
                return HoiTen(Buoc.TenDoiDuong,
                    "Tên xref cần đổi đường dẫn:");
            case "PATHTYPE" or "T":
                return HoiTen(Buoc.TenKieuDuong,
                    "Tên xref cần đổi kiểu đường dẫn (được dùng * ?):");
            case "RELOAD" or "R":
                return HoiTen(Buoc.TenNapLai,
                    "Tên xref cần nạp lại:");
            case "UNLOAD" or "U":
                return HoiTen(Buoc.TenGoNap,
                    "Tên xref cần gỡ nạp:");
            default:
                ctx.Msg("XREF: chỉ nhận ?, B, D, P, T, R, U, O, A — hoặc Enter = A (gắn).");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Clears numeric mode because the next answer is a file path that may contain digits.
    /// </summary>
    private CommandResult HoiDuongDan(bool phu)
    {
        _phu = phu;
        _buoc = Buoc.DuongDan;
        ExpectsFreeText = true;
        ExpectsNumericText = false;
        Prompt = phu ? "Tên tệp cần phủ:" : "Tên tệp cần gắn:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Shared entry for all name-pattern steps; the chosen step decides which handler OnText calls
    /// with the typed pattern.
    /// </summary>
    private CommandResult HoiTen(Buoc buoc, string nhac)
    {
        _buoc = buoc;
        ExpectsFreeText = true;
        Prompt = nhac;
        return CommandResult.Continue;
    }

    private CommandResult NhanDuongDan(string text, CommandContext ctx)
    {
        // Whitespace is trimmed before the quotes, so an input like "  \"a b.dxf\" " yields a
        // b.dxf.
        var d = text.Trim().Trim('"');
        if (d.Length == 0)
        {
            ctx.Msg("XREF: cần đường dẫn tệp .zalletia.json / .dxf / .dwg.");
            return CommandResult.Continue;
        }
        if (!KiemTepCoThat(d, ctx, out var resolved))
            return CommandResult.Completed; // hủy cả lệnh
        _duong = d;
        ExpectsFreeText = false;
        var ten0 = TenTuDuong(d);
        ctx.Msg(_phu ? $"Phủ xref \"{ten0}\": {d}" : $"Gắn xref \"{ten0}\": {d}");
        // The resolved location is echoed only when it differs from the typed path, ignoring case.
        if (!string.Equals(d, resolved, StringComparison.OrdinalIgnoreCase))
            ctx.Msg($"\"{ten0}\" ở: {resolved}");
        return VeBuocChiDiem();
    }

    /// <summary>
    /// Every pre-point option returns here, so S, X, Y, Z and R can be answered in any order and
    /// repeated before a point is picked.
    /// </summary>
    private CommandResult VeBuocChiDiem()
    {
        _buoc = Buoc.DiemChen;
        ExpectsNumericText = false;
        ExpectsFreeText = false;
        RubberBandFrom = null;
        Prompt = "Chỉ điểm chèn hoặc [S=tỉ lệ/X/Y/Z/R=góc xoay]:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Only handles typed text at the insertion step; a picked point arrives through OnPoint
    /// instead.
    /// </summary>
    private CommandResult TuyChonTruocDiem(string t, CommandContext ctx)
    {
        switch (t.ToUpperInvariant())
        {
            case "S":
                _buoc = Buoc.HoiTiLeTruoc;
                ExpectsNumericText = true;
                Prompt = $"Tỉ lệ <{_tiLe:0.###}>:";
                return CommandResult.Continue;
            case "R":
                _buoc = Buoc.HoiGocTruoc;
                ExpectsNumericText = true;
                // The stored radians are converted back to degrees so the default shown matches
                // what the user types.
                Prompt = $"Góc xoay theo độ <{_gocRad * 180 / Math.PI:0.###}>:";
                return CommandResult.Continue;
            case "X":
                _buoc = Buoc.HoiTiLeXTruoc;
                ExpectsNumericText = true;
                Prompt = $"Tỉ lệ X <{_tiLe:0.###}>:";
                return CommandResult.Continue;
            case "Y":
                _buoc = Buoc.HoiTiLeYTruoc;
                ExpectsNumericText = true;
                Prompt = $"Tỉ lệ Y <{_tiLe:0.###}>:";
                return CommandResult.Continue;
            case "Z":
                _buoc = Buoc.HoiTiLeZ;
                ExpectsNumericText = true;
                Prompt = "Tỉ lệ Z <1>:";
                return CommandResult.Continue;
            default:
                ctx.Msg("XREF: chỉ một điểm chèn, hoặc S / X / Y / Z / R.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Reached after the point when neither S nor X was answered earlier; the default shown is the
    /// current _tiLe, which Enter keeps.
    /// </summary>
    private CommandResult HoiTiLeX()
    {
        _buoc = Buoc.TiLeX;
        ExpectsNumericText = true;
        Prompt = $"Tỉ lệ X <{_tiLe:0.###}>:";
        return CommandResult.Continue;
    }

    private CommandResult HoiTiLeY()
    {
        _buoc = Buoc.TiLeY;
        ExpectsNumericText = true;
        // Enter here keeps the X scale, since the Y answer never replaces it.
        Prompt = "Tỉ lệ Y <lấy theo X>:";
        return CommandResult.Continue;
    }

    private CommandResult HoiGocXoay()
    {
        _buoc = Buoc.GocXoay;
        ExpectsNumericText = true;
        // Anchoring the rubber band at the insertion point lets a picked point define the angle.
        RubberBandFrom = _diemChen; // rubber-band xoay quanh điểm chèn
        Prompt = $"Góc xoay <{_gocRad * 180 / Math.PI:0.###}>:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Example: S=2 answered before the point goes straight to SauTiLe; X answered before skips the
    /// X prompt and goes to SauTiLeX; with neither, the X scale is asked.
    /// </summary>
    private CommandResult SauDiemChen()
    {
        if (_daDatTiLe) return SauTiLe();
        if (!_daDatTiLeX) return HoiTiLeX();
        return SauTiLeX();
    }

    private CommandResult SauTiLeX()
    {
        // Y is asked only when no S was given and Y was not already answered before the point.
        if (!_daDatTiLe && _tiLeYDat is null) return HoiTiLeY();
        return SauTiLe();
    }

    /// <summary>
    /// Chained when the angle was already given, otherwise the angle prompt.
    /// </summary>
    private CommandResult SauTiLe() => _daDatGoc ? GanSauGoc() : HoiGocXoay();

    /// <summary>Đã đủ tỉ lệ và góc — báo cho NoiTiep gắn ngay.</summary>
    private static CommandResult GanSauGoc() => CommandResult.Chained;

    private void BaoNeuYKhacX(double y, CommandContext ctx)
    {
        // Tolerance 1e-9 so tiny rounding differences do not raise the message; nothing is changed
        // either way.
        if (Math.Abs(y - _tiLe) > 1e-9)
            ctx.Msg($"XREF: tỉ lệ Y khác X chưa hỗ trợ (xref chỉ có một tỉ lệ đều) — dùng tỉ lệ X {_tiLe:0.###}.");
    }

    /// <summary>Tỉ lệ xref phải là số dương hữu hạn.</summary>
    private static bool DocTiLe(string t, CommandContext ctx, out double v)
    {
        // The parsed value must also be finite, so a positive but infinite value is refused with
        // the same message.
        if (NumberInput.TryParsePositive(t, out v) && double.IsFinite(v)) return true;
        ctx.Msg("XREF: tỉ lệ phải là số dương.");
        return false;
    }

    private static bool DocGoc(string t, CommandContext ctx, out double deg)
    {
        // Any finite number is accepted, including zero and negative angles.
        if (NumberInput.TryParse(t, out deg) && double.IsFinite(deg)) return true;
        ctx.Msg("XREF: góc xoay phải là số (độ).");
        return false;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_buoc)
        {
            // Plain Enter at the first prompt starts attaching, same as typing A.
            case Buoc.TuyChon: return HoiDuongDan(phu: false);
            case Buoc.DuongDan: ctx.Msg("XREF: cần đường dẫn tệp .zalletia.json / .dxf / .dwg."); return CommandResult.Continue;
            case Buoc.DiemChen: ctx.Msg("XREF: chỉ điểm chèn."); return CommandResult.Continue;
            // Enter on a pre-point prompt keeps the current value but marks it as given, e.g. S
            // then Enter fixes the scale at 1 so no X prompt follows the point.
            case Buoc.HoiTiLeTruoc:
                _daDatTiLe = true;
                return VeBuocChiDiem();
            case Buoc.HoiGocTruoc:
                _daDatGoc = true;
                return VeBuocChiDiem();
            case Buoc.HoiTiLeXTruoc:
                _daDatTiLeX = true;
                return VeBuocChiDiem();
            case Buoc.HoiTiLeYTruoc:
                _tiLeYDat = _tiLe;
                return VeBuocChiDiem();
            case Buoc.HoiTiLeZ:
                return VeBuocChiDiem();
            // Enter keeps _tiLe as the X scale and continues the chain.
            case Buoc.TiLeX: return NoiTiep(SauTiLeX(), ctx);
            case Buoc.TiLeY: return NoiTiep(SauTiLe(), ctx);
            case Buoc.GocXoay: return Gan(ctx);

            case Buoc.TenLietKe: return LietKe("*", ctx); // Enter thuần = tất cả
            case Buoc.TenGop: case Buoc.TenTach: case Buoc.TenNapLai: case Buoc.TenGoNap: case Buoc.TenDoiDuong: case Buoc.TenKieuDuong:
                ctx.Msg("XREF: cần tên xref (gõ * cho tất cả).");
                return CommandResult.Continue;

            // Enter at the new-path prompt keeps the old path and ends the command with nothing
            // changed.
            case Buoc.DuongDanMoi: ctx.Msg("XREF: giữ nguyên đường dẫn cũ."); return CommandResult.Completed;
            case Buoc.KieuDuongMoi: ctx.Msg("XREF: không chọn kiểu — giữ nguyên đường dẫn."); return CommandResult.Completed;
        }
        return CommandResult.Continue;
    }

    /// <summary>
    /// Chained is only an internal signal that every value is known; it is turned into Gan here so
    /// no handler returns it to the caller.
    /// </summary>
    private CommandResult NoiTiep(CommandResult r, CommandContext ctx)
        => r == CommandResult.Chained ? Gan(ctx) : r;

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.DiemChen:
                _diemChen = point;
                return NoiTiep(SauDiemChen(), ctx);
            case Buoc.GocXoay:
                // Direction from the insertion point to the pick; e.g. a pick at (0,1) relative to
                // it gives Atan2(1,0) = π/2, i.e. 90 degrees.
                var huong = point - _diemChen;
                if (huong.Length < 1e-9)
                {
                    ctx.Msg("XREF: điểm trùng điểm chèn, không ra hướng — gõ số độ hoặc bấm điểm khác.");
                    return CommandResult.Continue;
                }
                _gocRad = Math.Atan2(huong.Y, huong.X);
                return Gan(ctx);
            // Numeric steps refuse picked points and keep waiting for a typed value.
            case Buoc.HoiTiLeTruoc: case Buoc.HoiTiLeXTruoc: case Buoc.HoiTiLeYTruoc:
            case Buoc.HoiTiLeZ: case Buoc.TiLeX: case Buoc.TiLeY:
                ctx.Msg("XREF: gõ số tỉ lệ — bước này chỉ nhận số.");
                return CommandResult.Continue;
            case Buoc.HoiGocTruoc:
                ctx.Msg("XREF: gõ số độ cho góc xoay.");
                return CommandResult.Continue;
        }
        return CommandResult.Continue;
    }

    /// <summary>
    /// Kết thúc lệnh XREF — luôn xoá rubber-band rồi gắn xref; mọi kết quả của
    /// Attach đều kết thúc lệnh.
    /// </summary>
    private CommandResult Gan(CommandContext ctx)
    {
        ExpectsNumericText = false;
        RubberBandFrom = null;
        // Returns Cancelled when no path was ever accepted, so Attach is never called with an
        // empty path from here.
        if (string.IsNullOrEmpty(_duong)) return CommandResult.Cancelled;
        var r = Attach(_duong, _diemChen, _tiLe, _gocRad, _phu, ctx);
        return r == CommandResult.Completed ? r : CommandResult.Completed;
    }

    /// <summary>XREF ? — liệt kê các xref có tên khớp mẫu (được dùng * ?).</summary>
    private CommandResult LietKe(string mau, CommandContext ctx)
    {
        // The pattern filter is applied to the derived display name, not to the stored path.
        var loc = MauTen.TaoBoLoc(mau);
        var ds = ExternalReferencesCommand.EnumerateXrefs(ctx).Where(x => loc(ExternalReferencesCommand.DeriveName(x))).ToList();
        // Left-aligned columns of 28, 6 and 14 characters, with the path last and unpadded.
        ctx.Msg($"{"Tên xref",-28} {"Kiểu",-6} {"Trạng thái",-14} Đường dẫn");
        foreach (var x in ds)
        {
            var name = $"\"{ExternalReferencesCommand.DeriveName(x)}\"";
            var kieu = x.IsOverlay ? "Phủ" : "Gắn";
            ctx.Msg($"{name,-28} {kieu,-6} {TrangThai(x, ctx),-14} {x.Path}");
        }
        ctx.Msg($"Tổng: {ds.Count} xref");
        return CommandResult.Completed;
    }

    private static string TrangThai(CadXref x, CommandContext ctx)
    {
        // An unloaded xref reports that state without checking the file; loaded ones are checked
        // against the drawing's resolution root.
        if (!x.IsLoaded) return "Đã gỡ nạp";
        return x.TryCheckExists(ctx.Document.GocGiaiThamChieu, out _) ? "Đã nạp" : "Không tìm thấy";
    }

    /// <summary>Tên đúng (không có * ? ,): lấy xref trùng tên; còn lại lọc theo mẫu.</summary>
    private static List<CadXref> TimTheoMau(string mau, CommandContext ctx)
    {
        // An exact-name hit wins only when the text has no *, ? or comma; otherwise, or when no
        // exact match exists, the pattern filter over all xrefs decides.
        var evrofen = ExternalReferencesCommand.FindByName(ctx, mau);
        if (evrofen is not null && !mau.Contains('*') && !mau.Contains('?') && !mau.Contains(','))
            return new() { evrofen };
        var loc = MauTen.TaoBoLoc(mau);
        return ExternalReferencesCommand.EnumerateXrefs(ctx).Where(x => loc(ExternalReferencesCommand.DeriveName(x))).ToList();
    }

    private static CommandResult BaoKhongThay(string mau, CommandContext ctx)
    {
        // Returns Completed, so a name that matches nothing ends the command rather than
        // re-prompting.
        ctx.Msg($"XREF: không tìm thấy xref '{mau}'.");
        return CommandResult.Completed;
    }

    private static CommandResult TachTheoTen(string mau, CommandContext ctx)
    {
        var ds = TimTheoMau(mau, ctx);
        if (ds.Count == 0) return BaoKhongThay(mau, ctx);
        // All matches are detached in one call, giving a single undo group for the whole pattern.
        GoXref(ctx, ds, "XREF-DETACH");
        foreach (var x in ds) ctx.Msg($"XREF: đã tách '{ExternalReferencesCommand.DeriveName(x)}'.");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Gỡ tham chiếu ngoại: xoá các xref, bỏ luôn các layer phụ thuộc không còn ai dùng
    /// — undo được, trong cùng một nhóm undo.
    /// </summary>
    public static void GoXref(CommandContext ctx, IReadOnlyList<CadXref> ds, string ten)
    {
        var doc = ctx.Document;
        // The finally block closes the undo group even if removal throws, so the group never stays
        // open.
        ctx.Undo.BeginGroup();
        try
        {
            ctx.RemoveWithUndo(ds, ten);
            // Layers are pruned after the removal, so the prune sees the document without these
            // xrefs.
            var daBo = LopThamChieu.DonLopMoCoi(doc);
            // An undo entry is added only when layers were dropped; redo removes each returned
            // layer (the second item of each pair) from doc.Layers again.
            if (daBo.Count > 0)
                ctx.Undo.Push(new LambdaUndo(ten,
                    undo: () => { LopThamChieu.TraLai(doc, daBo); ctx.Redraw(); },
                    redo: () => { foreach (var (_, l) in daBo) doc.Layers.Remove(l); ctx.Redraw(); }));
        }
        finally { ctx.Undo.EndGroup(ten); }
    }

    // R — nạp lại.
    internal static CommandResult NapLaiTheoTen(string mau, CommandContext ctx)
    {
        // Unlike detach, each matched xref gets its own undo entry rather than one group.
        var ds = TimTheoMau(mau, ctx);
        if (ds.Count == 0) return BaoKhongThay(mau, ctx);
        foreach (var x in ds)
        {
            var truoc = x.IsLoaded;
            // Content is copied before loading so the snapshot is unaffected by the reload; undo
            // and redo assign fresh copies each time so repeated toggling never shares one list.
            var noiDungTruoc = x.Content.ToList();
            // Nạp lại có thể đổi các layer phụ thuộc — chụp trước/sau để undo/redo.
            var lopTruoc = LopThamChieu.ChupLopPhuThuoc(ctx.Document);
            NapNoiDung(x, ctx);
            var sau = x.IsLoaded;
            var noiDungSau = x.Content.ToList();
            var lopSau = LopThamChieu.ChupLopPhuThuoc(ctx.Document);
            var doc = ctx.Document;
            ctx.Undo.Push(new LambdaUndo("XREF-RELOAD",
                undo: () => { x.IsLoaded = truoc; x.Content = noiDungTruoc.ToList(); LopThamChieu.TraVe(doc, lopTruoc); ctx.Redraw(); },
                redo: () => { x.IsLoaded = sau; x.Content = noiDungSau.ToList(); LopThamChieu.TraVe(doc, lopSau); ctx.Redraw(); }));
            var ten = ExternalReferencesCommand.DeriveName(x);
            // The message reports the resolved path on success or the load error, with a fallback
            // text when none was set.
            ctx.Msg(sau ? $"XREF: đã nạp lại '{ten}' ({x.ResolvedPath(ctx.Document.GocGiaiThamChieu)})."
                        : $"XREF: '{ten}' không nạp được — {x.LoadError ?? "không tìm thấy tệp"}.");
        }
        ctx.Redraw();
        return CommandResult.Completed;
    }

    // U — gỡ nạp.
    internal static CommandResult GoNapTheoTen(string mau, CommandContext ctx)
    {
        var ds = TimTheoMau(mau, ctx);
        if (ds.Count == 0) return BaoKhongThay(mau, ctx);
        foreach (var x in ds)
        {
            var ten = ExternalReferencesCommand.DeriveName(x);
            // Already-unloaded xrefs are skipped with a message and push no undo entry.
            if (!x.IsLoaded) { ctx.Msg($"XREF: '{ten}' đã ở trạng thái gỡ nạp."); continue; }
            var noiDungTruoc = x.Content.ToList();
            // Unloading empties the content and the undo entry restores the copied list.
            x.IsLoaded = false; x.Content = new();
            ctx.Undo.Push(new LambdaUndo("XREF-UNLOAD",
                undo: () => { x.IsLoaded = true; x.Content = noiDungTruoc.ToList(); ctx.Redraw(); },
                redo: () => { x.IsLoaded = false; x.Content = new(); ctx.Redraw(); }));
            ctx.Msg($"XREF: đã gỡ nạp '{ten}'.");
        }
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private static CommandResult GopTheoTen(string mau, CommandContext ctx)
    {
        var ds = TimTheoMau(mau, ctx);
        if (ds.Count == 0) return BaoKhongThay(mau, ctx);
        foreach (var x in ds)
            XBindCommand.BindXref(ctx, x);
        return CommandResult.Completed;
    }

    // P — đổi đường dẫn.
    private CommandResult ChonXrefDoiDuong(string mau, CommandContext ctx)
    {
        var ds = TimTheoMau(mau, ctx);
        if (ds.Count == 0) return BaoKhongThay(mau, ctx);
        // Changing a path needs exactly one target; with several matches the step stays open so a
        // single name can be typed.
        if (ds.Count > 1)
        {
            ctx.Msg($"XREF: mẫu '{mau}' khớp {ds.Count} xref — đổi đường dẫn từng cái một, gõ đúng một tên.");
            return CommandResult.Continue;
        }
        _xrefDoiDuong = ds[0];
        _buoc = Buoc.DuongDanMoi;
        ExpectsFreeText = true;
        // The current path is shown as the default; Enter keeps it via OnEnter.
        Prompt = $"Đường dẫn mới <{_xrefDoiDuong.Path}>:";
        return CommandResult.Continue;
    }

    private CommandResult DoiDuongDan(string text, CommandContext ctx)
    {
        var x = _xrefDoiDuong;
        if (x is null) return CommandResult.Cancelled;
        var duong = text.Trim().Trim('"');
        if (duong.Length == 0)
        {
            ctx.Msg("XREF: giữ nguyên đường dẫn cũ.");
            return CommandResult.Completed;
        }
        // A path whose file is missing ends the command without touching the xref.
        if (!KiemTepCoThat(duong, ctx, out _))
            return CommandResult.Completed;
        // Old path, loaded flag, content and dependent layers are captured before any change so
        // undo can restore them together.
        var duongCu = x.Path; var daNapCu = x.IsLoaded; var noiDungCu = x.Content.ToList();
        var doc = ctx.Document;
        var lopCu = LopThamChieu.ChupLopPhuThuoc(doc);
        // NapNoiDung works on the xref object, so the new path must be assigned before it runs.
        x.Path = duong;
        NapNoiDung(x, ctx);
        var daNapMoi = x.IsLoaded; var noiDungMoi = x.Content.ToList();
        var lopMoi = LopThamChieu.ChupLopPhuThuoc(doc);
        ctx.Undo.Push(new LambdaUndo("XREF-PATH",
            undo: () => { x.Path = duongCu; x.IsLoaded = daNapCu; x.Content = noiDungCu.ToList(); LopThamChieu.TraVe(doc, lopCu); ctx.Redraw(); },
            redo: () => { x.Path = duong; x.IsLoaded = daNapMoi; x.Content = noiDungMoi.ToList(); LopThamChieu.TraVe(doc, lopMoi); ctx.Redraw(); }));
        ctx.Msg($"XREF: '{ExternalReferencesCommand.DeriveName(x)}' → {duong}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    // T — kiểu đường dẫn (đầy đủ ⇄ tương đối ⇄ chỉ tên).
    private CommandResult ChonXrefDoiKieu(string mau, CommandContext ctx)
    {
        // Several matches are allowed here; all of them receive the same path style.
        var ds = TimTheoMau(mau, ctx);
        if (ds.Count == 0) return BaoKhongThay(mau, ctx);
        _xrefDoiKieu = ds;
        _buoc = Buoc.KieuDuongMoi;
        // Free text is off because the answer is a single letter or keyword.
        ExpectsFreeText = false;
        Prompt = NhacKieuDuong;
        return CommandResult.Continue;
    }

    private CommandResult DoiKieuDuong(string t, CommandContext ctx)
    {
        KieuDuong? kieu = t.ToUpperInvariant() switch
        {
            "F" or "FULL" => KieuDuong.DayDu,
            "R" or "RELATIVE" => KieuDuong.TuongDoi,
            "N" or "NONE" => KieuDuong.ChiTen,
            _ => null
        };
        if (kieu is null)
        {
            ctx.Msg("XREF: chỉ nhận F, R hoặc N — Enter để thôi.");
            return CommandResult.Continue;
        }
        var goc = ctx.Document.GocGiaiThamChieu;
        // The drawing's directory is derived from the resolution root; it stays null when the
        // drawing has no root yet.
        var docDir = string.IsNullOrWhiteSpace(goc) ? null
            : Path.GetDirectoryName(Path.GetFullPath(goc));
        // Relative paths need the drawing's directory, so without it nothing is changed and the
        // command ends.
        if (kieu == KieuDuong.TuongDoi && docDir is null)
        {
            ctx.Msg("XREF: bản vẽ chưa lưu nên chưa có thư mục gốc để tính đường tương đối — lưu bản vẽ trước rồi đổi sang R. Không đổi gì.");
            return CommandResult.Completed;
        }
        // Tính trước toàn bộ danh sách đổi, tính xong mới gán.
        var ban = new List<(CadXref x, string goc, string moi)>();
        foreach (var x in _xrefDoiKieu)
        {
            var duong = x.Path; var tenx = ExternalReferencesCommand.DeriveName(x);
            // Every style is computed from the fully resolved location, not from the currently
            // stored text.
            var dayDu = x.ResolvedPath(goc);
            string? moi = kieu switch
            {
                KieuDuong.DayDu => Path.IsPathRooted(dayDu) ? Path.GetFullPath(dayDu) : null,
                KieuDuong.ChiTen => Path.GetFileName(dayDu),
                _ => DuongTuongDoi(dayDu, docDir!) // docDir != null đã được bảo đảm ở trên
            };
            // A null result means the full path could not be resolved, or for the relative style,
            // that the file sits on another drive.
            if (moi is null)
                ctx.Msg(kieu == KieuDuong.DayDu
                    ? $"XREF: '{tenx}' — chưa giải được đường dẫn '{duong}' ra đầy đủ (bản vẽ chưa lưu), giữ nguyên."
                    : $"XREF: '{tenx}' nằm khác ổ đĩa với bản vẽ, không viết tương đối được — giữ nguyên.");
            else if (string.Equals(moi, duong, StringComparison.Ordinal))
                ctx.Msg($"XREF: '{tenx}' đã ở kiểu này: {duong}");
            else ban.Add((x, duong, moi));
        }
        // Assignment happens only after all conversions are computed, so one undo entry covers
        // every change.
        foreach (var (x, _, moi) in ban) x.Path = moi;
        if (ban.Count > 0)
        {
            // The list is copied so the undo and redo closures keep their own record of old and
            // new paths.
            var doi = ban.ToList();
            ctx.Undo.Push(new LambdaUndo("XREF-PATHTYPE",
                undo: () => { foreach (var (x, goc2, _) in doi) x.Path = goc2; ctx.Redraw(); },
                redo: () => { foreach (var (x, _, moi2) in doi) x.Path = moi2; ctx.Redraw(); }));
        }
        foreach (var (x, _, moi) in ban)
        {
            var ten = ExternalReferencesCommand.DeriveName(x);
            ctx.Msg($"XREF: '{ten}' → {moi}");
            // Each changed xref is rechecked; a name-only path, for example, may no longer find
            // the file from the drawing's root.
            if (!x.TryCheckExists(goc, out var thu))
                ctx.Msg($"XREF: cảnh báo — với đường mới, '{ten}' không còn tìm thấy tệp (tìm ở: {thu}).");
        }
        ctx.Msg($"XREF: {ban.Count} đường dẫn đã đổi kiểu.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Tính đường TƯƠNG ĐỐI của <paramref name="dayDu"/> đối với thư mục của bản vẽ gốc —
    /// null khi không tính ra đường tương đối hợp lệ (chưa giải được đường đầy đủ, hoặc khác ổ đĩa).
    /// </summary>
    private static string? DuongTuongDoi(string dayDu, string docDir)
    {
        if (!Path.IsPathRooted(dayDu)) return null; // chưa giải được đường dẫn ra đầy đủ (bản vẽ chưa lưu)
        // Example on Windows: docDir C:\proj and file C:\proj\ref\a.dxf give ref\a.dxf, returned
        // as .\ref\a.dxf; file C:\lib\b.dxf gives ..\lib\b.dxf, returned unchanged.
        var rel = Path.GetRelativePath(docDir, Path.GetFullPath(dayDu));
        // Khác ổ đĩa: GetRelativePath trả về đường tuyệt đối
        if (Path.IsPathRooted(rel)) return null;
        // Đường nằm trong thư mục bản vẽ: thêm tiền tố "." + dấu phân cách
        return rel.StartsWith("..", StringComparison.Ordinal) ? rel : "." + Path.DirectorySeparatorChar + rel;
    }

    private static string TenTuDuong(string duong)
        => XBindCommand.DeriveBlockName(new CadXref { Path = duong });

    /// <summary>
    /// Đường dẫn có thật? (tự giải tương đối so bản vẽ gốc — cảnh báo "chưa lưu" cho
    /// đường dẫn tương đối mà bản vẽ chưa có gốc).
    /// </summary>
    private static bool KiemTepCoThat(string duong, CommandContext ctx, out string resolved)
    {
        var goc = ctx.Document.GocGiaiThamChieu;
        // The typed path is resolved against the drawing's root before the existence check.
        resolved = CadXref.ResolvePath(duong, goc);
        if (File.Exists(resolved)) return true;
        // The "save first" hint is given only for a relative path when the drawing has no root;
        // otherwise the message shows the resolved path and adds the typed one when they differ.
        if (string.IsNullOrWhiteSpace(goc) && !Path.IsPathRooted(duong))
            ctx.Msg($"XREF: không tìm thấy '{duong}'. Lưu dự án trước để giải đường dẫn tương đối, hoặc dùng đường dẫn tuyệt đối.");
        else ctx.Msg(string.Equals(duong, resolved, StringComparison.OrdinalIgnoreCase)
            ? $"XREF: không tìm thấy tệp '{resolved}' — không gắn."
            : $"XREF: không tìm thấy tệp '{resolved}' (đường dẫn nhập: '{duong}') — không gắn.");
        return false;
    }

    /// <summary>
    /// Nạp nội dung xref qua XrefResolver nếu đã cài, không thì chỉ kiểm tồn tại tệp.
    /// </summary>
    private static void NapNoiDung(CadXref x, CommandContext ctx)
    {
        if (XrefResolver.IsInstalled) { XrefResolver.Load(ctx.Document, x); return; }
        // Without a resolver the content is cleared, any earlier error is reset, and the loaded
        // flag just reflects whether the file exists.
        x.Content = new();
        x.LoadError = null;
        x.IsLoaded = x.TryCheckExists(ctx.Document.GocGiaiThamChieu, out _);
        if (!x.IsLoaded)
            x.LoadError = $"Không tìm thấy file tham chiếu: {x.ResolvedPath(ctx.Document.GocGiaiThamChieu)}";
    }

    /// <summary>
    /// Gắn (A) hay phủ (O) xref.
    /// </summary>
    public static CommandResult Attach(string pathInput, CommandContext ctx)
        => Attach(pathInput, Vec2.Zero, 1, ctx);

    /// <summary>
    /// Path-only overload: attaches at the origin with scale 1; this overload passes rotation 0 and
    /// attach rather than overlay.
    /// </summary>
    public static CommandResult Attach(string pathInput, Vec2 insertion, double scale, CommandContext ctx)
        => Attach(pathInput, insertion, scale, 0, false, ctx);

    public static CommandResult Attach(string pathInput, Vec2 insertion, double scale,
        double rotationRad, bool overlay, CommandContext ctx)
    {
        // Empty paths and invalid scales return Continue, while a missing file returns Cancelled;
        // the scale test !(scale > 0) also rejects NaN.
        var d = (pathInput ?? "").Trim().Trim('"');
        if (d.Length == 0) { ctx.Msg("XREF: cần đường dẫn tệp .zalletia.json / .dxf / .dwg."); return CommandResult.Continue; }
        if (!(scale > 0) || !double.IsFinite(scale)) { ctx.Msg("XREF: tỉ lệ phải là số dương."); return CommandResult.Continue; }
        if (!KiemTepCoThat(d, ctx, out var resolved))
            return CommandResult.Cancelled;

        // IsLoaded starts true; NapNoiDung below sets the real state after the entity is added.
        var x = new CadXref
        {
            // Giữ NGUYÊN đường dẫn người dùng đã gõ — không lưu đường đã giải.
            Path = d,
            Insertion = insertion, Scale = scale, RotationRad = rotationRad,
            IsOverlay = overlay, IsLoaded = true,
            // Dùng layer hiện hành, không có thì layer "0".
            LayerId = ctx.Document.CurrentLayer?.Id ?? ctx.Document.GetOrCreateLayer("0").Id,
            LevelId = ctx.Document.ActiveLevelId
        };
        ColorCommand.ApplyCurrentColor(x, ctx);
        var doc = ctx.Document;
        // The layer snapshot is taken before the group opens and before loading, so undo can bring
        // back the layer set as it was.
        var lopTruoc = LopThamChieu.ChupLopPhuThuoc(doc);
        // Adding the entity, loading its content and restoring layers share one undo group, so a
        // single undo reverses the whole attach.
        ctx.Undo.BeginGroup();
        try
        {
            ctx.AddWithUndo(x, "XREF");
            NapNoiDung(x, ctx);
            var lopSau = LopThamChieu.ChupLopPhuThuoc(doc);
            // Nạp xref có thể thêm layer phụ thuộc — undo/redo trả lại đúng tập layer.
            ctx.Undo.Push(new LambdaUndo("XREF",
                undo: () => { LopThamChieu.TraVe(doc, lopTruoc); },
                redo: () => { LopThamChieu.TraVe(doc, lopSau); }));
        }
        finally { ctx.Undo.EndGroup("XREF"); }
        var ten = ExternalReferencesCommand.DeriveName(x);
        // The scale suffix appears only when it differs from 1 by at least 1e-9, the angle only
        // when it is at least 1e-12 rad; e.g. (10,5), scale 2, π/2 shows "(10,5, tỉ lệ 2, góc
        // 90°)".
        ctx.Msg(!x.IsLoaded ? $"XREF: \"{ten}\" đã gắn nhưng không nạp được nội dung — {x.LoadError ?? "không đọc được tệp"}."
            : $"\"{ten}\" đã nạp: {resolved} ({insertion.X:0.###},{insertion.Y:0.###}{(Math.Abs(scale - 1) < 1e-9 ? "" : $", tỉ lệ {scale:0.###}")}{(Math.Abs(rotationRad) < 1e-12 ? "" : $", góc {rotationRad * 180 / Math.PI:0.###}°")})");
        ctx.Redraw();
        // Completed is returned even when loading failed, because the xref entity has still been
        // added.
        return CommandResult.Completed;
    }
}
