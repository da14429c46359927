using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// PEDIT — chỉnh polyline theo cách của lệnh AutoCAD.
/// Cốt:
///   - Có MỘT MENU: ở prompt gốc, Enter kết thúc lệnh và giữ mọi thay đổi.
///   - Mọi lượt xong là quay về prompt gốc, chọn tiếp được ngay.
///   - Single/Multiple: bấm thẳng = một polyline; gõ M = gom tập rồi áp cho cả tập.
///   - Menu gốc, keyword bám bản AutoCAD:
///       Close/Open · Join · Width · Edit vertex · Fit · Spline · Decurve ·
///       Ltype gen · Reverse · Undo.
///     Với tập nhiều polyline, mỗi lượt gói trong BeginGroup/EndGroup để Ctrl+Z gỡ nguyên
///     LƯỢT thay vì từng polyline một.
/// Phần đỉnh (Edit vertex) là chế độ con có menu riêng — giống AutoCAD.
/// </summary>
public sealed class PeditCommand : CadCommandBase
{
    public override string Name => "PEDIT";

    // Khoảng hở mặc định (mm) khi nối các nét đã chọn vào một polyline.
    public const double JoinFuzzMm = 1;

    private enum Phase
    {
        Pick,              // chọn polyline ở prompt gốc; gõ M = vào chọn nhiều
        MultiSelect,       // gom tập để sửa
        HoiBien,           // chọn phải line/arc đơn: có biến thành polyline không (Y/N)
        HoiBienNhieu,      // tập chọn lẫn nét đơn: biến những cái đó không (Y/N)
        Menu,              // prompt gốc: Enter = thoát
        Width,             // đang hỏi bề rộng mới
        JoinSelect,        // chọn nét cần nối vào polyline (single)
        JoinFuzz,          // đang hỏi fuzz cho thao tác Join trên cả tập
        LtypeGen,          // đang hỏi bật/tắt Ltype gen
        VertexMenu,        // nhóm Edit vertex: N/P/B/I/M/R/S/T/X
        VertexMove,        // chờ điểm mới cho đỉnh đánh dấu (có rubber band)
        VertexInsert,      // chờ điểm của đỉnh được chèn sau đỉnh đánh dấu
        VertexTangent,     // chờ điểm/góc cho hướng tiếp tuyến tại đỉnh đánh dấu
        VertexBreakGo,     // B đã chọn đỉnh đầu, đang dẫn đường sang đỉnh kia
        VertexStraightenGo,// S đã chọn đỉnh đầu, đang dẫn đường sang đỉnh kia
        DoChinhXac,        // Convert line/arc đơn chọn → hỏi precision (spline)
        DoChinhXacNhieu,   // tập chọn → hỏi precision (spline)
    }

    private Phase _phase;
    private CadPolyline? _polyline;     // polyline đang chỉnh một mình
    private bool _waitingWidth;         // đang hỏi bề rộng trong menu gốc
    private Entity? _netChoBien;        // line/arc vừa chọn, chờ trả lời đổi hay không
    private Vec2? _boxStart;            // góc chọn khung của cả nhóm MULTIPLE (giống HATCH)

    // Nhóm Edit vertex
    private int _dinh;
    private readonly List<CadPolyline> _tap = [];   // tập polyline khi vào M
    private readonly List<Entity> _netChoBienNhieu = []; // line/arc trong tập đang chờ hỏi đổi
    private bool _nhieu;                             // có đang ở dạng tập không
    private readonly Stack<List<CadPolyline>> _tapTruoc = []; // snapshot trước MỖI lượt nhóm — cho U gỡ tập
    private readonly Stack<CadPolyline> _polylineTruoc = [];  // polyline đơn trước lượt thay nó bằng đối tượng
                                                              // mới (Join, Break) — cho U trả về
    private int _dinhDauBS;                          // đỉnh đánh dấu lúc bấm B/S
    private int _steps;                              // đếm lượt đã áp trong phiên — cho U
    private readonly Dictionary<int, double> _tiepTuyen = [];   // hướng tiếp tuyến đặt tay tại đỉnh — chỉ
    // tồn tại TRONG phiên PEDIT, dùng cho F. Không lưu vào polyline; chèn đỉnh dịch chỉ số theo.

    public Vec2? DinhDangDanhDau { get; private set; }

    // Prefix: chọn trước rồi gõ PEDIT — xử riêng, xem ImpliedSelect.
    public override bool ChonQuaImpliedSelect => true;

    public override void Start(CommandContext ctx)
    {
        _phase = Phase.Pick;
        _polyline = null;
        _waitingWidth = false;
        _netChoBien = null;
        _boxStart = null;
        _dinh = 0;
        _dinhDauBS = 0;
        _steps = 0;
        _nhieu = false;
        _tap.Clear();
        _netChoBienNhieu.Clear();
        _tapTruoc.Clear();
        _polylineTruoc.Clear();
        _tiepTuyen.Clear();
        DinhDangDanhDau = null;
        ExpectsNumericText = false;
        RubberBandFrom = null;
        Prompt = "Chọn polyline hoặc [M=nhiều]:";
        ctx.Msg("PEDIT — chọn polyline rồi chỉnh liên tiếp, Enter để thoát.");
    }

    // Tập đang chỉnh: tập nhiều polyline khi ở dạng M, ngược lại là polyline đơn.
    private IEnumerable<CadPolyline> DangChinh =>
        _nhieu ? _tap : _polyline is { } pl ? new[] { pl } : Array.Empty<CadPolyline>();

    // Prompt gốc của PEDIT — liệt kê đủ các lựa chọn còn dùng được.
    private void PromptMenu()
    {
        _phase = Phase.Menu;
        _waitingWidth = false;
        DinhDangDanhDau = null;
        ExpectsNumericText = false;
        RubberBandFrom = null;
        if (_nhieu)
            Prompt = $"Chỉnh {_tap.Count} polyline [C=đóng/O=mở/J=nối/W=bề rộng/F=cong hoá/S=spline/D=bỏ cung/L=nét qua đỉnh/R=đảo chiều/U=hoàn tác]" +
                     " (Enter thoát):";
        else
            Prompt = "Chỉnh polyline [" +
                     (_polyline is { IsClosed: true } ? "O=mở" : "C=đóng") +
                     "/J=nối/W=bề rộng/E=sửa đỉnh/F=cong hoá/S=spline/D=bỏ cung/L=nét qua đỉnh/R=đảo chiều/U=hoàn tác]" +
                     " (Enter thoát):";
    }

