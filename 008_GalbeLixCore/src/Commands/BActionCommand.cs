/*
 * Collects, one prompt at a time, the settings for a new action tied to one parameter of the block
 * currently being authored. It then appends that action to the block's action list as a single
 * undoable step. Start picks the block and session, and every point, text or Enter handler first
 * checks that the session is still open. The private _buoc step decides how each input is read,
 * and the fields fill up step by step. Chot reads all the gathered fields at the end. A parameter
 * removed by undo in the meantime cancels the command instead of producing an action.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// BACTION — khai hành động gắn với một tham số trong khối. Bốn bước: gắn vào tham số nào, kiểu
/// hành động, điểm hành động gắn với tham số đó, rồi vật chịu hành động.
/// </summary>
public sealed class BActionCommand : CadCommandBase
{
    private enum Buoc
    {
        /// <summary>
        /// Steps in the order they can occur. Which of them are visited depends on the parameter
        /// kind and the action kind chosen.
        /// </summary>
        ThamSo, Kieu, DiemGan, Goc1, Goc2, Vat, VatXoay, CachHang, GocO, CachCot, BangTra,
    }

    public override string Name => "BACTION";

    /// <summary>
    /// Current step; OnPoint, OnText and OnEnter all switch on it, so every prompt change must also
    /// set it.
    /// </summary>
    private Buoc _buoc;
    private BlockDefinition? _def;
    /// <summary>
    /// Session captured at Start so later handlers can tell whether that same authoring session is
    /// still alive.
    /// </summary>
    private PhienSoanKhoi? _phien;
    private BlockParameter? _tham;
    /// <summary>
    /// Set directly for rotation and flip parameters, otherwise by ChonKieu from the typed keyword.
    /// </summary>
    private BlockActionKind _loai;
    /// <summary>Hành động gắn với điểm đầu của tham số (ngược lại là điểm cuối).</summary>
    private bool _theoDiemDau;
    /// <summary>Khung kéo giãn — hai góc đối diện.</summary>
    private Vec2 _a, _b;
    /// <summary>Tham số XY: hệ số theo góc gắn hành động.</summary>
    private Vec2 _heSoXy = new(1, 1);
    /// <summary>
    /// Ids of entities the action moves or stretches; duplicates are refused when picking.
    /// </summary>
    private readonly List<Guid> _vat = [];
    /// <summary>
    /// Ids picked in the extra step used only by polar stretch.
    /// </summary>
    private readonly List<Guid> _vatXoay = [];
    /// <summary>Góc thứ nhất của ô đơn vị khi khai mảng theo tham số XY.</summary>
    private Vec2 _gocO;
    /// <summary>
    /// Row spacing for an XY array, either typed or taken from the unit cell height.
    /// </summary>
    private double _cachHang;
    /// <summary>Bước "bảng tra" — đối tượng phiên của BACTION.</summary>
    private KhaiBangTra? _bang;

    /// <summary>Tham số gắn được hành động = khoảng cách/góc/điểm/cực/XY/bảng tra — loại
    /// Visibility/Alignment không có vẽ lại theo tham số.</summary>
    private static bool LaiDuoc(BlockParameter p) =>
        p.Kind is not (BlockParamKind.Visibility or BlockParamKind.Alignment);

    /// <summary>
    /// Ends the command at once when no block is being authored, or when the block has no parameter
    /// LaiDuoc accepts.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _def = BlockAuthoring.KhoiDangSoan(ctx, Name);
        if (_def == null) { ctx.Commands?.ReleaseActive(); return; }
        // Kept so SongConKhong can compare against the session that was open when the command
        // began.
        _phien = ctx.Document.PhienSoanKhoi;
        if (!_def.Parameters.Any(LaiDuoc))
        {
            ctx.Msg($"{Name}: khối chưa có tham số khoảng cách nào, cũng không có tham số xoay, lật, điểm, cực, XY hay bảng tra — khai bằng BPARAMETER trước.");
            ctx.Commands?.ReleaseActive();
            return;
        }
        // First prompt; a parameter can be picked on the drawing or typed by name.
        VeChonThamSo();
    }

    private void VeChonThamSo()
    {
        _buoc = Buoc.ThamSo;
        // Free text is on so a typed parameter name reaches OnText instead of being parsed as a
        // coordinate.
        ExpectsFreeText = true;
        Prompt = "Chọn tham số:";
    }

    /// <summary>
    /// Called first by every input handler, so a closed session cancels before any field is read or
    /// changed.
    /// </summary>
    private bool SongConKhong(CommandContext ctx)
    {
        if (BlockAuthoring.PhienConSong(ctx, _def!, _phien)) return true;
        ctx.Msg($"{Name}: phiên soạn khối đã đóng — lệnh bị huỷ, chưa khai gì.");
        return false;
    }

    /// <summary>
    /// Records the parameter and routes to the next step by its kind. On a rejected kind it returns
    /// Continue, so the user can pick again at the same step.
    /// </summary>
    private CommandResult NhanThamSo(BlockParameter p, CommandContext ctx)
    {
        if (!LaiDuoc(p))
        {
            ctx.Msg($"{Name}: '{p.Name}' không phải tham số gắn được hành động ({KhoiDongKho.TenLoai(p.Kind)}).");
            return CommandResult.Continue;
        }
        _tham = p;
        // Turned off again so later steps parse typed coordinates; the lookup branch turns it back
        // on for its own dialogue.
        ExpectsFreeText = false;
        switch (p.Kind)
        {
            // Rotation and flip each allow one action kind, so the kind prompt and the anchor step
            // are skipped.
            case BlockParamKind.Rotation:
                _loai = BlockActionKind.Rotate;
                VeChonVat();
                break;
            case BlockParamKind.Flip:
                _loai = BlockActionKind.Flip;
                VeChonVat();
                break;
            case BlockParamKind.Lookup:
                // The lookup dialogue is handed to KhaiBangTra; a null result cancels the whole
                // command.
                _bang = KhaiBangTra.Mo(Name, _def!, p, ctx);
                if (_bang == null) return CommandResult.Cancelled;
                _buoc = Buoc.BangTra;
                ExpectsFreeText = true;
                Prompt = _bang.Prompt;
                break;
            case BlockParamKind.Point:
                _buoc = Buoc.Kieu;
                Prompt = "Kiểu hành động [Move/sTretch]:";
                break;
            case BlockParamKind.Polar:
                _buoc = Buoc.Kieu;
                Prompt = "Kiểu hành động [Array/Move/Scale/sTretch/Polar stretch]:";
                break;
            default:   // khoảng cách, tỷ lệ, XY
                _buoc = Buoc.Kieu;
                Prompt = "Kiểu hành động [Array/Move/Scale/sTretch]:";
                break;
        }
        return CommandResult.Continue;
    }

    /// <summary>
    /// Both stretch kinds and all other kinds share the same step and differ only in prompt text.
    /// </summary>
    private void VeChonVat()
    {
        _buoc = Buoc.Vat;
        var kiemSoat = _loai is BlockActionKind.Stretch or BlockActionKind.PolarStretch;
        Prompt = kiemSoat ? "Chọn vật cần kéo giãn (Enter = xong):"
                          : "Chọn vật chịu hành động (Enter = xong):";
    }

    /// <summary>Khoảng cách từ điểm đến <i>tham số</i> — không phải đến một đỉnh. Tham số xoay:
    /// gần đoạn nối tâm–tay quay hoặc gần đường tròn qua tay quay. Tham số điểm, cực: khoảng cách
    /// đến điểm gốc. Tham số còn lại: đoạn giữa hai điểm.</summary>
    private static double CachThamSo(Vec2 point, BlockParameter p) => p.Kind switch
    {
        BlockParamKind.Rotation =>
            Math.Min(BlockAuthoring.CachDoan(point, p.BasePoint, p.HandlePoint),
                     Math.Abs(Vec2.Distance(point, p.BasePoint) - Vec2.Distance(p.BasePoint, p.HandlePoint))),
        // Điểm, Cực — một điểm hiển thị, chỉ tay vào tâm là gắn được.
        BlockParamKind.Point or BlockParamKind.Polar => Vec2.Distance(point, p.BasePoint),
        _ => BlockAuthoring.CachDoan(point, p.BasePoint, p.HandlePoint),
    };

    /// <summary>Bốn góc của tham số XY — điểm gốc, điểm thứ hai và hai góc còn lại của khung.</summary>
    private static (Vec2 Base, Vec2 Second, Vec2 X, Vec2 Y) GocXy(BlockParameter p) => (
        p.BasePoint, p.HandlePoint,
        new Vec2(p.HandlePoint.X, p.BasePoint.Y), new Vec2(p.BasePoint.X, p.HandlePoint.Y));

    /// <summary>
    /// Handles a picked point at whichever step is active; steps that take no point fall through to
    /// the final message.
    /// </summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (!SongConKhong(ctx)) return CommandResult.Cancelled;
        var def = _def!;
        switch (_buoc)
        {
            case Buoc.ThamSo:
                // Pick tolerance is eight times the camera scale. The closest parameter within it
                // wins; on equal distance the earlier one in the list is kept, since the test is
                // strictly less.
                var dungSai = ctx.Camera.Scale * 8;
                BlockParameter? gan = null;
                var xa = double.MaxValue;
                foreach (var p in def.Parameters.Where(LaiDuoc))
                {
                    var d = CachThamSo(point, p);
                    if (d <= dungSai && d < xa) { gan = p; xa = d; }
                }
                if (gan == null)
                {
                    ctx.Msg($"{Name}: chỗ này không có tham số — chỉ vào đoạn nối hai điểm của tham số, hoặc gõ tên tham số.");
                    return CommandResult.Continue;
                }
                return NhanThamSo(gan, ctx);

            case Buoc.DiemGan:
                var pg = _tham!;
                // Anchor points get three times the ordinary pick tolerance.
                var dungSaiGoc = ctx.Camera.Scale * 8 * 3;
                if (pg.Kind == BlockParamKind.Xy)
                {
                    var (bNode, sNode, xNode, yNode) = GocXy(pg);
                    // Sorts the four XY corners by distance and takes the nearest; OrderBy is
                    // stable, so on a tie the earlier corner in this list wins.
                    var (goc, node) = new[]
                    {
                        (Goc: "BASE", Node: bNode),
                        (Goc: "SECOND", Node: sNode),
                        (Goc: "XCORNER", Node: xNode), (Goc: "YCORNER", Node: yNode),
                    }.OrderBy(x => Vec2.Distance(point, x.Node)).First();
                    if (Vec2.Distance(point, node) > dungSaiGoc)
                    {
                        ctx.Msg($"{Name}: chỉ vào một trong bốn góc của tham số, hoặc gõ B / S / X / Y.");
                        return CommandResult.Continue;
                    }
                    return GanGocXy(goc);
                }
                // Distance to each end of the parameter. The nearer end is chosen, and an exact
                // tie counts as the second point because the test is strictly less.
                var outO = Vec2.Distance(point, pg.BasePoint);
                var outE = Vec2.Distance(point, pg.HandlePoint);
                if (Math.Min(outO, outE) > dungSaiGoc)
                {
                    ctx.Msg($"{Name}: chỉ vào một trong hai điểm của tham số, hoặc gõ T (điểm đầu) / S (điểm cuối).");
                    return CommandResult.Continue;
                }
                return GanDiem(outO < outE, ctx);

            // First frame corner; the rubber band then follows the cursor until the opposite
            // corner is given.
            case Buoc.Goc1:
                _a = point;
                RubberBandFrom = point;
                _buoc = Buoc.Goc2;
                Prompt = "Góc đối diện:";
                return CommandResult.Continue;

            case Buoc.Goc2:
                // Rejects a frame with zero width or height. For example, with _a at (0,0) a point
                // at (5,0) is refused because its Y difference is zero.
                if (Math.Abs(point.X - _a.X) < 1e-9 || Math.Abs(point.Y - _a.Y) < 1e-9)
                {
                    ctx.Msg($"{Name}: khung kéo giãn phải có chiều rộng và chiều cao — chỉ góc đối diện khác.");
                    return CommandResult.Continue;
                }
                _b = point;
                RubberBandFrom = null;
                VeChonVat();
                return CommandResult.Continue;

            // Shared by the main target list and the rotate-only list of polar stretch; _buoc
            // picks which list is filled.
            case Buoc.Vat:
            case Buoc.VatXoay:
                var dungSaiVat = ctx.Camera.Scale * 8;
                Entity? trung = null;
                foreach (var n in BEditCommand.NetDangSoan(ctx, def))
                    if (n.HitTest(point, dungSaiVat)) trung = n;
                if (trung == null)
                {
                    ctx.Msg($"{Name}: chỗ này không có nét nào của khối.");
                    return CommandResult.Continue;
                }
                var danhSach = _buoc == Buoc.Vat ? _vat : _vatXoay;
                // A repeated pick is reported and not added, so each list holds distinct ids.
                if (danhSach.Contains(trung.Id)) { ctx.Msg($"{Name}: vật này đã chọn."); return CommandResult.Continue; }
                danhSach.Add(trung.Id);
                ctx.Msg($"{Name}: đã chọn {danhSach.Count} vật.");
                return CommandResult.Continue;

            // At the row spacing step a point, instead of a number, starts a unit cell whose size
            // supplies both spacings.
            case Buoc.CachHang:
                _gocO = point;
                RubberBandFrom = point;
                _buoc = Buoc.GocO;
                // Numeric input is off because the next step expects the cell's opposite corner.
                ExpectsNumericText = false;
                Prompt = "Góc đối diện của ô đơn vị:";
                return CommandResult.Continue;

            case Buoc.GocO:
                var dai = Math.Abs(point.X - _gocO.X);
                var cao = Math.Abs(point.Y - _gocO.Y);
                // The negated comparison also rejects NaN sizes. For example, a corner at (0,0)
                // and a point at (4,-3) give width 4 and height 3.
                if (!(dai > 1e-9) || !(cao > 1e-9))
                {
                    ctx.Msg($"{Name}: ô đơn vị phải có chiều rộng và chiều cao — chỉ góc đối diện khác.");
                    return CommandResult.Continue;
                }
                RubberBandFrom = null;
                // Height becomes row spacing and width goes to Chot as column spacing; in the
                // example above rows are 3 apart and columns 4.
                _cachHang = cao;
                return Chot(ctx, dai);
        }
        ctx.Msg($"{Name}: bước này không nhận điểm.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Handles typed text; input is trimmed first, so padded keywords and names still match.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (!SongConKhong(ctx)) return CommandResult.Cancelled;
        var def = _def!;
        var s = text.Trim();
        switch (_buoc)
        {
            case Buoc.ThamSo:
                // A name matching no parameter lists the available names and leaves the step
                // unchanged.
                var theoTen = KhoiDongKho.TimThamSo(def, s);
                if (theoTen == null)
                {
                    ctx.Msg($"{Name}: khối '{def.Name}' không có tham số '{s}'. Đang có: {KhoiDongKho.LietKeTenThamSo(def)}.");
                    return CommandResult.Continue;
                }
                return NhanThamSo(theoTen, ctx);

            case Buoc.BangTra:
                // The lookup parameter may have been removed by undo while the dialogue was open,
                // so it is checked before every step.
                if (!def.Parameters.Contains(_bang!.ThamSo))
                { ctx.Msg($"{Name}: tham số '{_bang.ThamSo.Name}' không còn trong khối (đã hoàn tác) — lệnh bị huỷ."); return CommandResult.Cancelled; }
                var kq = _bang.OnText(s, ctx);
                // The lookup dialogue can change its own prompt on each answer, so it is copied
                // back after every call.
                Prompt = _bang.Prompt;
                return kq;

            case Buoc.Kieu:
                return ChonKieu(s, ctx);

            case Buoc.DiemGan:
                if (_tham!.Kind == BlockParamKind.Xy)
                {
                    // An empty reply selects BASE for XY, which later gives multiplier (0,0) and
                    // the stationary-point warning.
                    var goc = s.Length == 0 ? "BASE"
                        : BlockAuthoring.Khop(s, ("B", "BASE"), ("S", "SECOND"), ("X", "XCORNER"), ("Y", "YCORNER"),
                            ("BASE POINT", "BASE"), ("SECOND POINT", "SECOND"));
                    if (goc == null)
                    {
                        ctx.Msg($"{Name}: tuỳ chọn Base point, Second point, Xcorner hoặc Ycorner, hoặc chỉ vào một góc của tham số.");
                        return CommandResult.Continue;
                    }
                    return GanGocXy(goc);
                }
                // For other parameters an empty reply selects SECOND, so the action follows the
                // second point.
                var diem = s.Length == 0 ? "SECOND"
                    : BlockAuthoring.Khop(s, ("T", "START"), ("S", "SECOND"), ("START POINT", "START"), ("SECOND POINT", "SECOND"));
                if (diem == null)
                {
                    ctx.Msg($"{Name}: tuỳ chọn Start hoặc Second, hoặc chỉ vào một điểm của tham số.");
                    return CommandResult.Continue;
                }
                return GanDiem(diem == "START", ctx);

            case Buoc.Goc1:
                // CPolygon is recognised but refused; only a rectangular frame from two corners is
                // accepted.
                if (BlockAuthoring.Khop(s, ("CP", "CPOLYGON")) == "CPOLYGON")
                { ctx.Msg($"{Name}: khung đa giác chưa có — chỉ hai góc của khung chữ nhật."); return CommandResult.Continue; }
                ctx.Msg($"{Name}: bước này đợi một điểm, không nhận \"{s}\" — chỉ điểm trên bản vẽ hoặc gõ toạ độ x,y.");
                return CommandResult.Continue;

            case Buoc.Vat:
            case Buoc.VatXoay:
                // Either ALL or T replaces the current list with every entity of the block.
                if (!string.Equals(s, "ALL", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(s, "T", StringComparison.OrdinalIgnoreCase))
                {
                    ctx.Msg($"{Name}: bước này chỉ điểm vào vật, gõ ALL để lấy tất cả, hoặc Enter khi xong — không nhận \"{s}\".");
                    return CommandResult.Continue;
                }
                var danhSach = _buoc == Buoc.Vat ? _vat : _vatXoay;
                // Cleared first, so taking all after single picks leaves no duplicate ids.
                danhSach.Clear();
                foreach (var n in BEditCommand.NetDangSoan(ctx, def)) danhSach.Add(n.Id);
                ctx.Msg($"{Name}: lấy tất cả {danhSach.Count} vật của khối '{def.Name}'.");
                return CommandResult.Continue;

            case Buoc.CachHang:
            case Buoc.CachCot:
                // Accepts only a parsed, positive, finite distance; zero, negative, infinity or
                // unparsable text keep the step.
                if (!KhoiDongKho.DocSo(s, out var kc) || kc <= 0 || !double.IsFinite(kc))
                {
                    ctx.Msg($"{Name}: \"{s}\" không phải một khoảng cách dương.");
                    return CommandResult.Continue;
                }
                if (_buoc == Buoc.CachHang)
                {
                    _cachHang = kc;
                    VeCachCot();
                    return CommandResult.Continue;
                }
                // Column spacing is the last value needed, so it goes straight to Chot.
                return Chot(ctx, kc);
        }
        ctx.Msg($"{Name}: bước này đợi một điểm, không nhận \"{s}\" — chỉ điểm trên bản vẽ hoặc gõ toạ độ x,y.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Reads the action kind from keywords allowed for the parameter's kind. Khop's result is
    /// compared to the full keyword, and null means no match.
    /// </summary>
    private CommandResult ChonKieu(string s, CommandContext ctx)
    {
        var tp = _tham!;
        string? kieu;
        kieu = tp.Kind switch
        {
            BlockParamKind.Polar => BlockAuthoring.Khop(s, ("A", "ARRAY"), ("M", "MOVE"), ("S", "SCALE"),
                ("T", "STRETCH"), ("P", "POLAR STRETCH"), ("POLAR", "POLAR STRETCH")),
            BlockParamKind.Point => BlockAuthoring.Khop(s, ("M", "MOVE"), ("T", "STRETCH")),
            _ => BlockAuthoring.Khop(s, ("A", "ARRAY"), ("M", "MOVE"), ("S", "SCALE"), ("T", "STRETCH")),
        };
        if (kieu == null)
        {
            ctx.Msg($"{Name}: không có kiểu hành động \"{s}\" — gõ Stretch hoặc chữ trong ngoặc vuông.");
            return CommandResult.Continue;
        }
        // Kéo giãn theo tham số điểm chưa có trong lệnh này.
        if (kieu == "STRETCH" && tp.Kind == BlockParamKind.Point)
            { ctx.Msg($"{Name}: hành động kiểu này chưa có trong lệnh {Name} — dùng bảng khai của BEDIT (D=dời, C=co giãn, M=mảng)."); return CommandResult.Continue; }
        // Any matched keyword not named here is STRETCH, the only remaining option.
        _loai = kieu switch
        {
            "MOVE" => BlockActionKind.Move,
            "SCALE" => BlockActionKind.Scale,
            "ARRAY" => BlockActionKind.Array,
            "POLAR STRETCH" => BlockActionKind.PolarStretch,
            _ => BlockActionKind.Stretch,
        };
        // Co giãn, mảng và dời theo tham số điểm không hỏi điểm gắn — đi thẳng sang chọn vật.
        if (_loai is BlockActionKind.Scale or BlockActionKind.Array ||
            (_loai == BlockActionKind.Move && tp.Kind == BlockParamKind.Point))
        {
            VeChonVat();
            return CommandResult.Continue;
        }
        _buoc = Buoc.DiemGan;
        // The XY prompt offers four corners with Base as default; others offer two points with
        // Second as default, matching what OnText does on empty input.
        Prompt = tp.Kind == BlockParamKind.Xy
            ? "Chỉ điểm của tham số gắn với hành động hoặc [Base point/Second point/Xcorner/Ycorner] <Base>:"
            : "Chỉ điểm của tham số gắn với hành động hoặc [sTart point/Second point] <Second>:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Enter moves past the open-ended steps; at any step without its own case it cancels the
    /// command.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (!SongConKhong(ctx)) return CommandResult.Cancelled;
        switch (_buoc)
        {
            case Buoc.DiemGan:
                return OnText("", ctx);     // Enter ở DiemGan = chọn điểm mặc định như OnText
            case Buoc.BangTra:
                return OnText("", ctx);
            case Buoc.Vat:
                // The main target list must be non-empty before the command continues past this
                // step.
                if (_vat.Count == 0) { ctx.Msg($"{Name}: chưa chọn vật nào — chọn ít nhất một vật rồi Enter."); return CommandResult.Continue; }
                // Polar stretch asks next for entities that only rotate, and that list may stay
                // empty.
                if (_loai == BlockActionKind.PolarStretch) { _buoc = Buoc.VatXoay; Prompt = "Chọn vật chỉ xoay (Enter = xong):"; return CommandResult.Continue; }
                if (_loai == BlockActionKind.Array)
                {
                    // An XY array asks for row spacing first; other arrays need only column
                    // spacing.
                    if (_tham!.Kind == BlockParamKind.Xy) { _buoc = Buoc.CachHang; ExpectsNumericText = true; Prompt = "Khoảng cách giữa các hàng hoặc chỉ ô đơn vị (---):"; return CommandResult.Continue; }
                    VeCachCot();
                    return CommandResult.Continue;
                }
                // Remaining kinds need nothing more, so column spacing 0 is passed and left
                // unused.
                return Chot(ctx, 0);
            case Buoc.VatXoay:
                return Chot(ctx, 0);
        }
        // Steps that expect a point or a number treat Enter as giving up.
        ctx.Msg($"{Name}: bỏ dở, chưa khai gì.");
        return CommandResult.Cancelled;
    }

    private void VeCachCot()
    {
        _buoc = Buoc.CachCot;
        ExpectsNumericText = true;
        Prompt = "Khoảng cách giữa các cột (|||):";
    }

    private CommandResult GanDiem(bool diemDau, CommandContext ctx)
    {
        _theoDiemDau = diemDau;
        return SauDiemGan();
    }

    /// <summary>
    /// Maps the chosen corner to per-axis factors: SECOND follows both axes, XCORNER only X,
    /// YCORNER only Y, and BASE neither.
    /// </summary>
    private CommandResult GanGocXy(string goc)
    {
        _heSoXy = goc switch
        {
            "SECOND" => new Vec2(1, 1),
            "XCORNER" => new Vec2(1, 0),
            "YCORNER" => new Vec2(0, 1),
            _ => new Vec2(0, 0),
        };
        return SauDiemGan();
    }

    /// <summary>
    /// Move goes to target picking after the anchor; the stretch kinds next ask for the frame.
    /// </summary>
    private CommandResult SauDiemGan()
    {
        // Dời thẳng theo vector tham số, không cần khung vùng — bước khung chỉ dành kéo giãn.
        if (_loai == BlockActionKind.Move) { VeChonVat(); return CommandResult.Continue; }
        _buoc = Buoc.Goc1;
        Prompt = "Góc thứ nhất của khung kéo giãn hoặc [CPolygon]:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Share of the parameter's length the action follows. Without DoTuGiua, start gives 0 and end
    /// gives 1. With DoTuGiua, start gives -0.5 and end gives 0.5, each side taking half.
    /// </summary>
    internal static double HeSoTheoDiemGan(BlockParameter p, bool diemDau) =>
        !p.DoTuGiua ? (diemDau ? 0 : 1)                              // điểm đầu đứng yên, cả đoạn theo điểm cuối
            : (diemDau ? -0.5 : 0.5);                                // gốc ở giữa — nửa đoạn mỗi bên

    /// <summary>
    /// Builds the action from the gathered fields, adds it to the block and pushes its undo.
    /// cachCot is used only for arrays.
    /// </summary>
    private CommandResult Chot(CommandContext ctx, double cachCot)
    {
        if (_vat.Count == 0) { ctx.Msg($"{Name}: chưa chọn vật nào — chọn ít nhất một vật rồi Enter."); return CommandResult.Continue; }
        var def = _def!;
        var tham = _tham!;
        // Tham số có thể đã bị hoàn tác trong lúc lệnh dang dở — khai hành động trỏ vào tham số
        // không còn thì hỏng im lặng. Bỏ cả lệnh, chưa khai gì.
        if (!def.Parameters.Contains(tham))
        { ctx.Msg($"{Name}: tham số '{tham.Name}' không còn trong khối (đã hoàn tác) — lệnh bị huỷ, chưa khai gì."); return CommandResult.Cancelled; }
        // The target ids are spread into a new collection, so later changes to _vat do not reach
        // the stored action.
        var hd = new BlockAction
        {
            ParameterName = tham.Name, Kind = _loai,
            TargetIds = [.. _vat],
        };
        // Starts at 1 so only the branches that set a real distance factor can trigger the
        // zero-factor warning below.
        var heSo = 1.0;
        if (_loai is BlockActionKind.Stretch or BlockActionKind.PolarStretch)
        {
            // Khung lưu theo góc nhỏ nhất và góc lớn nhất.
            hd.FrameMin = new Vec2(Math.Min(_a.X, _b.X), Math.Min(_a.Y, _b.Y));
            // Frame is normalised to min and max corners. For example, corners (5,1) and (2,4)
            // store min (2,1) and max (5,4).
            hd.FrameMax = new Vec2(Math.Max(_a.X, _b.X), Math.Max(_a.Y, _b.Y));
        }
        switch (_loai)
        {
            case BlockActionKind.Stretch:
            case BlockActionKind.Move:
                // XY uses the per-axis corner factors; polar uses 0 or 1 by the chosen point;
                // point parameters set no factor; all others use HeSoTheoDiemGan.
                if (tham.Kind == BlockParamKind.Xy) hd.XyMultiplier = _heSoXy;
                else if (tham.Kind == BlockParamKind.Polar) { heSo = _theoDiemDau ? 0 : 1; hd.DistanceMultiplier = heSo; }
                else if (tham.Kind != BlockParamKind.Point) { heSo = HeSoTheoDiemGan(tham, _theoDiemDau); hd.DistanceMultiplier = heSo; }
                break;
            case BlockActionKind.PolarStretch:
                heSo = _theoDiemDau ? 0 : 1;
                hd.DistanceMultiplier = heSo;
                // Entities already in the main target list are left out of the rotate-only list.
                hd.RotateIds = _vatXoay.Where(id => !_vat.Contains(id)).ToList();
                break;
            case BlockActionKind.Scale:
                hd.ScaleBase = tham.BasePoint;
                // A centred distance parameter moves the scale base half the parameter's length
                // back.
                if (tham.Kind == BlockParamKind.Distance && tham.DoTuGiua) hd.ScaleBaseMultiplier = -0.5;
                break;
            case BlockActionKind.Array:
                hd.ColumnSize = cachCot;
                // Row spacing is set only for XY; other arrays leave RowSize unset, and the
                // message below treats a non-positive RowSize as having no rows.
                if (tham.Kind == BlockParamKind.Xy) hd.RowSize = _cachHang;
                break;
        }
        def.Actions.Add(hd);
        var viTri = def.Actions.Count - 1;
        // Undo removes this action instance. Redo inserts it at its old index, clamped to the
        // current count so a shorter list cannot throw.
        ctx.Undo.Push(new LambdaUndo(Name, () => def.Actions.Remove(hd), () => def.Actions.Insert(Math.Min(viTri, def.Actions.Count), hd)));
        ctx.Redraw();
        // A zero factor means the chosen point is the stationary one, so the action moves nothing.
        if (heSo == 0)
            ctx.Msg($"{Name}: gốc đo ở điểm đầu thì điểm đầu đứng yên — hành động gắn điểm đầu không dời vật nào (muốn dời, đặt gốc đo ở điểm giữa).");
        // An XY Move or Stretch tied to BASE has factors (0,0) and likewise moves nothing.
        if (tham.Kind == BlockParamKind.Xy && _loai is BlockActionKind.Move or BlockActionKind.Stretch && _heSoXy.Length < 1e-9)
            ctx.Msg($"{Name}: điểm gốc của tham số XY đứng yên — hành động gắn điểm gốc không dời vật nào.");
        if (_loai == BlockActionKind.Stretch)
            ctx.Msg($"{Name}: đã khai hành động kéo giãn theo '{tham.Name}' — {hd.TargetIds.Count} vật, " +
                $"khung ({KhoiDongKho.DinhSo(hd.FrameMin.X)},{KhoiDongKho.DinhSo(hd.FrameMin.Y)})–({KhoiDongKho.DinhSo(hd.FrameMax.X)},{KhoiDongKho.DinhSo(hd.FrameMax.Y)}), " +
                $"hệ số {KhoiDongKho.DinhSo(heSo)}.");
        else if (_loai == BlockActionKind.PolarStretch)
            ctx.Msg($"{Name}: đã khai hành động kéo cực theo '{tham.Name}' — {hd.TargetIds.Count} vật kéo, {hd.RotateIds.Count} vật chỉ xoay.");
        else if (_loai == BlockActionKind.Array)
            ctx.Msg(hd.RowSize <= 0
                ? $"{Name}: đã khai mảng theo '{tham.Name}' — {hd.TargetIds.Count} vật, cột cách {KhoiDongKho.DinhSo(hd.ColumnSize)}."
                : $"{Name}: đã khai mảng theo '{tham.Name}' — {hd.TargetIds.Count} vật, cột cách {KhoiDongKho.DinhSo(hd.ColumnSize)}, hàng cách {KhoiDongKho.DinhSo(hd.RowSize)}.");
        else
            ctx.Msg($"{Name}: đã khai hành động theo '{tham.Name}' — {hd.TargetIds.Count} vật.");
        return CommandResult.Completed;
    }
}
