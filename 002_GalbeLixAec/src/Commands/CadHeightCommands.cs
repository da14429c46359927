using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Model;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Đổi chiều cao 3D của đối tượng đã chọn — tường, ô mở, và thang.
///
/// CHIỀU CAO VÀ CAO ĐỘ BỆ LÀ HAI THỨ KHÁC NHAU, VÀ LÀ HAI Ổ SAI KHÁC NHAU:
///   · chiều cao  = chiều dài đứng của cấu kiện (cửa cao 2200)
///   · cao độ bệ  = cửa nằm cao bao nhiêu so với mặt sàn (bệ cửa sổ 900)
/// Nhập một con số trần ("2400") là chiều cao. Muốn đặt cả hai trong một lần,
/// ghi "2400 S900" — chữ S đứng trước số là bệ. Chiều cao có thể gõ "2400" hoặc
/// "H2400"; cả hai được chấp nhận để dân CAD hay gõ "H = 2400" không bị vướng.
///
/// THANG mang cả hai lựa chọn ở lớp đúng:
///   · đổi CHIỀU CAO thang = "Khoảng cách lên" (tổng leo giữa hai tầng)
///   · đổi bệ thang        = cao độ bậc thứ nhất (chân thang chạm mặt sàn)
/// Hai việc độc lập nhau, gán chéo là dựng sai — các bậc không còn bám sàn.
///
/// Chỉ đụng tường/ô mở/thang. Khối, đa giác, dim — không có chiều cao để đổi.
/// </summary>
public sealed class AecHeightCommand : CadCommandBase
{
    /// <summary>
    /// Typed at the command line to start the height command; the selection must already be made
    /// before it is called.
    /// </summary>
    public override string Name => "AECHEIGHT";