    // Số hiển thị trong toạ độ đỉnh: InvariantCulture vì số tách phần lẻ bằng dấu
    // chấm, nhất quán với ô toạ độ; tối đa 4 chữ số lẻ, bỏ đuôi 0.
    private static string So(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.Pick:
                return ChonNet(point, ctx);
            case Phase.MultiSelect:
            case Phase.JoinSelect:
            {
                // Đã có góc khung thứ nhất thì điểm này khép khung chọn.
                if (_boxStart.HasValue)
                    return ImpliedSelect.OnPoint(ctx, point, ref _boxStart,
                        p => RubberBandFrom = p);
                var multiPick = SelectionService.PickEntity(
                    ctx.Document, point, ImpliedSelect.PickTol(ctx), ctx.Settings,
                    false, false,
                    false);
                // A click that hits nothing starts a window selection at that point.
                if (multiPick is null)
                    return ImpliedSelect.OnPoint(
                        ctx,
                        point,
                        ref _boxStart,
                        p => RubberBandFrom = p);
                // In remove mode a pick deselects the entity; otherwise it selects it.
                var before = ctx.Commands?.DangBoChon == true;
                multiPick.IsSelected = !before;
                int n = ctx.Document.SelectedEntities().Count();
                ctx.Msg(before
                    ? $"1 found, 1 removed, {n} total"
                    : n <= 1 ? "1 found" : $"1 found, {n} total");
                ctx.Redraw();
                return CommandResult.Continue;
            }
            case Phase.VertexMove:
                return DoiDinh(point, ctx);
            case Phase.VertexInsert:
                return ChenDinh(point, ctx);
            case Phase.VertexTangent:
            {
                var pl = _polyline!;
                // A tangent direction needs a point away from the vertex. A point closer than 1e-9
                // gives no angle.
                var huong = point - pl.Vertices[_dinh];
                if (huong.Length < 1e-9)
                {
                    ctx.Msg("PEDIT: điểm trùng đỉnh, không ra hướng — chỉ điểm khác hoặc gõ số độ.");
                    return CommandResult.Continue;
                }
                return DatTiepTuyen(Math.Atan2(huong.Y, huong.X), ctx);
            }
            default:
                return CommandResult.Continue;
        }
    }

    // ----------------------------------------------------------------- Pick

    // Bấm trúng LINE hay ARC ĐƠN ở prompt gốc của Single = hỏi "có biến thành polyline
    // không?" (Y/N) trước khi cho sửa. Trả lời N thì trở về prompt gốc y như cũ.
    private CommandResult ChonNet(Vec2 point, CommandContext ctx)
    {
        // The pick tolerance is 8 screen units at the current zoom.
        var tol = ctx.Camera.Scale * 8;
        var chon = SelectionService.PickEntity(
            ctx.Document, point, tol, ctx.Settings,
            false, false,
            false);
        if (chon is CadPolyline pl)
        {
            _polyline = pl;
            PromptMenu();
            return CommandResult.Continue;
        }
        if (chon is CadLine or CadArc or CadSpline)
        {
            ctx.Msg("Đối tượng chọn không phải polyline.");
            // When PEDITACCEPT is 1, a line, arc or spline is converted without asking.
            if (ctx.Settings.PeditacceptCount == 1)
                return BienThanhPolyline(chon, ctx);
            // PEDITACCEPT=0 (mặc định): hỏi Y/N giống lệnh gốc.
            _netChoBien = chon;
            _phase = Phase.HoiBien;
            Prompt = "Biến nó thành polyline? [Y=có/N=không] <Y>:";
            return CommandResult.Continue;
        }
        ctx.Msg("PEDIT: chọn polyline, line hoặc arc — hoặc M để chọn nhiều.");
        return CommandResult.Continue;
    }

    // Dựng một polyline theo đường của nét đơn, giữ layer/màu/nét... của nét đó. Hỗ trợ
    // line, cung, spline. Spline lấy điểm theo độ chính xác, bỏ các điểm trùng liền nhau.
    private static CadPolyline? TaoPolylineTu(Entity net, int doChinhXac = 10)
    {
        var pl = new CadPolyline { IsClosed = false };
        switch (net)
        {
            case CadLine line:
                pl.Vertices = [line.Start, line.End];
                break;
            case CadArc arc:
                pl.Vertices = [arc.Start, arc.End];
                pl.SetBulgeAt(0, BulgeCuaCung(arc));
                break;
            case CadSpline sp:
                // Precision is raised to at least 1. Consecutive sample points closer than 1e-9
                // are merged.
                var diem = sp.SamplePoints(Math.Max(1, doChinhXac));
                var sach = new List<Vec2>();
                foreach (var p in diem)
                    if (sach.Count == 0 || Vec2.Distance(sach[^1], p) > 1e-9) sach.Add(p);
                // On a closed spline, the repeated closing sample is dropped; IsClosed then
                // supplies the closing segment.
                if (sp.IsClosed && sach.Count > 1 && Vec2.Distance(sach[0], sach[^1]) <= 1e-9)
                    sach.RemoveAt(sach.Count - 1); // spline kín: bỏ điểm cuối trùng điểm đầu, polyline tự khép
                // Fewer than two distinct points cannot form a polyline. null makes the caller do
                // nothing.
                if (sach.Count < 2) return null;
                pl.Vertices = sach;
                pl.IsClosed = sp.IsClosed;
                break;
            default:
                return null;
        }
        pl.LayerId = net.LayerId;
        pl.LevelId = net.LevelId;
        pl.ColorIndex = net.ColorIndex;
        pl.LinetypeName = net.LinetypeName;
        pl.LinetypeScale = net.LinetypeScale;
        pl.LineweightMm = net.LineweightMm;
        pl.Transparency = net.Transparency;
        pl.TransparencyMode = net.TransparencyMode;
        pl.PhaseName = net.PhaseName;
        return pl;
    }

    // Thay nét bằng polyline trong model: gỡ nét, thêm polyline, và đẩy một undo thay thế
    // (undo gỡ polyline rồi trả nét về construct cũ; redo làm lại).
    private static void ThayNetBangPolyline(Entity net, CadPolyline pl, CommandContext ctx)
    {
        // The active construct is captured before removal, so undo puts the original back where it
        // was.
        var quyCu = ctx.Document.ActiveConstruct;
        ctx.Document.RemoveEntities([net], true);
        ctx.Document.AddEntity(pl);
        ctx.Undo.Push(new LambdaUndo(
            "PEDIT — biến thành polyline",
            undo: () =>
            {
                ctx.Document.RemoveEntity(pl.Id);
                if (quyCu is not null) ctx.Document.RestoreEntities(quyCu, new[] { net });
                else ctx.Document.AddEntity(net);
                ctx.Redraw();
            },
            redo: () =>
            {
                ctx.Document.RemoveEntities([net], true);
                ctx.Document.AddEntity(pl);
                ctx.Redraw();
            }));
    }

    private CommandResult BienThanhPolyline(Entity net, CommandContext ctx, int doChinhXac = -1)
    {
        // Spline mà chưa có độ chính xác — hỏi trước.
        if (net is CadSpline && doChinhXac < 0)
        {
            _netChoBien = net;
            _phase = Phase.DoChinhXac;
            Prompt = "Specify a precision <10>:";
            return CommandResult.Continue;
        }

        var pl = TaoPolylineTu(net, doChinhXac);
        if (pl is null)
            return CommandResult.Continue;
        ThayNetBangPolyline(net, pl, ctx);
        _steps++;
        ctx.Redraw();
        _polyline = pl;
        _netChoBien = null;
        PromptMenu();
        return CommandResult.Continue;
    }

    // Bulge của cung: cung quay chiều kim đồng hồ (từ Start sang End) ra số âm, ngược chiều ra số dương.
    public static double BulgeCuaCung(CadArc a)
    {
        static double Chuan(double v) { v %= 2 * Math.PI; return v < 0 ? v + 2 * Math.PI : v; }
        // If no circle can be found (for example, collinear points), the bulge is 0 and the
        // segment is straight.
        if (!a.TryGetCircle(out var tam, out _)) return 0;
        double thetaStart = Math.Atan2(a.Start.Y - tam.Y, a.Start.X - tam.X);
        double thetaMid = Math.Atan2(a.Mid.Y - tam.Y, a.Mid.X - tam.X);
        double thetaEnd = Math.Atan2(a.End.Y - tam.Y, a.End.X - tam.X);
        // delta is the CCW sweep from Start to End, normalised into [0, 2π). For Start at 0 and
        // End at π/2, delta = π/2.
        double delta = Chuan(thetaEnd - thetaStart);               // góc quét ngược chiều kim đồng hồ Start→End, trong [0, 2π)
        bool midTrongNuaCungStartEnd = Chuan(thetaMid - thetaStart) <= delta;
        // If Mid is outside the CCW sweep, the arc covers the complement. With delta = π/2 that is
        // 3π/2.
        double gocPhu = midTrongNuaCungStartEnd ? delta : 2 * Math.PI - delta; // góc ôm của cung
        double mag = BulgeArc.FromIncludedAngle(gocPhu);
        return midTrongNuaCungStartEnd ? mag : -mag;
    }

    // ------------------------------------------------------------- Multiple

    private CommandResult VaoChonNhieu(CommandContext ctx)
    {
        _phase = Phase.MultiSelect;
        _boxStart = null;
        // The selection is cleared so entities picked earlier do not get into the set.
        ctx.Document.ClearSelection();      // gom vào tập phải rỗng đã — nét chọn từ trước không lẫn vào
        Prompt = "Chọn đối tượng:";
        return CommandResult.Continue;
    }

    // Chốt tập: chọn xong Enter là đủ (giống AutoCAD). Tập có thể lẫn polyline với LINE/arc —
    // polyline thì chỉnh luôn, còn line/arc thì HỎI có biến thành polyline không (Y/N), trừ khi
    // PEDITACCEPT=1. Không chọn gì hoặc thứ không biến được thì báo.
    private CommandResult ChotTapChon(CommandContext ctx)
    {
        var chon = ctx.Document.SelectedEntities().ToList();
        ctx.Document.ClearSelection();      // chọn chỉ là công cụ nhận tập — xong thì trả lại sạch
        RubberBandFrom = null;
        _boxStart = null;
        _tap.Clear();
        _netChoBienNhieu.Clear();
        foreach (var e in chon)
        {
            if (e is CadPolyline pl) _tap.Add(pl);
            else if (e is CadLine or CadArc or CadSpline) _netChoBienNhieu.Add(e);
        }
        if (_tap.Count == 0 && _netChoBienNhieu.Count == 0)
        {
            ctx.Msg("PEDIT: không chọn được polyline, line hay arc nào.");
            _phase = Phase.Pick;
            Prompt = "Chọn polyline hoặc [M=nhiều]:";
            return CommandResult.Continue;
        }
        _nhieu = true;
        if (_netChoBienNhieu.Count == 0)
        {
            PromptMenu();
            return CommandResult.Continue;
        }
        if (ctx.Settings.PeditacceptCount == 1)
            return BienTapThanhPolyline(ctx);
        ctx.Msg($"{_netChoBienNhieu.Count} đối tượng không phải polyline.");
        _phase = Phase.HoiBienNhieu;
        Prompt = "Biến LINE/ARC đã chọn thành polyline? [Y=có/N=không] <Y>:";
        return CommandResult.Continue;
    }

    // Biến MỌI line/arc trong tập chọn thành polyline rồi đưa vào tập sửa — spline thì hỏi độ chính xác MỘT lần cho cả tập.
    private CommandResult BienTapThanhPolyline(CommandContext ctx, int doChinhXac = -1)
    {
        if (doChinhXac < 0 && _netChoBienNhieu.Any(n => n is CadSpline))
        {
            _phase = Phase.DoChinhXacNhieu;
            Prompt = "Specify a precision for spline conversion <10>:";
            return CommandResult.Continue;
        }
        ctx.Undo.BeginGroup();
        foreach (var net in _netChoBienNhieu)
        {
            var pl = TaoPolylineTu(net, doChinhXac < 0 ? 10 : doChinhXac);
            if (pl is null) continue;
            ThayNetBangPolyline(net, pl, ctx);
            _tap.Add(pl);
        }
        ctx.Undo.EndGroup("PEDIT — biến thành polyline");
        ctx.Msg($"PEDIT: đã biến {_netChoBienNhieu.Count} nét thành polyline.");
        _netChoBienNhieu.Clear();
        // A snapshot of the set is paired with the conversion group. U then restores _tap only from
        // polylines that still exist, which are the ones the user picked.
        _tapTruoc.Push(_tap.ToList()); // snapshot tập cho lượt biến nét — U gỡ lượt này
        _steps++;
        ctx.Redraw();
        PromptMenu();
        return CommandResult.Continue;
    }

    // N = bỏ qua mấy cái line/arc đó, giữ nguyên, chỉ sửa phần polyline trong tập.
    private CommandResult BoNetKhongBien(CommandContext ctx)
    {
        _netChoBienNhieu.Clear();
        if (_tap.Count == 0)
        {
            ctx.Msg("PEDIT: không còn polyline nào trong tập.");
            _nhieu = false;
            _phase = Phase.Pick;
            Prompt = "Chọn polyline hoặc [M=nhiều]:";
            return CommandResult.Continue;
        }
        PromptMenu();
        return CommandResult.Continue;
    }

    // Enter ở gốc = kết thúc lệnh; ở hướng hỏi = chấp nhận đề xuất mặc định — giống lệnh gốc.
    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.Pick:
                return CommandResult.Cancelled;
            case Phase.HoiBien:
                // At the Y/N prompt, Enter means Y.
                return _netChoBien is { } net ? BienThanhPolyline(net, ctx) : CommandResult.Cancelled;
            case Phase.DoChinhXac:
                return _netChoBien is { } netSpline ? BienThanhPolyline(netSpline, ctx, 10) : CommandResult.Cancelled;
            case Phase.HoiBienNhieu:
                return BienTapThanhPolyline(ctx);
            case Phase.DoChinhXacNhieu:
                return BienTapThanhPolyline(ctx, 10);
            case Phase.MultiSelect:
                return ChotTapChon(ctx);
            case Phase.JoinSelect:
                return NoiTapChon(ctx); // không chọn miếng nào cũng ổn — báo 0 đoạn rồi về menu
            case Phase.JoinFuzz:
                return NoiNhieu(0, ctx); // mặc định fuzz = 0
            case Phase.LtypeGen:
            {
                var batMacDinh = DangBatNetQuaDinh();
                return AfterStep(ctx, ApDungChoTap(ctx, "PEDIT Ltype gen", pl => ApplyLinetypeGen(ctx, new[] { pl }, batMacDinh)));
            }
            case Phase.VertexMenu:
                return DinhKe(ctx); // Enter = N
            case Phase.VertexBreakGo:
            case Phase.VertexStraightenGo:
                return DinhKe(ctx); // mặc định = N
            case Phase.VertexMove:
            case Phase.VertexInsert:
            case Phase.VertexTangent:
                ctx.Msg("PEDIT: chỉ một điểm, hoặc Esc.");
                return CommandResult.Continue;
            default:
                // Enter at the root menu ends the command and keeps every change. Enter while
                // asking for width only goes back to the menu.
                if (_polyline is null && !_nhieu) return CommandResult.Cancelled;
                if (_waitingWidth) { PromptMenu(); return CommandResult.Continue; }
                ctx.Msg($"PEDIT: xong, đã chỉnh {_steps} lượt.");
                return CommandResult.Completed;
        }
    }

    // ----------------------------------------------------------------- Menu

    private static bool Is(string key, params string[] forms) =>
        forms.Any(f => string.Equals(key, f, StringComparison.OrdinalIgnoreCase));

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var key = (text ?? "").Trim();

        switch (_phase)
        {
            case Phase.Pick:
                if (Is(key, "M", "MULTIPLE")) return VaoChonNhieu(ctx);
                ctx.Msg("PEDIT: bấm vào polyline, line hoặc arc — hoặc M để chọn nhiều.");
                return CommandResult.Continue;
            case Phase.HoiBien:
                // Y là mặc định — bỏ trống coi như Y, đúng quy ước lệnh gốc.
                if (key.Length == 0 || Is(key, "Y", "YES")) return OnEnter(ctx);
                if (Is(key, "N", "NO"))
                {
                    _netChoBien = null;
                    _phase = Phase.Pick;
                    Prompt = "Chọn polyline hoặc [M=nhiều]:";
                    return CommandResult.Continue;
                }
                ctx.Msg("PEDIT: trả lời Y hoặc N.");
                return CommandResult.Continue;
            case Phase.DoChinhXac:
                if (key.Length == 0) return OnEnter(ctx);
                // Precision must be an integer from 0 to 99, parsed culture-invariant.
                if (!int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var dcxSpline) || dcxSpline < 0 || dcxSpline > 99)
                {
                    ctx.Msg("Requires an integer between 0 and 99.");
                    return CommandResult.Continue;
                }
                return _netChoBien is { } netDcx ? BienThanhPolyline(netDcx, ctx, dcxSpline) : CommandResult.Cancelled;
            case Phase.DoChinhXacNhieu:
                if (key.Length == 0) return OnEnter(ctx);
                if (!int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var dcxNhieu) || dcxNhieu < 0 || dcxNhieu > 99)
                {
                    ctx.Msg("Requires an integer between 0 and 99.");
                    return CommandResult.Continue;
                }
                return BienTapThanhPolyline(ctx, dcxNhieu);
            case Phase.HoiBienNhieu:
                if (key.Length == 0 || Is(key, "Y", "YES")) return BienTapThanhPolyline(ctx);
                if (Is(key, "N", "NO")) return BoNetKhongBien(ctx);
                ctx.Msg("PEDIT: trả lời Y hoặc N.");
                return CommandResult.Continue;
            case Phase.MultiSelect:
            case Phase.JoinSelect:
                ctx.Msg("PEDIT: bấm vào nét cần chọn, gõ ALL / L / P, hoặc Enter khi chọn xong.");
                return CommandResult.Continue;
            case Phase.JoinFuzz:
                if (!NumberInput.TryParse(key, out var fuzz) || fuzz < 0 || !double.IsFinite(fuzz))
                {
                    ctx.Msg("PEDIT: khoảng hở phải là số ≥ 0.");
                    return CommandResult.Continue;
                }
                return NoiNhieu(fuzz, ctx);
            case Phase.LtypeGen:
                if (key.Length == 0) return OnEnter(ctx);
                if (Is(key, "ON", "BAT", "BẬT", "1"))
                    return AfterStep(ctx, ApDungChoTap(ctx, "PEDIT Ltype gen", pl => ApplyLinetypeGen(ctx, new[] { pl }, true)));
                if (Is(key, "OFF", "TAT", "TẮT", "0"))
                    return AfterStep(ctx, ApDungChoTap(ctx, "PEDIT Ltype gen", pl => ApplyLinetypeGen(ctx, new[] { pl }, false)));
                ctx.Msg("PEDIT: trả lời ON hoặc OFF.");
                return CommandResult.Continue;
            case Phase.VertexMenu:
                return MenuDinh(key, ctx);
            case Phase.VertexBreakGo:
            case Phase.VertexStraightenGo:
                return MenuDiTimDinhThuHai(key, ctx);
            case Phase.VertexTangent:
                if (!NumberInput.TryParse(key, out var tangentDeg) || !double.IsFinite(tangentDeg))
                {
                    ctx.Msg("PEDIT: gõ số độ cho hướng tiếp tuyến, hoặc bấm một điểm.");
                    return CommandResult.Continue;
                }
                // Typed tangents are in degrees and are stored in radians, the same as picked
                // ones.
                return DatTiepTuyen(tangentDeg * Math.PI / 180, ctx);
            case Phase.VertexMove:
            case Phase.VertexInsert:
                ctx.Msg("PEDIT: chỉ một điểm, hoặc Esc.");
                return CommandResult.Continue;
        }

        if (_polyline is null && !_nhieu) return CommandResult.Continue;

        if (_waitingWidth)
        {
            // Width accepts any non-negative invariant-culture number. 0 is allowed.
            if (!double.TryParse(key, NumberStyles.Float, CultureInfo.InvariantCulture, out var w) || w < 0)
            {
                ctx.Msg("Bề rộng không hợp lệ (mm ≥ 0).");
                return CommandResult.Continue;
            }
            return AfterStep(ctx, ApDungChoTap(ctx, "PEDIT Width", pl => ApplyWidth(ctx, pl, w)));
        }

        if (_phase != Phase.Menu) return CommandResult.Continue;
        if (key.Length == 0) return OnEnter(ctx);

        if (Is(key, "J", "JOIN"))
        {
            // For a set, Join asks for a fuzz distance and merges the polylines among themselves.
            // For a single polyline, it asks for the entities to join.
            if (_nhieu) { _phase = Phase.JoinFuzz; ExpectsNumericText = true; Prompt = "Khoảng hở tối đa để nối <0>:"; return CommandResult.Continue; }
            _phase = Phase.JoinSelect;
            _boxStart = null;
            ctx.Document.ClearSelection();
            Prompt = "Chọn đối tượng (nét cần nối):";
            return CommandResult.Continue;
        }
        if (Is(key, "C", "CLOSE"))
        {
            // Tập M lẫn polyline đang hở lẫn đang đóng sẵn — cái nào đang hở mới đóng, còn lại bỏ qua im lặng.
            if (_nhieu || !_polyline!.IsClosed)
                return AfterStep(ctx, ApDungChoTap(ctx, "PEDIT Close", pl => pl.IsClosed ? CommandResult.Cancelled : ApplyClose(ctx, pl)));
        }
        if (Is(key, "O", "OPEN"))
        {
            if (_nhieu || _polyline!.IsClosed)
                return AfterStep(ctx, ApDungChoTap(ctx, "PEDIT Open", pl => pl.IsClosed ? ApplyOpen(ctx, pl) : CommandResult.Cancelled));
        }
        if (Is(key, "D", "DECURVE"))
            return AfterStep(ctx, ApDungChoTap(ctx, "PEDIT Decurve", pl => ApplyDecurve(ctx, pl)));
        if (Is(key, "R", "REVERSE"))
            return AfterStep(ctx, ApDungChoTap(ctx, "PEDIT Reverse", pl => ApplyReverse(ctx, pl)));
        if (Is(key, "F", "FIT"))
            return AfterStep(ctx, ApDungChoTap(ctx, "PEDIT Fit", pl =>
            {
                // Manual tangents apply only to a single polyline, because their keys are vertex
                // indices of that one polyline.
                var ketQua = ApplyFit(ctx, pl, _nhieu ? null : _tiepTuyen);
                // Once Fit succeeds, the vertex count changes, so stored tangent indices would
                // point at the wrong vertices.
                if (ketQua == CommandResult.Completed) _tiepTuyen.Clear();
                return ketQua;
            }));
        if (Is(key, "S", "SPLINE"))
            return DoiThanhSpline(ctx);
        if (Is(key, "L", "LTYPE", "LTYPEGEN"))
        {
            _phase = Phase.LtypeGen; ExpectsNumericText = false;
            Prompt = "Nét đứt chạy liên tục qua đỉnh [ON=bật/OFF=tắt] <" + (DangBatNetQuaDinh() ? "ON" : "OFF") + ">:";
            return CommandResult.Continue;
        }
        if (Is(key, "U", "UNDO"))
            return UndoStep(ctx);
        if (Is(key, "W", "WIDTH"))
        {
            _waitingWidth = true; ExpectsNumericText = true;
            Prompt = "Bề rộng mới cho mọi đoạn (mm):";
            return CommandResult.Continue;
        }
        if (Is(key, "E", "EDIT"))
        {
            if (_nhieu)
            {
                ctx.Msg("PEDIT: sửa đỉnh (E) chỉ có khi chỉnh MỘT polyline — chạy lại PEDIT và chọn một cái.");
                return CommandResult.Continue;
            }
            _dinh = 0;
            return VeMenuDinh(ctx);
        }

        ctx.Msg(_nhieu ? "PEDIT: chỉ nhận C, O, J, W, F, S, D, L, R, U — hoặc Enter để thoát."
                       : "PEDIT: chỉ nhận C/O, J, W, E, F, S, D, L, R, U — hoặc Enter để thoát.");
        return CommandResult.Continue;
    }

    // --------------------------------------- Tác vụ trên cả tập (nhóm M)

    // Ltype gen coi là đang bật khi mọi polyline đang chỉnh đều bật.
    private bool DangBatNetQuaDinh() =>
        DangChinh.Any() && DangChinh.All(pl => pl.LinetypeGen);

    // Không polyline nào trong tập đổi được = không đổi gì, tập giữ y nguyên để thử thao tác khác được ngay.
    private CommandResult ApDungChoTap(CommandContext ctx, string ten, Func<CadPolyline, CommandResult> thaoTac)
    {
        if (!_nhieu) return thaoTac(_polyline!);
        // The snapshot is pushed before the group opens. U pops one snapshot for each undo group.
        _tapTruoc.Push(_tap.ToList()); // snapshot tập trước lượt này — đi kèm nhóm undo của lượt
        ctx.Undo.BeginGroup();
        int dem = 0;
        // Duyệt BẢN SAO: thao tác có thể làm đổi `_tap` khi đang duyệt.
        foreach (var pl in _tap.ToList())
            if (thaoTac(pl) == CommandResult.Completed) dem++;
        ctx.Undo.EndGroup(ten);
        // When nothing changed, the empty group still closes, but its snapshot is popped. This
        // keeps _tapTruoc and _steps in step.
        if (dem == 0)
        {
            _tapTruoc.Pop(); // không lượt nào thành công -> bỏ luôn snapshot vừa đẩy
            return CommandResult.Cancelled;
        }
        ctx.Msg($"PEDIT: {dem}/{_tap.Count} polyline đã đổi.");
        return CommandResult.Completed;
    }

    // ----------------------------------------------- Join trên một polyline

    // Nối các nét vừa chọn vào polyline đang chỉnh. Bấm nhầm vào chính polyline đang chỉnh
    // thì bỏ ra khỏi danh sách, để nó đừng tự "nối" vào chính nó.
    private CommandResult NoiTapChon(CommandContext ctx)
    {
        // The edited polyline itself is left out of the candidates, so it cannot join to itself.
        var chon = ctx.Document.SelectedEntities().Where(e => e.Id != _polyline!.Id).ToList();
        ctx.Document.ClearSelection();
        RubberBandFrom = null;
        _boxStart = null;
        if (chon.Count == 0)
        {
            ctx.Msg("PEDIT Join: 0 đoạn được nối vào polyline.");
            PromptMenu();
            return CommandResult.Continue;
        }
        var ketQua = ApplyJoin(ctx, _polyline!, JoinFuzzMm, out var gopMoi, ungVien: chon);
        // Join replaces the polyline with a new entity. The old one is stacked so U can return to
        // it.
        if (gopMoi is not null) { _polylineTruoc.Push(_polyline!); _polyline = gopMoi; } // giữ bản cũ để U trả về
        return AfterStep(ctx, ketQua);
    }

    private CommandResult NoiNhieu(double fuzz, CommandContext ctx)
    {
        ExpectsNumericText = false;
        // The Join tolerance is never below JoinFuzzMm, even when the user types 0.
        var tol = Math.Max(fuzz, JoinFuzzMm);
        var chuaXet = _tap.ToList();
        var ketQua = new List<CadPolyline>();
        int noi = 0;
        _tapTruoc.Push(_tap.ToList());
        ctx.Undo.BeginGroup();
        while (chuaXet.Count > 0)
        {
            var seed = chuaXet[0];
            chuaXet.RemoveAt(0);
            // A closed polyline, or the last one left unexamined, cannot start a join, so it
            // passes through unchanged.
            if (seed.IsClosed || chuaXet.Count == 0) { ketQua.Add(seed); continue; }
            var soDinhTruoc = seed.Vertices.Count;
            if (ApplyJoin(ctx, seed, tol, out var merged, ungVien: chuaXet.Cast<Entity>().ToList()) == CommandResult.Completed && merged is not null)
            {
                // The vertex count gained from a merge is counted as the number of joined
                // segments.
                noi += merged.Vertices.Count - soDinhTruoc;
                ketQua.Add(merged);
                // Polylines absorbed into the merge are no longer in the model, so they are
                // removed from the pending list.
                chuaXet.RemoveAll(p => !ctx.Document.ActiveEntities.Any(e => e.Id == p.Id)); // polyline đã bị gộp vào merged
            }
            else ketQua.Add(seed);
        }
        ctx.Undo.EndGroup("PEDIT Join");
        _tap.Clear();
        _tap.AddRange(ketQua);
        // If nothing was joined, the snapshot is popped to match the no-change case in
        // ApDungChoTap.
        if (noi == 0)
        {
            _tapTruoc.Pop();
            ctx.Msg("PEDIT Join: 0 đoạn được nối — không nét nào trong tập chạm nhau.");
            PromptMenu();
            return CommandResult.Continue;
        }

        ctx.Msg($"PEDIT Join: {noi} đoạn được nối, còn {_tap.Count} polyline.");
        ctx.Redraw();
        return AfterStep(ctx, CommandResult.Completed);
    }


    // ------------------------------------------------------------- Spline

    // Đổi hẳn từng polyline trong tập thành spline dựng trên đúng các đỉnh đó,
    // thao tác này đổi loại đối tượng nên lệnh kết thúc.
    private CommandResult DoiThanhSpline(CommandContext ctx)
    {
        var dsPl = DangChinh.ToList();
        if (dsPl.Count == 0) return CommandResult.Cancelled;
        ctx.Undo.BeginGroup();
        int dem = 0;
        foreach (var pl in dsPl)
            if (ApplySpline(ctx, pl)) dem++;
        ctx.Undo.EndGroup("PEDIT Spline");
        if (dem == 0)
        {
            ctx.Msg("PEDIT: cần ít nhất 2 đỉnh mới đổi thành spline được.");
            return CommandResult.Continue;
        }
        // Because the entity type changes, the command ends here instead of returning to the menu.
        ctx.Msg("PEDIT: đã đổi " + dem + " polyline thành spline bậc 3 nhận các đỉnh làm khung điều khiển (đường không đi qua đỉnh giữa) — " +
                "đổi loại nên lệnh kết thúc; hoàn tác bằng U.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    // Spline bậc tối đa 3 nhận các đỉnh làm khung điều khiển; thay polyline trong model và đẩy undo thay thế.
    public static bool ApplySpline(CommandContext ctx, CadPolyline pl)
    {
        // Degree is min(3, n-1), so a two-vertex polyline becomes a degree-1 spline.
        if (pl.Vertices.Count < 2) return false;
        var spline = new CadSpline
        {
            ControlPoints = pl.Vertices.ToList(), IsClosed = pl.IsClosed,
            Kieu = KieuSpline.DinhDieuKhien, Degree = Math.Min(3, pl.Vertices.Count - 1),
            LayerId = pl.LayerId, LevelId = pl.LevelId, ColorIndex = pl.ColorIndex,
            LinetypeName = pl.LinetypeName, LinetypeScale = pl.LinetypeScale,
            LineweightMm = pl.LineweightMm, Transparency = pl.Transparency,
            TransparencyMode = pl.TransparencyMode, PhaseName = pl.PhaseName,
        };
        var quyCu = ctx.Document.ActiveConstruct;
        ctx.Document.RemoveEntities([pl], true);
        ctx.Document.AddEntity(spline);
        ctx.Undo.Push(new LambdaUndo(
            "PEDIT Spline",
            undo: () =>
            {
                ctx.Document.RemoveEntity(spline.Id);
                if (quyCu is not null) ctx.Document.RestoreEntities(quyCu, new[] { pl });
                else ctx.Document.AddEntity(pl);
                ctx.Redraw();
            },
            redo: () =>
            {
                ctx.Document.RemoveEntities([pl], true);
                ctx.Document.AddEntity(spline);
                ctx.Redraw();
            }));
        return true;
    }

    // ------------------------------------------------------------ Vertex

    private CommandResult VeMenuDinh(CommandContext ctx)
    {
        var pl = _polyline!;
        if (pl.Vertices.Count == 0)
        {
            ctx.Msg("PEDIT: polyline không có đỉnh.");
            PromptMenu();
            return CommandResult.Continue;
        }
        _dinh = Math.Clamp(_dinh, 0, pl.Vertices.Count - 1);
        _phase = Phase.VertexMenu;
        ExpectsNumericText = false;
        RubberBandFrom = null;
        DanhDauDinh(ctx);
        Prompt = NhacMenuDinh;
        return CommandResult.Continue;
    }

    private const string NhacMenuDinh =
        "Sửa đỉnh [N=tiếp/P=lùi/B=ngắt/I=chèn/M=dời/R=vẽ lại/S=kéo thẳng/T=tiếp tuyến/W=bề rộng/X=thoát] <N>:";

    private void DanhDauDinh(CommandContext ctx)
    {
        var pl = _polyline!;
        DinhDangDanhDau = pl.Vertices[_dinh];
        var v = pl.Vertices[_dinh];
        ctx.Msg($"Đỉnh {_dinh + 1}/{pl.Vertices.Count}: ({So(v.X)}, {So(v.Y)})");
        ctx.Redraw();
    }

    private CommandResult SauKhiDoiDau(CommandContext ctx)
    {
        // While choosing the second vertex for B or S, only the marker moves. The command stays in
        // the Go phase.
        if (_phase is Phase.VertexBreakGo or Phase.VertexStraightenGo)
        {
            // Đang dẫn sang đỉnh thứ hai của B/S: chỉ dời dấu, giữ nguyên phase.
            DanhDauDinh(ctx);
            return CommandResult.Continue;
        }
        return VeMenuDinh(ctx);
    }

    private CommandResult DinhKe(CommandContext ctx)
    {
        var pl = _polyline!;
        // On a closed polyline, moving past the last vertex wraps to the first, and moving back
        // from the first wraps to the last. On an open polyline the marker stays put.
        if (_dinh >= pl.Vertices.Count - 1)
        {
            if (pl.IsClosed) _dinh = 0; // một polyline khép kín thì đỉnh cuối tự khép lại với đỉnh đầu
            else ctx.Msg("PEDIT: đang ở đỉnh cuối.");
        }
        else _dinh++;
        return SauKhiDoiDau(ctx);
    }

    private CommandResult DinhTruoc(CommandContext ctx)
    {
        var pl = _polyline!;
        if (_dinh <= 0)
        {
            if (pl.IsClosed) _dinh = pl.Vertices.Count - 1;
            else ctx.Msg("PEDIT: đang ở đỉnh đầu.");
        }
        else _dinh--;
        return SauKhiDoiDau(ctx);
    }

    private CommandResult MenuDinh(string key, CommandContext ctx)
    {
        if (key.Length == 0 || Is(key, "N", "NEXT"))
            return DinhKe(ctx);
        if (Is(key, "P", "PREVIOUS"))
            return DinhTruoc(ctx);
        if (Is(key, "M", "MOVE"))
        {
            _phase = Phase.VertexMove;
            RubberBandFrom = DinhDangDanhDau; // kéo rubber band từ đỉnh cũ sang chuột
            Prompt = "Chỉ vị trí mới cho đỉnh đang đánh dấu:";
            return CommandResult.Continue;
        }
        if (Is(key, "I", "INSERT"))
        {
            _phase = Phase.VertexInsert;
            RubberBandFrom = DinhDangDanhDau;
            Prompt = "Chỉ vị trí đỉnh mới (chèn sau đỉnh đang đánh dấu):";
            return CommandResult.Continue;
        }
        if (Is(key, "R", "REGEN"))
        {
            ctx.Redraw();
            return VeMenuDinh(ctx);
        }
        if (Is(key, "X", "EXIT"))
        {
            PromptMenu();
            return CommandResult.Continue;
        }
        if (Is(key, "B", "BREAK"))
        {
            // Ghi đỉnh đầu rồi dẫn sang đỉnh thứ hai; G mới thực hiện ngắt.
            _dinhDauBS = _dinh;
            _phase = Phase.VertexBreakGo;
            Prompt = "Ngắt tới đỉnh đang đánh dấu [N=tiếp/P=lùi/G=thực hiện/X=thoát] <N>:";
            return CommandResult.Continue;
        }
        if (Is(key, "S", "STRAIGHTEN"))
        {
            _dinhDauBS = _dinh;
            _phase = Phase.VertexStraightenGo;
            Prompt = "Kéo thẳng tới đỉnh đang đánh dấu [N=tiếp/P=lùi/G=thực hiện/X=thoát] <N>:";
            return CommandResult.Continue;
        }
        if (Is(key, "T", "TANGENT"))
        {
            _phase = Phase.VertexTangent; ExpectsNumericText = true;
            RubberBandFrom = DinhDangDanhDau;
            Prompt = "Chỉ hướng tiếp tuyến tại đỉnh (số độ, hoặc bấm một điểm):";
            return CommandResult.Continue;
        }
        if (Is(key, "W", "WIDTH"))
        {
            ctx.Msg("PEDIT: bề rộng từng đoạn (đầu/cuối) chưa làm — mô hình polyline chỉ có MỘT bề rộng chung, dùng W ở menu chính; bề rộng theo đoạn để đợt sau.");
            return CommandResult.Continue;
        }
        ctx.Msg("PEDIT: sửa đỉnh chỉ nhận N, P, B, I, M, R, S, T, X — hoặc Enter = N.");
        return CommandResult.Continue;
    }

    // Phase VertexBreakGo / VertexStraightenGo: N/P dời dấu sang đỉnh thứ hai trong chính phase này;
    // G thực hiện ngắt/kéo thẳng, X quay về menu sửa đỉnh.
    private CommandResult MenuDiTimDinhThuHai(string key, CommandContext ctx)
    {
        if (key.Length == 0 || Is(key, "N", "NEXT"))
        {
            DinhKe(ctx);
            return CommandResult.Continue;
        }
        if (Is(key, "P", "PREVIOUS"))
        {
            DinhTruoc(ctx);
            return CommandResult.Continue;
        }
        if (Is(key, "X", "EXIT"))
            return VeMenuDinh(ctx);
        if (Is(key, "G", "GO"))
        {
            if (_phase == Phase.VertexBreakGo) return NgatTaiDinh(ctx);
            return KeoThangToiDinh(ctx);
        }
        ctx.Msg("PEDIT: chỉ nhận N, P, G, X — hoặc Enter = N.");
        return CommandResult.Continue;
    }

    private CommandResult DoiDinh(Vec2 point, CommandContext ctx)
    {
        var pl = _polyline!;
        var before = pl.CloneEntity();
        pl.Vertices[_dinh] = point;
        var after = pl.CloneEntity();
        ctx.PushGeometryUndo(pl, before, after, "PEDIT — dời đỉnh");
        _steps++;
        ctx.Msg($"PEDIT: đỉnh {_dinh + 1} → ({So(point.X)}, {So(point.Y)}).");
        return VeMenuDinh(ctx);
    }

    // Chèn đỉnh SAU đỉnh đánh dấu. Đoạn bị chia đôi về thẳng (bulge 0); nếu có bề rộng từng đoạn
    // thì bề rộng chia tại trung điểm.
    private CommandResult ChenDinh(Vec2 point, CommandContext ctx)
    {
        var pl = _polyline!;
        var before = pl.CloneEntity();
        // The new vertex goes after the marker. Index _dinh+1 and everything after it shift up by
        // one.
        pl.Vertices.Insert(_dinh + 1, point);
        // The bulges are touched only if the list reaches the marked segment. Both halves of the
        // split segment become straight.
        if (pl.Bulges.Count > _dinh)
        {
            pl.Bulges[_dinh] = 0;          // đoạn từ đỉnh cũ sang đỉnh MỚI là đoạn thẳng
            pl.Bulges.Insert(_dinh + 1, 0);
        }
        if (pl.CoBeRongTungDoan())
        {
            var (start, end) = pl.WidthAt(_dinh);
            var trung = (start + end) / 2;
            while (pl.StartWidths.Count <= _dinh) pl.StartWidths.Add(pl.Width);
            while (pl.EndWidths.Count <= _dinh) pl.EndWidths.Add(pl.Width);
            // Both new segments meet at the average of the old start and end widths. For widths
            // 2→6 that is 4: 2→4, then 4→6.
            pl.EndWidths[_dinh] = trung;                  // đoạn trước kết thúc bằng bề rộng trung bình
            pl.StartWidths.Insert(_dinh + 1, trung);      // đoạn mới bắt đầu từ bề rộng đó…
            pl.EndWidths.Insert(_dinh + 1, end);          // …và kết thúc bằng bề rộng cuối cũ
        }
        var after = pl.CloneEntity();
        ctx.PushGeometryUndo(pl, before, after, "PEDIT — chèn đỉnh");
        _steps++;
        // The marker moves to the inserted vertex. Tangent keys at or above that index are then
        // shifted by one.
        _dinh++;
        DichTiepTuyenSauChen(_dinh);
        ctx.Msg($"PEDIT: đã chèn đỉnh ({So(point.X)}, {So(point.Y)}).");
        return VeMenuDinh(ctx);
    }

    // Các đỉnh đặt tiếp tuyến sau điểm chèn phải dịch chỉ số theo, nếu không thì tiếp tuyến bám nhầm đỉnh.
    private void DichTiepTuyenSauChen(int chiSoMoi)
    {
        var da = _tiepTuyen.ToList();
        _tiepTuyen.Clear();
        // Keys at or above the new index move up by one. With tangents at {1, 3} and an insert at
        // index 2, they become {1, 4}.
        foreach (var (k, v) in da) _tiepTuyen[k >= chiSoMoi ? k + 1 : k] = v;
    }

    private CommandResult DatTiepTuyen(double rad, CommandContext ctx)
    {
        _tiepTuyen[_dinh] = rad;
        ExpectsNumericText = false;
        RubberBandFrom = null;
        ctx.Msg($"PEDIT: tiếp tuyến tại đỉnh {_dinh + 1} = {So(rad * 180 / Math.PI)}° (dùng cho F trong phiên này).");
        return VeMenuDinh(ctx);
    }

    // ------------------------ Break / Straighten giữa hai đỉnh đánh dấu

    private CommandResult NgatTaiDinh(CommandContext ctx)
    {
        var pl = _polyline!;
        int n = pl.Vertices.Count;
        var i1 = _dinhDauBS;
        var i2 = _dinh;
        var manh = new List<CadPolyline>();
        if (!pl.IsClosed)
        {
            if (i1 > i2) (i1, i2) = (i2, i1); // hai đỉnh chọn theo thứ tự nào cũng được
            if (i1 == i2)
            {
                if (i1 == 0 || i1 == n - 1)
                {
                    ctx.Msg("PEDIT: ngắt tại đỉnh đầu/cuối của polyline hở thì không có gì để ngắt.");
                    return VeMenuDinh(ctx);
                }
                // An open polyline broken at an interior vertex gives two pieces, and the marked
                // vertex is copied into both.
                manh.Add(CatDoan(pl, 0, i1 + 1)); // đỉnh [0..i1]
                manh.Add(CatDoan(pl, i1, n - i1)); // đỉnh [i1..n-1] (đỉnh đánh dấu có ở cả 2 mảnh)
            }
            else
            {
                // A piece needs at least two vertices. When one break end is the first or last
                // vertex, that side yields no piece.
                if (i1 + 1 >= 2) manh.Add(CatDoan(pl, 0, i1 + 1));
                if (n - i2 >= 2) manh.Add(CatDoan(pl, i2, n - i2));
                if (manh.Count == 0)
                {
                    ctx.Msg("PEDIT: ngắt từ đỉnh đầu tới đỉnh cuối là bỏ cả polyline — không làm.");
                    return VeMenuDinh(ctx);
                }
            }
        }
        else
        {
            if (i1 == i2)
            {
                // Breaking a closed polyline at a single vertex opens the ring there. n+1 vertices
                // are taken so the marked vertex appears at both ends.
                manh.Add(CatDoan(pl, i1, n + 1)); // mở vòng tại đỉnh: đỉnh [i1..i1+n]
            }
            else
            {
                // Number of vertices kept on a closed ring, going forward from i2 to i1 inclusive.
                // With n = 6, i1 = 1 and i2 = 4: (1-4+6)%6+1 = 4, giving vertices 4,5,0,1.
                int soDinh = ((i1 - i2 + n) % n) + 1; // số đỉnh đi từ i2 vòng tới i1 (bao cả 2 đầu)
                manh.Add(CatDoan(pl, i2, soDinh));    // giữ phần từ i2 vòng về i1, bỏ đoạn giữa i1 và i2
            }
        }
        ThayPolylineBangCacManh(pl, manh, ctx, "PEDIT Break");
        _polylineTruoc.Push(pl);
        // The code goes on editing the first piece, and the original is pushed so U can restore it
        // when the pieces leave the model.
        _polyline = manh[0]; // chỉnh tiếp trên mảnh đầu
        _steps++;
        // Manual tangents are keyed by vertex index. After a break or straighten the indices no
        // longer match, so they are dropped.
        _tiepTuyen.Clear();
        ctx.Msg(manh.Count == 2
            ? $"PEDIT: đã ngắt thành hai polyline ({manh[0].Vertices.Count} và {manh[1].Vertices.Count} đỉnh)."
            : $"PEDIT: đã ngắt, còn một polyline {manh[0].Vertices.Count} đỉnh.");
        PromptMenu();
        return CommandResult.Continue;
    }

    // Cắt một mảnh polyline hở gồm soDinh đỉnh bắt đầu từ đỉnh tu (vòng quanh nếu vượt cuối),
    // giữ bulge và bề rộng của từng đoạn.
    private static CadPolyline CatDoan(CadPolyline pl, int tu, int soDinh)
    {
        int n = pl.Vertices.Count;
        var cat = (CadPolyline)pl.CloneEntity();
        cat.IsClosed = false;
        cat.Vertices = new List<Vec2>();
        cat.Bulges = new List<double>();
        var widths = new List<(double, double)>(Math.Max(soDinh - 1, 0));
        for (int k = 0; k < soDinh; k++)
        {
            // The modulo wraps past the last vertex. This is what lets closed polylines be cut
            // across the seam.
            int chiSo = (tu + k) % n;
            cat.Vertices.Add(pl.Vertices[chiSo]);
            // The last vertex of a piece has no outgoing segment, so its bulge is 0 and no width
            // is recorded for it.
            cat.Bulges.Add(k < soDinh - 1 ? pl.BulgeAt(chiSo) : 0);
            if (k < soDinh - 1) widths.Add(pl.WidthAt(chiSo));
        }
        cat.ApplyWidths(widths);
        return cat;
    }

    // Thay polyline gốc bằng các mảnh: gỡ khỏi model, thêm các mảnh, đẩy undo thay thế —
    // undo gỡ các mảnh rồi trả polyline gốc về construct cũ.
    private static void ThayPolylineBangCacManh(CadPolyline goc, List<CadPolyline> manh, CommandContext ctx, string ten)
    {
        var quyCu = ctx.Document.ActiveConstruct;
        ctx.Document.RemoveEntities([goc], true);
        foreach (var pl in manh) ctx.Document.AddEntity(pl);
        ctx.Undo.Push(new LambdaUndo(ten,
            undo: () =>
            {
                foreach (var pl in manh) ctx.Document.RemoveEntity(pl.Id);
                if (quyCu is not null) ctx.Document.RestoreEntities(quyCu, new[] { goc });
                else ctx.Document.AddEntity(goc);
                ctx.Redraw();
            },
            redo: () =>
            {
                ctx.Document.RemoveEntities([goc], true);
                foreach (var pl in manh) ctx.Document.AddEntity(pl);
                ctx.Redraw();
            }));
        ctx.Redraw();
    }

    private CommandResult KeoThangToiDinh(CommandContext ctx)
    {
        var pl = _polyline!;
        int n = pl.Vertices.Count;
        var i1 = _dinhDauBS;
        var i2 = _dinh;
        var before = pl.CloneEntity();

        if (i1 == i2)
        {
            // Một đỉnh đơn: thẳng hoá ĐOẠN tiếp theo sau nó (đỉnh cuối polyline hở không có đoạn tiếp nào).
            if (!pl.IsClosed && i1 == n - 1)
            {
                ctx.Msg("PEDIT: đỉnh cuối không có đoạn đi ra để kéo thẳng.");
                return VeMenuDinh(ctx);
            }
            // A single marked vertex straightens only its outgoing segment. If that segment is
            // already straight, the code changes nothing and pushes no undo.
            if (GalbeLix.Core.Geometry.BulgeArc.IsStraight(pl.BulgeAt(i1)))
            {
                ctx.Msg("PEDIT: đoạn sau đỉnh này đã thẳng sẵn.");
                return VeMenuDinh(ctx);
            }
            pl.SetBulgeAt(i1, 0);
        }
        else if (!pl.IsClosed)
        {
            if (i1 > i2) (i1, i2) = (i2, i1);
            var verts = new List<Vec2>();
            var buls = new List<double>();
            var wids = new List<(double, double)>();
            for (int k = 0; k < n; k++)
            {
                // For an open polyline, the vertices strictly between i1 and i2 are removed.
                // Segment i1 becomes straight and runs from i1's start width to the end width of
                // the segment before i2.
                if (k <= i1 || k >= i2)
                {
                    verts.Add(pl.Vertices[k]);
                    buls.Add(k == i1 ? 0 : pl.BulgeAt(k));
                    if (k < n - 1) wids.Add(k == i1 ? (pl.WidthAt(i1).Item1, pl.WidthAt(i2 - 1).Item2) : pl.WidthAt(k));
                }
            }
            pl.Vertices = verts;
            pl.Bulges = buls;
            pl.ApplyWidths(wids);
            _dinh = i1;
        }
        else
        {
            // Polyline kín: giữ phần từ i2 vòng tới i1, đoạn khép từ i1 về i2 là đoạn thẳng.
            var verts = new List<Vec2>();
            var buls = new List<double>();
            var wids = new List<(double, double)>();
            // Same ring count as in Break: vertices from i2 forward to i1 are kept, and the
            // closing segment i1→i2 is straightened.
            int soDinh = ((i1 - i2 + n) % n) + 1;
            for (int t = 0; t < soDinh; t++)
            {
                int k = (i2 + t) % n;
                verts.Add(pl.Vertices[k]);
                buls.Add(t < soDinh - 1 ? pl.BulgeAt(k) : 0);
                // The closing segment's widths bridge from i1's start width to the end width of
                // the segment just before i2.
                wids.Add(t < soDinh - 1 ? pl.WidthAt(k) : (pl.WidthAt(i1).Item1, pl.WidthAt((i2 - 1 + n) % n).Item2));
            }
            pl.Vertices = verts;
            pl.Bulges = buls;
            pl.ApplyWidths(wids);
            // The kept vertices are re-indexed starting at i2, so the marker goes back to vertex
            // 0.
            _dinh = 0;
        }
        var after = pl.CloneEntity();
        ctx.PushGeometryUndo(pl, before, after, "PEDIT Straighten");
        _steps++;
        _tiepTuyen.Clear();
        ctx.Msg($"PEDIT: đã kéo thẳng, còn {pl.Vertices.Count} đỉnh.");
        ctx.Redraw();
        return VeMenuDinh(ctx);
    }

    // Vẽ dấu X tại đỉnh đang đánh dấu, cùng một đoạn ngắn theo hướng tiếp tuyến nếu đã đặt cho đỉnh đó.
    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx)
    {
        if (DinhDangDanhDau is not { } dd) return Array.Empty<Entity>();
        // The marker size follows the zoom and is floored at 1e-6, so a zero scale still draws
        // something.
        double r = Math.Max(1e-6, ctx.Camera.Scale) * 6;
        var extra = new List<Entity>
        {
            new CadLine { Start = new Vec2(dd.X - r, dd.Y - r), End = new Vec2(dd.X + r, dd.Y + r) },
            new CadLine { Start = new Vec2(dd.X - r, dd.Y + r), End = new Vec2(dd.X + r, dd.Y - r) },
        };
        // The tangent tick is four times the marker size.
        if (_tiepTuyen.TryGetValue(_dinh, out var g))
            extra.Add(new CadLine { Start = dd,
                                    End = dd + new Vec2(Math.Cos(g), Math.Sin(g)) * (r * 4) });
        return extra;
    }

    public override void OnCancel(CommandContext ctx)
    {
        DinhDangDanhDau = null;
        // Cancelling clears any selection left from selection phases.
        ctx.Document.ClearSelection();
        base.OnCancel(ctx);
    }

    private CommandResult AfterStep(CommandContext ctx, CommandResult inner)
    {
        // _steps counts only steps that actually completed. U allows at most this many undos
        // inside the session.
        if (inner == CommandResult.Completed) _steps++;
        PromptMenu();
        return CommandResult.Continue;
    }

    private CommandResult UndoStep(CommandContext ctx)
    {
        if (_steps == 0)
        {
            ctx.Msg("PEDIT: chưa chỉnh gì trong lệnh này để mà hoàn tác.");
            return CommandResult.Continue;
        }
        ctx.Undo.Undo();
        _steps--;
        ctx.Msg("PEDIT: đã hoàn tác một lượt.");
        ctx.Redraw();

        if (_nhieu)
        {
            // When no snapshot is left, the current set is filtered instead.
            var truoc = _tapTruoc.Count > 0 ? _tapTruoc.Pop() : _tap.ToList();
            _tap.Clear();
            // Only polylines still in the model after the undo stay in the edit set.
            _tap.AddRange(truoc.Where(p => ctx.Document.ActiveEntities.Any(e => e.Id == p.Id))); // polyline không còn trong model thì bỏ khỏi tập sửa
            if (_tap.Count == 0)
            {
                ctx.Msg("PEDIT: tập polyline đang chỉnh đã bị hoàn tác mất, kết thúc lệnh.");
                return CommandResult.Completed;
            }
            PromptMenu();
            return CommandResult.Continue;
        }

        // If the edited polyline has left the model, the code tries the polyline it replaced
        // (after Join or Break) before ending the command.
        if (!ctx.Document.ActiveEntities.Any(e => e.Id == _polyline!.Id))
        {
            if (_polylineTruoc.Count > 0)
            {
                var goc = _polylineTruoc.Pop(); // polyline đơn trước lượt vừa hoàn tác
                if (ctx.Document.ActiveEntities.Any(e => e.Id == goc.Id))
                {
                    _polyline = goc; // đã trở lại model — chỉnh tiếp trên nó
                    PromptMenu();
                    return CommandResult.Continue;
                }
            }
            ctx.Msg("PEDIT: polyline đang chỉnh đã bị hoàn tác mất, kết thúc lệnh.");
            return CommandResult.Completed;
        }
        PromptMenu();
        return CommandResult.Continue;
    }

    // ----------------------------------------------- Thao tác dùng chung

    // Join: nối mọi line/arc/polyline liên thông với polyline gốc trong khoảng hở tol; polyline gộp
    // nhận layer, màu, nét, bề rộng của polyline gốc. Trả Cancelled nếu không nét nào nối được.
    public static CommandResult ApplyJoin(CommandContext ctx, CadPolyline seed, double tol)
        => ApplyJoin(ctx, seed, tol, out _);
    public static CommandResult ApplyJoin(CommandContext ctx, CadPolyline seed, double tol, out CadPolyline? result)
        => ApplyJoin(ctx, seed, tol, out result, null);
    // ungVien != null: chỉ nối trong chính những nét người dùng vừa chọn, không lấy nét lạ khác trong model.
    public static CommandResult ApplyJoin(CommandContext ctx, CadPolyline seed, double tol, out CadPolyline? result, IReadOnlyList<Entity>? ungVien)
    {
        result = null;
        // With no candidate list given, every active entity in the model can join.
        var dsUngVien = ungVien is not null ? ungVien.ToList() : ctx.Document.ActiveEntities.ToList();
        if (!ModifyGeometry.TryJoinAllConnected(seed, dsUngVien, out var merged, out var consumed, tol))
        {
            ctx.Msg(ungVien is null ? "PEDIT Join: không có line/polyline liên thông để nối." : "PEDIT Join: 0 đoạn được nối — nét đã chọn không chạm đầu polyline.");
            return CommandResult.Cancelled;
        }
        // The merged polyline takes the seed's layer, level, width, colour, linetype and linetype
        // gen. The other joined pieces' properties are lost.
        merged.LayerId = seed.LayerId;
        merged.LevelId = seed.LevelId;
        merged.Width = seed.Width;
        merged.ColorIndex = seed.ColorIndex;
        merged.LinetypeName = seed.LinetypeName;
        merged.LinetypeGen = seed.LinetypeGen;
        ctx.Document.RemoveEntities(consumed, true);
        ctx.Document.AddEntity(merged);
        ctx.Undo.Push(new LambdaUndo(
            "PEDIT Join",
            undo: () =>
            {
                ctx.Document.RemoveEntity(merged.Id);
                // The construct is read when undo runs, not when the join happens. The other
                // replace helpers capture it beforehand instead.
                var quyCu = ctx.Document.ActiveConstruct;
                if (quyCu is not null) ctx.Document.RestoreEntities(quyCu, consumed);
                else foreach (var e in consumed) ctx.Document.AddEntity(e);
                ctx.Redraw();
            },
            redo: () =>
            {
                ctx.Document.RemoveEntities(consumed, true);
                ctx.Document.AddEntity(merged);
                ctx.Redraw();
            }));
        int vd = merged.Vertices.Count - seed.Vertices.Count;
        // consumed includes the seed, so the object count excludes it.
        ctx.Msg($"PEDIT Join: {vd} đoạn được nối vào polyline ({consumed.Count - 1} đối tượng, {merged.Vertices.Count} đỉnh).");
        ctx.Redraw();
        result = merged;
        return CommandResult.Completed;
    }

    public static CommandResult ApplyClose(CommandContext ctx, CadPolyline pl)
    {
        if (pl.IsClosed) { ctx.Msg("Polyline đã đóng."); return CommandResult.Cancelled; }
        // Closing needs at least three vertices.
        if (pl.Vertices.Count < 3) { ctx.Msg("PEDIT Close: cần ít nhất 3 đỉnh."); return CommandResult.Cancelled; }

        // Đỉnh cuối trùng đỉnh đầu (khép bằng tay) thì bỏ đỉnh cuối trước khi đóng.
        var coCanhThu4Trung = pl.Vertices.Count > 3 && Vec2.Distance(pl.Vertices[0], pl.Vertices[^1]) < 1e-9;

        var before = pl.CloneEntity();
        if (coCanhThu4Trung)
        {
            var cuoi = pl.Vertices.Count - 1; // chỉ số đỉnh cuối trùng đỉnh đầu
            pl.Vertices.RemoveAt(cuoi);
            // The per-segment lists are trimmed from the removed index on, so no list is longer
            // than the vertex count.
            if (pl.Bulges.Count > cuoi) pl.Bulges.RemoveRange(cuoi, pl.Bulges.Count - cuoi);
            if (pl.StartWidths.Count > cuoi) pl.StartWidths.RemoveRange(cuoi, pl.StartWidths.Count - cuoi);
            if (pl.EndWidths.Count > cuoi) pl.EndWidths.RemoveRange(cuoi, pl.EndWidths.Count - cuoi);
        }
        pl.IsClosed = true;
        var after = pl.CloneEntity();
        ctx.PushGeometryUndo(pl, before, after, "PEDIT Close");
        ctx.Msg("PEDIT: polyline đã đóng.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult ApplyOpen(CommandContext ctx, CadPolyline pl)
    {
        if (!pl.IsClosed) { ctx.Msg("Polyline đang mở sẵn."); return CommandResult.Cancelled; }
        var before = pl.CloneEntity();
        pl.IsClosed = false;
        var after = pl.CloneEntity();
        ctx.PushGeometryUndo(pl, before, after, "PEDIT Open");
        ctx.Msg("PEDIT: polyline đã mở.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    // Giữ nguyên đỉnh, chỉ đưa mọi bulge về 0 — các cung thành đoạn thẳng.
    public static CommandResult ApplyDecurve(CommandContext ctx, CadPolyline pl)
    {
        if (!pl.HasArcs)
        {
            ctx.Msg("PEDIT: polyline không có đoạn cung nào để bỏ.");
            return CommandResult.Cancelled;
        }
        var before = pl.CloneEntity();
        for (int i = 0; i < pl.Bulges.Count; i++) pl.Bulges[i] = 0;
        var after = pl.CloneEntity();
        ctx.PushGeometryUndo(pl, before, after, "PEDIT Decurve");
        ctx.Msg("PEDIT: đã bỏ cung, các đoạn về thẳng.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    // F: mỗi đoạn thay bằng một cặp cung tiếp xúc nhau, đi qua các đỉnh cũ; hướng tiếp tuyến tại đỉnh
    // lấy từ TiepTuyenFit, hoặc hướng đặt tay trong phiên. Bề rộng từng đoạn chia theo đỉnh chèn.
    public static CommandResult ApplyFit(CommandContext ctx, CadPolyline pl, IReadOnlyDictionary<int, double>? tiepTuyen = null)
    {
        int n = pl.Vertices.Count;
        if (n < 2)
        {
            ctx.Msg("PEDIT Fit: cần ít nhất 2 đỉnh.");
            return CommandResult.Cancelled;
        }
        // Manual tangents override computed ones only for indices inside [0, n). Stale keys are
        // ignored.
        var huong = TiepTuyenFit(pl.Vertices, pl.IsClosed);
        if (tiepTuyen is not null)
            foreach (var (k, g) in tiepTuyen)
                if (k >= 0 && k < n) huong[k] = g;
        // A closed polyline has n segments, including the closing one; an open one has n-1.
        int nDoan = pl.IsClosed ? n : n - 1;
        var dinhMoi = new List<Vec2>(2 * n);
        var bulgeMoi = new List<double>(2 * n);
        var rongMoi = pl.CoBeRongTungDoan() ? new List<(double, double)>(2 * n) : null;
        bool coCung = false;
        for (int i = 0; i < nDoan; i++)
        {
            var a = pl.Vertices[i];
            var b = pl.Vertices[(i + 1) % n];
            dinhMoi.Add(a);
            // A zero-length segment is kept as one straight segment with its old widths, because
            // no biarc can be built over a zero chord.
            if ((b - a).Length < 1e-9)
            {
                bulgeMoi.Add(0);
                rongMoi?.Add(pl.WidthAt(i));
                continue;
            }
            var (giua, bulgeDau, bulgeSau, tiLe) = SongCung(a, b, huong[i], huong[(i + 1) % n]);
            dinhMoi.Add(giua);
            bulgeMoi.Add(bulgeDau);
            bulgeMoi.Add(bulgeSau);
            coCung |= bulgeDau != 0 || bulgeSau != 0;
            if (rongMoi is not null)
            {
                var (dau, cuoi) = pl.WidthAt(i);
                var rongGiua = dau + (cuoi - dau) * tiLe;
                rongMoi.Add((dau, rongGiua));
                rongMoi.Add((rongGiua, cuoi));
            }
        }
        // If every biarc comes out with zero bulges, nothing is changed and no undo is pushed.
        if (!coCung)
        {
            ctx.Msg("PEDIT Fit: các đỉnh thẳng hàng, không có gì để cong hoá.");
            return CommandResult.Cancelled;
        }
        // An open polyline still needs its last vertex after the loop, with a trailing bulge of 0.
        if (!pl.IsClosed)
        {
            dinhMoi.Add(pl.Vertices[n - 1]);
            bulgeMoi.Add(0);
        }
        var before = pl.CloneEntity();
        pl.Vertices = dinhMoi;
        pl.Bulges = bulgeMoi;
        if (rongMoi is not null) pl.ApplyWidths(rongMoi);
        var after = pl.CloneEntity();
        ctx.PushGeometryUndo(pl, before, after, "PEDIT Fit");
        ctx.Msg($"PEDIT: đã cong hoá {nDoan} đoạn thành các cặp cung tiếp tuyến liên tục; polyline nay có {dinhMoi.Count} đỉnh (D để bỏ cung).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    // Hướng tiếp tuyến (radian) tại từng đỉnh cho F. Đỉnh đầu/cuối của polyline hở lấy theo đường tròn qua
    // ba đỉnh đầu/cuối; đỉnh giữa lấy theo đường tròn qua đỉnh đó và hai điểm phụ dựng trên hai cạnh kề.
    // Ba điểm thẳng hàng thì dùng hướng dây cung.
    private static double[] TiepTuyenFit(IReadOnlyList<Vec2> v, bool kin)
    {
        static Vec2 VecDonVi(Vec2 q) => q.Length < 1e-12 ? new Vec2(0, 0) : q.Normalized();
        int n = v.Count;
        Vec2 CanhTheoChiSo(int i)
        {
            int ii = ((i % n) + n) % n;
            return v[(ii + 1) % n] - v[ii];
        }
        var t = new double[n];
        // A single open segment has no third point for a circle, so both ends take the segment's
        // own direction.
        if (n == 2 && !kin)
        {
            var d = v[1] - v[0];
            t[0] = t[1] = Math.Atan2(d.Y, d.X); // một đoạn hở: cả hai đỉnh theo hướng cạnh
            return t;
        }
        for (int i = 0; i < n; i++)
        {
            if (!kin && i == 0)
            {
                // The first vertex of an open polyline uses the circle through its first three
                // vertices. The direction hint v[1]-v[0] chooses which of the two tangent
                // directions points along the polyline.
                t[0] = TiepTuyenDuongTron(v[0], v[0], v[1], v[2], v[1] - v[0]);
                continue;
            }
            if (!kin && i == n - 1)
            {
                t[i] = TiepTuyenDuongTron(v[i], v[i - 2], v[i - 1], v[i], v[i] - v[i - 1]);
                continue;
            }
            var c = v[i];
            var cSau = v[(i + 1) % n];
            var cTruoc = v[((i - 1) + n) % n];
            var canhSau = CanhTheoChiSo(i);
            var canhTruoc = CanhTheoChiSo(i - 1);
            Vec2 k, l1;
            // The helper point k is placed on the outgoing edge at a distance equal to the cross
            // product of that edge with the next unit edge. On an open polyline with no next-next
            // vertex, k falls back to the next vertex.
            if (kin || i + 2 <= n - 1)
            {
                var kCheo = Math.Abs(Vec2.Cross(canhSau, VecDonVi(CanhTheoChiSo(i + 1))));
                k = c + VecDonVi(canhSau) * kCheo;
            }
            else k = cSau;
            if (kin || i - 2 >= 0)
            {
                var lCheo = Math.Abs(Vec2.Cross(canhTruoc, VecDonVi(CanhTheoChiSo(i - 2))));
                l1 = c - VecDonVi(canhTruoc) * lCheo;
            }
            else l1 = cTruoc;
            // The tangent at vertex i comes from the circle through l1, c and k. k - l1 orients it
            // along the direction of travel.
            t[i] = TiepTuyenDuongTron(c, l1, c, k, k - l1);
        }
        return t;
    }

    // Hướng tiếp tuyến TẠI điểm tai của đường tròn qua ba điểm, chọn chiều cùng phía với `chieu`;
    // ba điểm thẳng hàng thì trả hướng của `chieu`.
    private static double TiepTuyenDuongTron(Vec2 tai, Vec2 a, Vec2 b, Vec2 c, Vec2 chieu)
    {
        var tam = TamDuongTron(a, b, c);
        if (tam is not { } tamSau)
        {
            var huong0 = Math.Atan2(chieu.Y, chieu.X);
            return huong0;
        }
        var rTai = tai - tamSau;
        var hdTung = new Vec2(-rTai.Y, rTai.X);
        // Of the two perpendiculars to the radius, the code keeps the one with a non-negative dot
        // product with chieu. Without this, the tangent could point backwards and flip the bulge
        // sign.
        var hd = Vec2.Dot(hdTung, chieu) >= 0 ? hdTung : new Vec2(rTai.Y, -rTai.X);
        return Math.Atan2(hd.Y, hd.X);
    }

    // Tâm đường tròn đi qua ba điểm, null nếu ba điểm (gần) thẳng hàng.
    private static Vec2? TamDuongTron(Vec2 a, Vec2 b, Vec2 c)
    {
        // denom is twice the signed area term of the circumcentre formula. The collinearity test
        // just below runs first, so the division never meets a near-zero denom.
        var denom = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
        var scale = Math.Max((b - a).Length * (c - a).Length, 1e-12);
        // The collinearity threshold scales with the product of the two side lengths. This keeps
        // the test the same for both tiny and huge drawings.
        if (Math.Abs(Vec2.Cross(b - a, c - a)) < 1e-10 * scale) return null;
        var ax = a.X * a.X + a.Y * a.Y;
        var bx = b.X * b.X + b.Y * b.Y;
        var cx = c.X * c.X + c.Y * c.Y;
        return new Vec2((ax * (b.Y - c.Y) + bx * (c.Y - a.Y) + cx * (a.Y - b.Y)) / denom,
                       (ax * (c.X - b.X) + bx * (a.X - c.X) + cx * (b.X - a.X)) / denom);
    }

    // Góc ôm tối đa của một cung khi cong hoá.
    private const double GocCungToiDa = 1.9 * Math.PI;

    // Cặp cung tiếp xúc nhau (biarc) nối a → b, theo hướng tiếp tuyến ta tại a và tb tại b.
    // Trả về điểm nối hai cung, bulge của cung đầu, bulge của cung sau, và vị trí điểm nối chiếu
    // trên dây cung (0..1).
    private static (Vec2 diem, double tgOuter, double tgInner, double mid) SongCung(Vec2 a, Vec2 b, double ta, double tb)
    {
        var delta = b - a;
        var chord = delta.Length;
        var phi0 = Math.Atan2(delta.Y, delta.X);
        // Both tangents are measured against the chord and normalised to (-π, π]. Their signs then
        // tell which side of the chord each one leans.
        var tf = ChuanHoaGoc(ta - phi0);   // góc tiếp tuyến đầu so với dây cung, trong (-π, π]
        var tj = ChuanHoaGoc(tb - phi0);
        // If both tangents lie along the chord, the segment stays straight: the join point is the
        // midpoint and both bulges are 0.
        if (Math.Abs(tf) < 1e-12 && Math.Abs(tj) < 1e-12)
            return ((a + b) * 0.5, 0, 0, 0.5); // hai tiếp tuyến trùng dây cung — đoạn thẳng
        double delta0;
        // Tangents on opposite sides of the chord form an S-curve; the join angle is then zero, so
        // the two arcs turn by -tf and tj on their own.
        if (tf * tj < 0) delta0 = 0; // hai tiếp tuyến khác phía dây cung — đường chữ S
        else if (tf * tj > 0)
            delta0 = Math.Sign(tf) * 2 * Math.Atan(Math.Sqrt(Math.Tan(tf / 2) * Math.Tan(tj / 2)));
        else
        {
            // Một tiếp tuyến trùng dây cung: một cung duy nhất, chia đôi tại điểm giữa cung.
            var bulgeMot = Math.Tan(Math.Clamp(tj - tf, -GocCungToiDa, GocCungToiDa) / 4);
            var giua = BulgeArc.MidPoint(a, b, bulgeMot);
            var bulgeNua = Math.Tan(Math.Clamp(tj - tf, -GocCungToiDa, GocCungToiDa) / 8);
            return (giua, bulgeNua, bulgeNua, 0.5);
        }
        // Each arc's sweep is clamped to ±1.9π. Without the clamp, tan(δ/4) heads toward infinity
        // as the sweep nears 2π.
        var deltaOuter = Math.Clamp(-(tf + delta0), -GocCungToiDa, GocCungToiDa);
        var deltaInner = Math.Clamp(tj + delta0, -GocCungToiDa, GocCungToiDa);
        // lam and mu are the angles of the join point seen from a and from b. scale is the
        // distance from a to that point, found by the sine rule in the triangle a, join point, b.
        var lam = (tf - delta0) / 2;
        var mu = (tj - delta0) / 2;
        // When mu ≈ lam, the sine denominator is near zero, so half the chord is used instead.
        var scale = Math.Abs(mu - lam) < 1e-9 ? chord / 2
                    : chord * Math.Sin(mu) / Math.Sin(mu - lam);
        var chenA = a + new Vec2(Math.Cos(phi0 + lam), Math.Sin(phi0 + lam)) * scale;
        // tiLe is the join point projected onto the chord as a fraction of its length, clamped to
        // [0, 1]. ApplyFit uses it to split a segment's start/end width. For example, widths 2→6
        // with tiLe 0.25 give 3 at the join.
        var tong = Vec2.Dot(chenA - a, delta) / (chord * chord);
        return (chenA, Math.Tan(deltaOuter / 4), Math.Tan(deltaInner / 4), Math.Clamp(tong, 0, 1));
    }

    // Chuẩn hoá góc về nằm trong (-π, π].
    private static double ChuanHoaGoc(double g)
    {
        while (g > Math.PI) g -= 2 * Math.PI;
        while (g <= -Math.PI) g += 2 * Math.PI;
        return g;
    }

    // Bật/tắt Ltype gen cho cả danh sách; mỗi polyline đổi là một undo riêng.
    public static CommandResult ApplyLinetypeGen(CommandContext ctx, IReadOnlyList<CadPolyline> ds, bool bat)
    {
        int dem = 0;
        foreach (var pl in ds)
        {
            // Polylines already in the requested state are skipped. Returning Completed only when
            // at least one changed keeps _steps honest.
            if (pl.LinetypeGen == bat) continue;
            var before = pl.CloneEntity();
            pl.LinetypeGen = bat;
            var after = pl.CloneEntity();
            ctx.PushGeometryUndo(pl, before, after, "PEDIT Ltype gen");
            dem++;
        }
        ctx.Msg(bat ? "PEDIT: nét đứt chạy liên tục qua đỉnh = bật."
                    : "PEDIT: nét đứt chạy liên tục qua đỉnh = tắt (mỗi đoạn bắt đầu lại mẫu nét).");
        ctx.Redraw();
        return dem > 0 ? CommandResult.Completed : CommandResult.Cancelled;
    }

    public static CommandResult ApplyReverse(CommandContext ctx, CadPolyline pl)
    {
        if (pl.Vertices.Count < 2)
        {
            ctx.Msg("PEDIT: cần ít nhất 2 đỉnh mới đảo chiều được.");
            return CommandResult.Cancelled;
        }
        var before = pl.CloneEntity();
        pl.DaoChieu();
        var after = pl.CloneEntity();
        ctx.PushGeometryUndo(pl, before, after, "PEDIT Reverse");
        ctx.Msg("PEDIT: đã đảo chiều thứ tự đỉnh.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    // Một bề rộng chung cho mọi đoạn; bỏ bề rộng riêng từng đoạn.
    public static CommandResult ApplyWidth(CommandContext ctx, CadPolyline pl, double width)
    {
        var before = pl.CloneEntity();
        // Setting one common width discards all per-segment widths.
        pl.Width = width;
        pl.StartWidths = new List<double>();
        pl.EndWidths = new List<double>();
        var after = pl.CloneEntity();
        ctx.PushGeometryUndo(pl, before, after, "PEDIT Width");
        ctx.Msg($"PEDIT: bề rộng = {width:0.###} mm.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
