/*
 * Runs an interactive leader command: it collects vertices by point picks, optionally collects
 * text lines, and then adds one leader entity with undo. Which prompt is active is decided by
 * three pieces of state: the setup step, the wrap-width flag and the text flag. OnPoint, OnEnter
 * and OnText each branch on that state in the same order. A command named QLEADER also gets a
 * setup step, a vertex limit, angle-constrained picks and text-reuse rules; any other name behaves
 * as plain LEADER. The setup step writes arrow kind and size into the shared settings, and
 * KieuMacDinh and CoMacDinh read them back when the leader is built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

public sealed class LeaderCommand : CadCommandBase
{
    public const int SoDiemToiDaQLeader = 3;

    /// <summary>
    /// True once point picking is over and typed lines are being collected into _lines.
    /// </summary>
    private bool _waitingText;
    /// <summary>
    /// True while asking for the wrap width, which comes before the text lines; cleared by
    /// SangDongChu.
    /// </summary>
    private bool _hoiBeRong;
    /// <summary>
    /// Khong means points are being picked; Kieu and Co are the arrow-kind and arrow-size
    /// questions, in that order.
    /// </summary>
    private BuocThietLap _thietLap;
    /// <summary>
    /// Wrap width from the width step; 0 means the joined text is not wrapped.
    /// </summary>
    private double _beRongChu;
    private readonly string _name;
    /// <summary>
    /// Kept from Start because RangBuocDiemChuot gets no context; while null, picked points pass
    /// through unchanged.
    /// </summary>
    private DraftingSettings? _caiDat;
    private enum BuocThietLap { Khong, Kieu, Co }

    public const double CoMuiTenToiDa = 1e6;

    public LeaderCommand(string name = "LEADER") => _name = name;
    public override string Name => _name;

    /// <summary>
    /// The QLEADER-only behaviour is switched on purely by the constructor name, compared without
    /// regard to case.
    /// </summary>
    private bool LaQLeader => _name.Equals("QLEADER", StringComparison.OrdinalIgnoreCase);
    private readonly List<Vec2> _vertices = new();
    private readonly List<string> _lines = new();

    /// <summary>
    /// Resets every per-run field so the same instance can be started again with no leftover
    /// vertices, lines or flags.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _caiDat = ctx.Settings;
        _vertices.Clear();
        _lines.Clear();
        _waitingText = false;
        _hoiBeRong = false;
        _beRongChu = 0;
        RubberBandFrom = null;
        HoiDiemDau();
        ctx.Msg($"{Name} — mũi tên + đường dẫn + text");
    }

    private void HoiDiemDau()
    {
        _thietLap = BuocThietLap.Khong;
        ExpectsNumericText = false;
        ExpectsFreeText = false;
        Prompt = LaQLeader
            ? "Chỉ đầu mũi tên hoặc [S=thiết lập] <S>:"
            : "Chỉ đầu mũi tên (arrow tip):";
    }

    /// <summary>
    /// When the dialog returns null, settings stay as they were and the command goes back to the
    /// first prompt; otherwise the dialog result is written to settings and summarised.
    /// </summary>
    private CommandResult SangThietLap(CommandContext ctx)
    {
        // Có hộp thoại thiết lập QLEADER và FileDia bật thì dùng hộp thoại;
        // không thì rơi về phần hỏi dòng lệnh bên dưới.
        if (ctx.HopThoaiThietLapQLeader is { } hop && ctx.Settings.FileDia)
        {
            var ketQua = hop(ThietLapQLeader.Doc(ctx.Settings));
            if (ketQua != null)
            {
                ketQua.Ghi(ctx.Settings);
                ctx.Msg($"{Name}: đầu mũi tên = {KieuDauMutDuongDan.Ten(KieuMacDinh(ctx))}, " +
                        $"cỡ = {SoGon(CoMacDinh(ctx))}.");
            }
            HoiDiemDau();
            return CommandResult.Continue;
        }
        // Command-line fallback: the kind is asked as free text, so both a list number and a name
        // reach NhanThietLap.
        _thietLap = BuocThietLap.Kieu;
        ExpectsNumericText = false;
        ExpectsFreeText = true;
        var danhSach = string.Join(", ", KieuDauMutDuongDan.TatCa.Select(
            (m, i) => $"{(i + 1).ToString(CultureInfo.InvariantCulture)} {m.Ten}"));
        ctx.Msg("Các kiểu đầu mũi tên: " + danhSach);
        Prompt = $"Kiểu đầu mũi tên (số 1–20 hoặc tên) <{KieuDauMutDuongDan.Ten(KieuMacDinh(ctx))}>:";
        return CommandResult.Continue;
    }

    private void SangCoMuiTen(CommandContext ctx)
    {
        _thietLap = BuocThietLap.Co;
        ExpectsFreeText = false;
        ExpectsNumericText = true;
        Prompt = $"Cỡ mũi tên (0 = theo DIMASZ × DIMSCALE) <{SoGon(ctx.Settings.LeaderArrowSizeMm)}>:";
    }

    /// <summary>
    /// An empty answer keeps the current value and moves on. At the kind step a bad answer leaves
    /// the step unchanged so the question repeats; a good or empty one goes to the size step. After
    /// the size step the command returns to the first point prompt.
    /// </summary>
    private CommandResult NhanThietLap(string s, CommandContext ctx)
    {
        if (_thietLap == BuocThietLap.Kieu)
        {
            if (s.Length > 0)
            {
                // Chỉ nhận số trong danh sách hoặc tên kiểu — nhập lạ thì hỏi lại.
                if (!KieuDauMutDuongDan.TryDoc(s, out var kieu))
                {
                    ctx.Msg($"{Name}: không có kiểu đầu mũi tên \"{s}\" — " +
                            "gõ số 1–20 hoặc tên trong danh sách.");
                    return CommandResult.Continue;
                }
                // Stored as a block name in DIMLDRBLK; KieuMacDinh turns it back into a kind when
                // the leader is built.
                ctx.Settings.DimldrblkPath = KieuDauMutDuongDan.TenKhoi(kieu);
            }
            SangCoMuiTen(ctx);
            return CommandResult.Continue;
        }
        if (s.Length > 0)
        {
            // 0 là "để DIMASZ×DIMSCALE quyết định"; chỉ bác NaN/ÂM/quá lớn.
            if (!NumberInput.TryParse(s, out double v)
                || double.IsNaN(v) || v < 0 || v > CoMuiTenToiDa)
            {
                ctx.Msg($"{Name}: cỡ mũi tên phải là số từ 0 tới {CoMuiTenToiDa:0}.");
                return CommandResult.Continue;
            }
            // A stored 0 makes CoMacDinh fall through to the dimension style value.
            ctx.Settings.LeaderArrowSizeMm = v;
        }
        ctx.Msg($"{Name}: đầu mũi tên = {KieuDauMutDuongDan.Ten(KieuMacDinh(ctx))}, " +
                $"cỡ = {SoGon(CoMacDinh(ctx))}.");
        HoiDiemDau();
        return CommandResult.Continue;
    }

    /// <summary>
    /// Up to four decimals with invariant culture, e.g. 2.5 gives "2.5", 3.0 gives "3" and 1.23456
    /// gives "1.2346".
    /// </summary>
    private static string SoGon(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>Kiểu đầu mũi tên hiện hành — lấy từ DIMLDRBLK.</summary>
    public static DimArrowheadKind KieuMacDinh(CommandContext ctx) =>
        KieuDauMutDuongDan.TuDimldrblk(ctx.Settings.DimldrblkPath);

    /// <summary>Cỡ mũi tên hiện hành: biến QLEADER → DIMASZ×DIMSCALE → mặc định.</summary>
    public static double CoMacDinh(CommandContext ctx)
    {
        // A positive QLEADER size wins. Otherwise the effective style value is used, and a result
        // that is not positive, is infinite or is NaN becomes 100; e.g. setting 0 with a style
        // value of 2.5 gives 2.5.
        if (ctx.Settings.LeaderArrowSizeMm > 0) return ctx.Settings.LeaderArrowSizeMm;
        var cd = ctx.Document.DimStyles.GetEffective(k => k.ScaledArrowSizeMm(), 100.0);
        return cd > 0 && !double.IsInfinity(cd) ? cd : 100.0;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_thietLap != BuocThietLap.Khong)
        {
            ctx.Msg($"{Name}: bước này cần chữ hoặc số, không phải một điểm.");
            return CommandResult.Continue;
        }
        if (_waitingText || _hoiBeRong)
        {
            ctx.Msg($"{Name}: bước này cần chữ hoặc số, không phải một điểm.");
            return CommandResult.Continue;
        }
        // Each pick becomes a vertex and the rubber band's anchor.
        _vertices.Add(point);
        RubberBandFrom = point;
        // For QLEADER, reaching the vertex limit ends picking without an Enter.
        if (LaQLeader
            && _vertices.Count >= SoDiemToiDa(ctx.Settings))
            return SauBuocDiem(ctx);
        Prompt = _vertices.Count == 1
            ? "Chỉ điểm tiếp theo (Enter kết thúc):"
            : "Chỉ điểm tiếp (Enter kết thúc):";
        return CommandResult.Continue;
    }

    /// <summary>
    /// A limit of 0 or less means unlimited; a positive limit is raised to at least 2, e.g. 1 gives
    /// 2 and 3 stays 3.
    /// </summary>
    private static int SoDiemToiDa(DraftingSettings s) =>
        s.QLeaderSoDiemToiDa > 0 ? Math.Max(2, s.QLeaderSoDiemToiDa) : int.MaxValue;

    private CommandResult SauBuocDiem(CommandContext ctx)
    {
        RubberBandFrom = null;
        var s = ctx.Settings;
        // Loại chú thích "Không" → kết thúc tại điểm cuối, không hỏi chữ.
        if (s.QLeaderLoaiChuThich == LoaiChuThichQLeader.Khong)
            return ChotLeader(ctx, "");
        // Có chữ dùng lại thì dùng luôn.
        if (s.QLeaderDungLai == DungLaiChuThichQLeader.HienTai
            && s.QLeaderChuDungLai.Length > 0)
            return ChotLeader(ctx, s.QLeaderChuDungLai);
        // Asks for a wrap width first only when the QLEADER setting requests it.
        if (!s.QLeaderHoiBeRong) return SangDongChu();
        return SangBeRongChu();
    }

    private CommandResult ChotLeader(CommandContext ctx, string chu)
    {
        var s = ctx.Settings;
        // With reuse set to next time, the first non-empty text leader stores its text and
        // switches reuse to current. The next QLEADER run then finishes with that text in
        // SauBuocDiem without asking.
        if (LaQLeader && s.QLeaderDungLai == DungLaiChuThichQLeader.LanKeTiep
            && s.QLeaderLoaiChuThich == LoaiChuThichQLeader.DongChu
            && chu.Length > 0)
        {
            s.QLeaderChuDungLai = chu;
            s.QLeaderDungLai = DungLaiChuThichQLeader.HienTai;
        }
        // Text attachment and underline settings are passed only for QLEADER; LEADER gets the
        // ApplyLeader defaults.
        return ApplyLeader(ctx, _vertices, chu, TextlayerCommand.ResolveTextLayerId(ctx),
            ctx.Document.ActiveLevelId, Name,
            kieuMuiTen: KieuMacDinh(ctx),
            coMuiTenMm: CoMacDinh(ctx),
            thietLapChu: LaQLeader ? s : null);
    }

    /// <summary>
    /// Ràng buộc điểm chuột của QLEADER khi đang chờ điểm: đoạn đầu theo góc
    /// QLeaderGocDoanDau từ đầu mũi tên, đoạn hai theo QLeaderGocDoanHai từ
    /// điểm thứ hai; các trường hợp khác giữ nguyên điểm.
    /// </summary>
    public override Vec2 RangBuocDiemChuot(Vec2 p)
    {
        // Only QLEADER picks during point collection are constrained. With one vertex the first
        // segment is angled from the tip, with two the second segment is angled from the second
        // vertex, and later picks are free.
        if (!LaQLeader || _caiDat is null || _thietLap != BuocThietLap.Khong
            || _waitingText || _hoiBeRong) return p;
        return _vertices.Count switch
        {
            1 => ThietLapQLeader.RangBuoc(_caiDat.QLeaderGocDoanDau, _vertices[0], p),
            2 => ThietLapQLeader.RangBuoc(_caiDat.QLeaderGocDoanHai, _vertices[1], p),
            _ => p,
        };
    }

    /// <summary>
    /// Moves to the width step; the actual switch to text happens in OnText or OnEnter.
    /// </summary>
    private CommandResult SangBeRongChu()
    {
        _hoiBeRong = true;
        RubberBandFrom = null;
        ExpectsNumericText = true;
        Prompt = "Bề rộng chữ <0>:";
        return CommandResult.Continue;
    }

    private CommandResult SangDongChu()
    {
        _hoiBeRong = false;
        _waitingText = true;
        RubberBandFrom = null;
        ExpectsNumericText = false;
        ExpectsFreeText = true;
        Prompt = LaQLeader ? "Dòng chữ đầu:" : "Nhập nội dung leader:";
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter trống ở bước thiết lập = nhận mặc định (KieuMacDinh / CoMacDinh)
        // và sang bước tiếp.
        if (_thietLap != BuocThietLap.Khong)
            return NhanThietLap("", ctx);
        // Enter before any pick in QLEADER opens setup, matching the <S> default shown in the
        // prompt.
        if (LaQLeader && _vertices.Count == 0 && !_waitingText && !_hoiBeRong)
            return SangThietLap(ctx);
        // Enter at the width step keeps the current width and moves to text.
        if (_hoiBeRong)
            return SangDongChu();
        if (_waitingText)
        {
            // Lines are joined with newlines; wrapping uses the text height of a freshly
            // constructed CadLeader.
            var text = string.Join("\n", _lines);
            if (_beRongChu > 0)
                text = TextWrap.Wrap(text, _beRongChu, new CadLeader().TextHeight);
            return ChotLeader(ctx, text);
        }
        // Reached only while picking points, so this catches 0 or 1 vertex for LEADER and 1 for
        // QLEADER, and cancels the command.
        if (_vertices.Count < 2)
        {
            ctx.Msg($"{Name}: cần ít nhất arrow tip và một điểm nữa.");
            return CommandResult.Cancelled;
        }
        // LEADER always asks for text after picking and never asks for a width.
        if (!LaQLeader) return SangDongChu();
        // QLEADER: Enter trước khi đủ số điểm tối đa = dừng chọn điểm.
        return SauBuocDiem(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Setup answers are trimmed, so a blank answer acts like Enter and keeps the default.
        if (_thietLap != BuocThietLap.Khong)
            return NhanThietLap((text ?? "").Trim(), ctx);
        // QLEADER: "S" = thiết lập, chỉ nhận ở bước đầu (chưa có điểm nào).
        if (LaQLeader && _vertices.Count == 0 && !_waitingText && !_hoiBeRong
            && (text ?? "").Trim().Equals("S", StringComparison.OrdinalIgnoreCase))
            return SangThietLap(ctx);
        if (_hoiBeRong)
        {
            var chuBeRong = (text ?? "").Trim();
            // A blank width answer is handled like Enter and leaves the width unchanged.
            if (chuBeRong.Length == 0) return OnEnter(ctx);
            if (!NumberInput.TryParse(chuBeRong, out double v) || v < 0)
            {
                ctx.Msg($"{Name}: bề rộng chữ phải là số không âm (0 = không ngắt dòng).");
                return CommandResult.Continue;
            }
            _beRongChu = v;
            return SangDongChu();
        }
        if (!_waitingText)
        {
            ctx.Msg($"{Name}: bước này cần chỉ một điểm, hoặc Enter để sang phần chữ.");
            return CommandResult.Continue;
        }
        // A blank or whitespace-only line ends text input; non-blank lines are stored untrimmed.
        if (string.IsNullOrWhiteSpace(text)) return OnEnter(ctx);
        _lines.Add(text);
        Prompt = "Dòng chữ tiếp (Enter=xong):";
        return CommandResult.Continue;
    }

    public static bool TryCreate(
        IReadOnlyList<Vec2> vertices, string text, out CadLeader leader, out string message)
    {
        // Outputs are set first so the false path still returns a defined message, with leader set
        // to null.
        leader = null!; message = "";
        if (vertices.Count < 2)
        {
            message = "LEADER: cần ít nhất 2 điểm (arrow tip + landing).";
            return false;
        }
        // ToList copies the vertices, so later changes to the caller's list do not reach the
        // entity; null text becomes empty.
        leader = new CadLeader { Vertices = vertices.ToList(), Text = text ?? "" };
        return true;
    }

    /// <summary>
    /// Tạo leader từ các điểm và chữ rồi thêm vào bản vẽ (có undo).
    /// coMuiTenMm: 0 = DIMASZ × DIMSCALE.
    /// </summary>
    public static CommandResult ApplyLeader(
        CommandContext ctx, IReadOnlyList<Vec2> vertices, string text,
        System.Guid layerId, System.Guid levelId, string commandName = "LEADER",
        DimArrowheadKind kieuMuiTen = DimArrowheadKind.ClosedFilled, double coMuiTenMm = 0,
        DraftingSettings? thietLapChu = null)
    {
        if (!TryCreate(vertices, text, out var leader, out var message))
        {
            ctx.Msg(message);
            return CommandResult.Cancelled;
        }
        leader.ArrowKind = kieuMuiTen;
        // Negative or zero sizes are stored as 0, which the summary defines as DIMASZ × DIMSCALE.
        leader.ArrowSizeMm = coMuiTenMm > 0 ? coMuiTenMm : 0;
        // QLEADER: gắn chữ trái/phải và gạch chân dòng cuối theo thiết lập.
        if (thietLapChu is { } ch)
        {
            leader.GanChuTrai = ch.QLeaderGanChuTrai;
            leader.GanChuPhai = ch.QLeaderGanChuPhai;
            leader.GachChanDongCuoi = ch.QLeaderGachChan;
        }
        leader.LayerId = layerId;
        leader.LevelId = levelId;
        ColorCommand.ApplyCurrentColor(leader, ctx);
        LinetypeCommand.ApplyCurrentLinetype(leader, ctx);
        // Added under the command name, so undo lists it as LEADER or QLEADER.
        ctx.AddWithUndo(leader, commandName);
        ctx.Msg(leader.Text.Length == 0
            ? $"{commandName}: {leader.Vertices.Count} điểm, không chữ."
            : $"{commandName}: {leader.Vertices.Count} điểm, text=\"{leader.Text}\".");
        return CommandResult.Completed;
    }
}