    public override void Start(CommandContext ctx)
    {
        // Only walls, openings and stairs are kept, so a selection of blocks or polylines alone
        // counts as empty.
        var chon = LayDoiTuong(ctx).ToList();
        if (chon.Count == 0)
        {
            ctx.Msg("AECHEIGHT: chưa chọn tường, ô mở hay thang nào. Chọn trước rồi gọi lại lệnh.");
            return;
        }

        ctx.Msg($"AECHEIGHT: {chon.Count} đối tượng. {MoTa(chon, ctx)}");
        Prompt = "Chiều cao (mm), thêm S<số> đặt cao độ bệ, B<số> đặt chiều dày bản thang, 0 = theo mặc định:";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // The selection is read again here instead of being kept from Start, so anything that
        // changes the selection between the two calls is what gets edited.
        var chon = LayDoiTuong(ctx).ToList();
        if (chon.Count == 0) return CommandResult.Cancelled;

        // An input with no readable number keeps the command running so the user can type again;
        // nothing has been changed yet.
        if (!ThuTach(text, out var cao, out var be, out var banThang))
        {
            ctx.Msg("Không đọc được số. Ví dụ: 2400 hoặc 2400 S900 hoặc S900 hoặc B120.");
            return CommandResult.Continue;
        }

        // Snapshots are taken before any edit so that each undo entry pairs the entity's old state
        // with its new state.
        var truoc = chon.Select(e => e.CloneEntity()).ToList();
        int dem = 0, demBe = 0, demBan = 0;
        foreach (var d in chon)
        {
            switch (d)
            {
                case AecWall tuong:
                    // An input that holds only S or B leaves walls untouched, because the continue
                    // skips them without counting them.
                    if (!cao.HasValue) continue;          // tường không có khái niệm "bệ"
                    tuong.HeightMm = cao.Value;
                    dem++;
                    break;

                case AecStair thang:
                    // On a stair the plain number is the total rise between storeys, never the
                    // sill; the first-tread level is not touched here.
                    if (cao.HasValue) { thang.RiseMm = cao.Value; dem++; }
                    if (banThang.HasValue) { thang.WaistThicknessMm = banThang.Value; demBan++; }
                    break;

                case AecHostedOpening oo:
                    if (cao.HasValue) { oo.HeightMm = cao.Value; dem++; }
                    if (be.HasValue) { oo.SillMm = be.Value; demBe++; }
                    break;
            }
        }

        // When nothing changed, no undo entry is pushed and no redraw is asked for, and the
        // message explains which option had no target in the selection.
        if (dem == 0 && demBe == 0 && demBan == 0)
        {
            var lyDo = new List<string>();
            if (be.HasValue) lyDo.Add("Cao độ bệ chỉ áp dụng cho cửa / cửa sổ / ô mở — trong lựa chọn không có cái nào.");
            if (banThang.HasValue) lyDo.Add("Chiều dày bản thang chỉ áp dụng cho thang — trong lựa chọn không có cái nào.");
            ctx.Msg(lyDo.Count > 0
                ? string.Join(" ", lyDo)
                : "Không có gì để đổi.");
            return CommandResult.Completed;
        }

        // One undo entry is pushed per selected entity, including entities that were not changed,
        // such as a wall when only S was given; for those the before and after states are equal.
        for (int i = 0; i < chon.Count; i++)
            ctx.PushGeometryUndo(chon[i], truoc[i], chon[i].CloneEntity(), "AECHEIGHT");

        ctx.Msg($"AECHEIGHT: đổi cao {dem}, đổi bệ {demBe}, đổi bản thang {demBan}.");

        // Nói thẳng KHỐI LƯỢNG bị ảnh hưởng, thay vì để dân CAD tự đi mà đoán hệ
        // quả. Đổi bản thang từ "chưa khai" sang 120 là đổi cả báo cáo m³: thang
        // từ không có bê tông thành có B×L×W bê tông. Im lặng là đưa một con số
        // sai vào hồ sơ dự toán.
        if (demBan > 0)
        {
            // A B value of 0 sets the waist to zero, and the message below treats that as
            // undeclared rather than as zero concrete.
            var banThangMoi = banThang ?? 0;
            ctx.Msg(banThangMoi > 0
                ? $"  {demBan} cái thang nay bóc được khối bê tông — chạy KHOILUONG để lấy m³."
                : $"  {demBan} cái thang trở về CHƯA KHAI bề dày bản: bảng sẽ không ghi dòng " +
                  "bê tông nào cho chúng, vì 0 m³ là một khẳng định sai.");
        }

        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Enter with no text cancels the command; the "0 = default" case needs a typed 0.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Cancelled;

    // ------------------------------------------------------------------

    static IEnumerable<Entity> LayDoiTuong(CommandContext ctx) =>
        ctx.Document.SelectedEntities().Where(e =>
            e is AecWall || e is AecHostedOpening || e is AecStair);

    /// <summary>
    /// Báo hiện trạng. Với thang, cho thấy ĐÃ KHAI hay THEO CHUỖI TẦNG — dân CAD cần
    /// biết cái mình đang nhìn là số riêng của thang hay số suy từ dự án.
    /// </summary>
    static string MoTa(List<Entity> chon, CommandContext ctx)
    {
        // Walls without their own height fall back to this drawing default, so the reported range
        // can include values no wall stores.
        var mac = ctx.Settings.Display.DefaultWallHeightMm;
        var tang = ctx.Document.ActiveLevel;

        var tuong = chon.OfType<AecWall>().ToList();
        var oo = chon.OfType<AecHostedOpening>().ToList();
        var thang = chon.OfType<AecStair>().ToList();

        var phan = new List<string>();
        if (tuong.Count > 0)
        {
            var caos = tuong.Select(t => t.EffectiveHeightMm(tang, mac)).Distinct().ToList();
            phan.Add(caos.Count == 1
                ? $"tường cao {caos[0]:0}"
                : $"tường cao {caos.Min():0}–{caos.Max():0}");
        }
        if (oo.Count > 0)
        {
            phan.Add($"ô mở {oo.Min(o => o.HeightMm):0}–{oo.Max(o => o.HeightMm):0}" +
                     $", bệ {oo.Min(o => o.SillMm):0}–{oo.Max(o => o.SillMm):0}");
        }
        if (thang.Count > 0)
        {
            // A stair counts as declared only when its own RiseMm is positive; otherwise its rise
            // comes from the storey chain of the document.
            var cacThang = thang.Select(t => (rise: t.EffectiveRiseMm(ctx.Document, mac), khai: t.RiseMm > 0)).ToList();
            // For example, two declared stairs and one undeclared stair give "khai lẫn theo tầng".
            var kieu = cacThang.All(x => x.khai) ? "đã khai" : cacThang.All(x => !x.khai) ? "theo chuỗi tầng" : "khai lẫn theo tầng";
            phan.Add(cacThang.Select(x => x.rise).Distinct().Count() == 1
                ? $"thang leo {cacThang[0].rise:0} ({kieu})"
                : $"thang leo {cacThang.Min(x => x.rise):0}–{cacThang.Max(x => x.rise):0} ({kieu})");
            phan.Add(MoTaBanThang(thang));
        }
        return string.Join("; ", phan);
    }

    /// <summary>
    /// Bóc được bê tông chưa: thang nào đã khai chiều dày bản, thang nào chưa.
    /// </summary>
    static string MoTaBanThang(List<AecStair> thang)
    {
        var daKhai = thang.Where(t => t.DaKhaiBanThang).Select(t => t.WaistThicknessMm).ToList();
        // Counted by subtraction, so every stair without a declared waist falls under "not
        // declared".
        var chuaKhai = thang.Count - daKhai.Count;

        if (daKhai.Count == 0)
            return "bản thang chưa khai";

        var phan = daKhai.Distinct().Count() == 1
            ? $"bản thang dày {daKhai[0]:0}"
            : $"bản thang dày {daKhai.Min():0}–{daKhai.Max():0}";

        return chuaKhai > 0 ? $"{phan}, còn {chuaKhai} cái chưa khai" : phan;
    }

    /// <summary>
    /// Số trần hoặc "H2400" → chiều cao. "S900" → cao độ bệ. "B120" → chiều dày bản thang.
    /// </summary>
    public static bool ThuTach(string text, out double? cao, out double? be)
    {
        // This overload drops the stair-waist value, so an input such as "B120" alone returns
        // false here.
        ThuTach(text, out cao, out be, out _);
        return cao.HasValue || be.HasValue;
    }

    public static bool ThuTach(string text, out double? cao, out double? be, out double? banThang)
    {
        cao = be = banThang = null;

        // Tách theo khoảng trắng và dấu phẩy — "2400 S900" hoặc "2400, S900".
        var phan = (text ?? "").Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var raw in phan)
        {
            var p = raw.Trim();
            // Only the first character is checked, so "S900" and "s900" are both read as sill; a
            // token without a prefix is read as height.
            bool laBe = p.StartsWith("S", StringComparison.OrdinalIgnoreCase);
            bool laCao = p.StartsWith("H", StringComparison.OrdinalIgnoreCase);
            bool laBan = p.StartsWith("B", StringComparison.OrdinalIgnoreCase);
            var soChu = (laBe || laCao || laBan) ? p[1..] : p;

            // Tokens that cannot be read are skipped silently, so "2400 abc" still sets the height
            // to 2400.
            if (!double.TryParse(soChu, System.Globalization.NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var so))
                continue;
            // A negative number is dropped and leaves the earlier value unchanged; for a repeated
            // prefix the last valid token wins, so "2400 3000" gives 3000.
            if (so < 0) continue;  // chiều cao / bệ / bề dày đều không thể âm

            if (laBe) be = so;
            else if (laBan) banThang = so;
            else cao = so;
        }
        return cao.HasValue || be.HasValue || banThang.HasValue;
    }
}

/// <summary>
/// KHÔNG SỬA — kiểm tra.
///
/// Lệnh này chỉ liệt kê chiều cao từng tầng và BÁO chỗ hở giữa các tầng; còn sửa,
/// người dùng khai lại chiều cao tầng hoặc cốt sàn tầng trên cho đúng.
/// </summary>
public sealed class LevelCheckCommand : CadCommandBase
{
    public override string Name => "LEVELCHECK";

    public override void Start(CommandContext ctx)
    {
        var doc = ctx.Document;
        var macDinh = ctx.Settings.Display.DefaultWallHeightMm;

        ctx.Msg("LEVELCHECK — chiều cao tầng:");
        // Levels are listed by elevation rather than in document order, so gaps are read from
        // bottom to top.
        foreach (var l in doc.Levels.OrderBy(l => l.ElevationMm))
        {
            var cao = LevelHeights.StoreyHeightMm(l, macDinh);
            // A HeightMm of 0 or less means the storey takes the drawing default height.
            var nguon = l.HeightMm > 0 ? "tầng khai" : "mặc định bản vẽ";
            ctx.Msg($"  {l.Name}: cốt +{l.ElevationMm:0} mm, cao {cao:0} mm ({nguon}).");
        }

        var hoThong = LevelGapAudit.Check(doc, macDinh);
        if (hoThong.Count == 0)
        {
            ctx.Msg("LEVELCHECK: không có chỗ hở giữa các tầng.");
        }
        else
        {
            foreach (var h in hoThong)
                ctx.Msg("  ! " + h.MoTa() + (h.CoTuong ? "" : " (tầng chưa có tường — mới sai ở số liệu)"));
            ctx.Msg("LEVELCHECK: " + hoThong.Count + " chỗ hở tầng. Sửa bằng cách khai chiều cao tầng cho đúng, "
                  + "hoặc đặt lại cốt sàn tầng trên.");
        }

        // Cao độ từng cấu kiện soát ở lệnh riêng, không gộp ở đây.
        ChiDuongSangSoatCaoDo(ctx);
    }

    /// <summary>
    /// Trỏ sang chỗ soát cao độ từng cấu kiện.
    /// </summary>
    static void ChiDuongSangSoatCaoDo(CommandContext ctx) =>
        ctx.Msg("Soát cao độ từng cấu kiện: ELEVAUDIT|SOATCAODO");

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}

/// <summary>
/// Dim thẳng hàng theo tường — AECDIMENSION.
///
/// Cách dựng:
///   · Chỉ điểm đầu trên tường, rồi Enter → dim suốt chiều dài tường.
///   · Chỉ điểm thứ hai trên tường        → dim đoạn đã chỉ.
///   · Điểm thứ hai nằm ngoài tường       → dim cả chiều dài, điểm đó là vị trí đường dim.
/// Điểm trên tường bị kéo về đường tâm, rồi nới theo offset do bạn chỉ.
/// Dim ghi lại tường gốc qua HostWallId.
/// </summary>
public sealed class AecDimensionCommand : CadCommandBase
{
    private enum Step { PickWall, PickSecondOrOffset, PickOffset }

    private Step _step;
    private AecWall? _wall;
    private Vec2? _start, _end;

    public override string Name => "AECDIMENSION";

    public override void Start(CommandContext ctx)
    {
        _wall = null; _start = _end = null;
        _step = Step.PickWall;
        Prompt = "Chỉ tường hoặc điểm đầu trên tường:";
        ctx.Msg("AECDIMENSION");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx) => _step switch
    {
        Step.PickWall             => OnPickWall(point, ctx),
        Step.PickSecondOrOffset   => OnPickSecondOrOffset(point, ctx),
        Step.PickOffset           => OnPickOffset(point, ctx),
        _                         => CommandResult.Cancelled,
    };

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter means full wall length only after the first point has been picked; at any other
        // step it cancels.
        if (_step != Step.PickSecondOrOffset || _wall is null)
            return CommandResult.Cancelled;

        _start = _wall.Start;
        _end = _wall.End;
        _step = Step.PickOffset;
        // The rubber band is cleared because the full-length dimension no longer starts at the
        // picked point.
        RubberBandFrom = null;
        Prompt = "Chỉ vị trí đường dim (offset):";
        return CommandResult.Continue;
    }

    // ------------------------------------------------------------------

    CommandResult OnPickWall(Vec2 point, CommandContext ctx)
    {
        var wall = FindNearestWall(ctx, point);
        if (wall is null)
        {
            ctx.Msg("Không tìm thấy tường.");
            return CommandResult.Cancelled;
        }

        _wall = wall;
        // The first pick is snapped onto the centreline and clamped to the wall ends, even when
        // the click falls outside the wall.
        _start = ProjectToCenterline(wall, point);
        _step = Step.PickSecondOrOffset;
        RubberBandFrom = _start;
        Prompt = "Chỉ điểm thứ hai trên tường (Enter = dim cả chiều dài):";
        return CommandResult.Continue;
    }

    CommandResult OnPickSecondOrOffset(Vec2 point, CommandContext ctx)
    {
        if (_wall is null || _start is null) return CommandResult.Cancelled;

        // Vẫn nằm trên tường  → đây là điểm thứ hai của đoạn dim
        // Nằm ngoài tường      → điểm này là offset, dim cả chiều dài
        if (IsOnWall(_wall, point))
        {
            _end = ProjectToCenterline(_wall, point);
            _step = Step.PickOffset;
            RubberBandFrom = _end;
            Prompt = "Chỉ vị trí đường dim (offset):";
            return CommandResult.Continue;
        }

        // A point off the wall discards the first pick, measures the full wall and uses that point
        // as the dimension line position.
        _start = _wall.Start;
        _end = _wall.End;
        return CreateDimension(point, ctx);
    }

    CommandResult OnPickOffset(Vec2 point, CommandContext ctx)
    {
        if (_wall is null || _start is null || _end is null) return CommandResult.Cancelled;
        return CreateDimension(point, ctx);
    }

    CommandResult CreateDimension(Vec2 dimLinePoint, CommandContext ctx)
    {
        var dim = new CadDimension
        {
            Start        = _start!.Value,
            End          = _end!.Value,
            DimLinePoint = dimLinePoint,
            Aligned      = true,
            HostWallId   = _wall!.Id,
            LayerId      = DimlayerCommand.ResolveDimensionLayerId(ctx),
            LevelId      = ctx.Document.ActiveLevelId,
        };

        ctx.AddNewWithUndo(dim, Name);
        ctx.Msg($"Dim ≈ {dim.Measurement:0} mm");
        return CommandResult.Completed;
    }

    // ------------------------------------------------------------------

    internal static AecWall? FindNearestWall(CommandContext ctx, Vec2 point) =>
        ctx.Document.ActiveEntities.OfType<AecWall>()
           .OrderBy(w => CadLine.PointToSegmentDistance(point, w.Start, w.End))
           .FirstOrDefault();

    internal static Vec2 ProjectToCenterline(AecWall wall, Vec2 point)
    {
        var d = wall.End - wall.Start;
        var len2 = d.X * d.X + d.Y * d.Y;
        // For a zero-length wall, division by len2 would fail, so the wall start is returned
        // instead.
        if (len2 < 1e-12) return wall.Start;

        // t is clamped to 0..1, so the projection never goes past the wall ends; for example, a
        // point 200 beyond the end of a wall 1000 long projects onto the end.
        var t = Math.Clamp(Vec2.Dot(point - wall.Start, d) / len2, 0, 1);
        return wall.Start + d * t;
    }

    static bool IsOnWall(AecWall wall, Vec2 point) =>
        CadLine.PointToSegmentDistance(point, wall.Start, wall.End) <= wall.Thickness / 2 + 50;
}
