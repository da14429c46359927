/*
 * Opens a block editing session and then, on a second run, runs a step-by-step dialog that
 * declares dynamic parameters, actions, visibility states and lookup tables on the block
 * definition being edited. OnText, OnPoint and OnEnter each branch on _buoc. In the ChonKhoi step
 * they resolve a block and call EnterBlockEdit; in every other step they hand off to the BangKhai
 * handlers. Each handler checks its input, keeps it in a field, then sets the next _buoc and
 * Prompt. A final step writes to the definition through ChotThamSo, ChotTrangThai, ChotHanhDong,
 * ChotBangTra or one of the Xoa methods. Every such write goes through Ghi into one undo group
 * that stays open until ChotNhom closes it, when the dialog quits or is cancelled.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// The block authoring session. While it is open every ordinary command draws into the
/// block's own space; a second BEDIT opens the dialog that declares the block's dynamic
/// parameters, actions, visibility states and lookup tables.
/// </summary>
public sealed class BEditCommand : CadCommandBase
{
    /// <summary>
    /// Besides naming the command, this string labels every undo entry Ghi pushes and the group
    /// ChotNhom closes.
    /// </summary>
    public override string Name => "BEDIT";

    /// <summary>
    /// Printed only after EnterBlockEdit reports Completed, whether the block came from
    /// preselection, a typed name or a pick.
    /// </summary>
    private const string NhacSauKhiVao =
        "BEDIT: sửa nét của khối bằng các lệnh thường; gõ BEDIT lần nữa để mở bảng khai " +
        "tham số khối động; BCLOSE để lưu (S) hoặc bỏ (D) và đóng.";

    /// <summary>
    /// The dialog's current step. Its default, ChonKhoi (0), is the block-choosing step, so a fresh
    /// command starts there, and every input handler branches on it first.
    /// </summary>
    private Buoc _buoc;
    /// <summary>
    /// The definition the dialog edits. It is set only by MoBangKhai, and the handlers treat null
    /// as a reason to finish at once.
    /// </summary>
    private BlockDefinition? _def;
    /// <summary>
    /// True while Ghi has begun an undo group that ChotNhom has not yet closed. It is what keeps a
    /// whole dialog to one group.
    /// </summary>
    private bool _gomNhom;
    /// <summary>
    /// Default length of the distance parameter being declared. It also sets the Enter fallback for
    /// the handle point.
    /// </summary>
    private double _macDinhSo;
    /// <summary>
    /// Lower and upper bounds of the distance parameter being declared, with 0 standing for no
    /// bound on either side.
    /// </summary>
    private double _chanDuoi;
    private double _chanTren;
    /// <summary>
    /// Base point picked for the distance, rotation or flip parameter being declared. The handle
    /// step then reads it back.
    /// </summary>
    private Vec2 _goc;
    private bool _latMacDinh;
    /// <summary>
    /// Whether the distance parameter is measured from the middle. The G word at the base-point
    /// step toggles it, and ChotChanTren resets it for each new parameter.
    /// </summary>
    private bool _doTuGiua;
    /// <summary>
    /// Default angle in degrees for the rotation parameter being declared.
    /// </summary>
    private double _gocMacDinh;
    /// <summary>
    /// Base point of a Scale action, reset to the origin each time an action's controlling
    /// parameter is chosen.
    /// </summary>
    private Vec2 _gocCo;
    /// <summary>
    /// The two frame corners of a Stretch or PolarStretch action as picked, in any order.
    /// ChotHanhDong sorts them into FrameMin and FrameMax.
    /// </summary>
    private Vec2 _khungA;
    private Vec2 _khungB;
    /// <summary>
    /// True when the state being named is the first state of a new visibility parameter, so
    /// ChotTrangThai must also create that parameter. The standalone S option leaves it false.
    /// </summary>
    private bool _trangThaiChoThamSo;
    /// <summary>
    /// Default distance and angle of the polar parameter being declared.
    /// </summary>
    private double _cucKc;
    private double _cucGoc;
    /// <summary>
    /// Distance bounds of the polar parameter, with 0 meaning no bound, as for distance parameters.
    /// </summary>
    private double _cucChanDuoi;
    private double _cucChanTren;
    /// <summary>
    /// Angle bounds of the polar parameter, stored with the smaller value first.
    /// </summary>
    private double _cucGocMin;
    private double _cucGocMax;
    /// <summary>
    /// Array action settings: column spacing, the optional distance parameter that drives the row
    /// count, and row spacing. ChotThamSoHanhDong clears all three for each new action.
    /// </summary>
    private double _cachCot;
    private string? _tenThamSoHang;
    private double _cachHang;

    /// <summary>
    /// Opens the authoring dialog when a session is already running on a known block. Otherwise it
    /// enters a session straight away from a single preselected insert, or falls back to asking for
    /// a name or pick.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        // A second BEDIT while a session is open is the signal for the dialog. A session whose
        // target name is missing from Blocks cannot be authored, so it only gets the refusal.
        if (ctx.Document.BlockEditActive)
        {
            var dang = ctx.Document.BlockEditTargetName;
            if (dang == null || !ctx.Document.Blocks.TryGetValue(dang, out var tren))
            {
                ctx.Msg("BEDIT: already editing a block.");
                return;
            }
            MoBangKhai(ctx, tren);
            return;
        }

        // A preselection enters at once and then releases the active command, so the command does
        // not stay waiting for a name it no longer needs.
        var tuChon = GetPreselectedBlockName(ctx.Document);
        if (tuChon != null)
        {
            if (EnterBlockEdit(ctx, tuChon) == CommandResult.Completed)
                ctx.Msg(NhacSauKhiVao);
            ctx.Commands?.ReleaseActive();
            return;
        }

        // No selection: ask for a name or a pick; the command stays armed either way.
        Prompt = "Tên block hoặc chọn block insert:";
        ctx.Msg("BEDIT — phiên sửa khối: gõ tên khối hoặc chọn một khối đã chèn.");
    }

    /// <summary>
    /// In the ChonKhoi step, typed text is a block name. In any other step, the trimmed text goes
    /// to the dialog dispatcher.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_buoc != Buoc.ChonKhoi)
            return BangKhaiOnText(text.Trim(), ctx);

        var name = text.Trim();
        if (string.IsNullOrEmpty(name))
            return CommandResult.Continue;
        // EnterBlockEdit returns Continue for an unknown name, which keeps this prompt armed so
        // the user can type again. Cancelled means a session is already open.
        var ket = EnterBlockEdit(ctx, name);
        if (ket == CommandResult.Completed)
            ctx.Msg(NhacSauKhiVao);
        return ket;
    }

    /// <summary>
    /// A pick that hits nothing, or that TryPickBlockName refuses, keeps the step waiting. The
    /// refusal message has already been printed by that helper.
    /// </summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_buoc != Buoc.ChonKhoi)
            return BangKhaiOnPoint(point, ctx);

        var name = TryPickBlockName(point, ctx, out _);
        if (name == null)
            return CommandResult.Continue;
        if (EnterBlockEdit(ctx, name) != CommandResult.Completed)
            return CommandResult.Continue;
        ctx.Msg(NhacSauKhiVao);
        return CommandResult.Completed;
    }

    /// <summary>
    /// Enter in the dialog goes to BangKhaiOnEnter. Enter before any block is chosen cancels the
    /// command.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_buoc != Buoc.ChonKhoi)
            return BangKhaiOnEnter(ctx);
        ctx.Msg("BEDIT: cần tên block hoặc chọn block insert.");
        return CommandResult.Cancelled;
    }

    /// <summary>
    /// Closes the dialog's open undo group before the base cancel, so edits made before a cancel
    /// still undo as one step.
    /// </summary>
    public override void OnCancel(CommandContext ctx)
    {
        ChotNhom(ctx);                       // đóng nhóm còn hở của bảng khai
        base.OnCancel(ctx);
    }

    /// <summary>Names the one selected block reference resolves to, without entering the
    /// editor — what a bare BEDIT uses when picked insert(s) arrive preselected.</summary>
    public static string? GetPreselectedBlockName(ProjectDocument doc)
    {
        if (doc.BlockEditActive) return null;
        var refs = doc.SelectedEntities().OfType<CadBlockReference>().ToList();
        if (refs.Count != 1) return null;
        var name = refs[0].BlockName;
        return ResolveBlockName(doc, name);
    }

    /// <summary>Picks a block insert at a point for BEDIT/BATTMAN: returns the resolved block
    /// name, or null when nothing valid is there — <paramref name="rejected"/> distinguishes
    /// "command refused" (already in a session, wrong entity, unknown block) from "nothing
    /// pickable here", so a caller re-arms only when the pick was plain nothing.</summary>
    public static string? TryPickBlockName(Vec2 point, CommandContext ctx, out bool rejected)
    {
        // Refuses outright during a session, setting rejected. A pick inside the editor must not
        // open a second session.
        rejected = false;
        if (ctx.Document.BlockEditActive)
        {
            rejected = true;
            ctx.Msg("BEDIT: already editing a block.");
            return null;
        }
        // The pick tolerance is 8 times the camera scale, so at scale 0.5 a hit within 4 drawing
        // units counts.
        var tolerance = ctx.Camera.Scale * 8d;
        var hit = SelectionService.PickEntity(ctx.Document, point, tolerance,
            ctx.Settings, false, false, false);
        // An empty pick returns null with rejected still false: the caller treats it as nothing
        // there and keeps waiting.
        if (hit == null)
            return null;
        if (hit is not CadBlockReference cadRef)
        {
            ctx.Msg("BEDIT: chọn CadBlockReference hoặc nhập tên block.");
            rejected = true;
            return null;
        }
        // An insert whose BlockName matches no definition is reported and flagged rejected, but
        // null is still returned.
        var name = ResolveBlockName(ctx.Document, cadRef.BlockName);
        if (name == null)
        {
            ctx.Msg(FormatUnknownBlockMessage(cadRef.BlockName));
            rejected = true;
        }
        return name;
    }

    /// <summary>Resolves <paramref name="name"/> case-insensitively to the stored block name.</summary>
    public static string? ResolveBlockName(ProjectDocument doc, string name)
    {
        // Blank names give null. Otherwise the keys are scanned in enumeration order and the first
        // one equal ignoring case is returned. For example, "door" resolves to a stored "Door", so
        // later lookups use the stored spelling.
        if (string.IsNullOrWhiteSpace(name)) return null;
        foreach (var key in doc.Blocks.Keys)
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
                return key;
        return null;
    }

    /// <summary>Opens the block space, switches the UI and the camera, and returns completed.</summary>
    public static CommandResult EnterBlockEdit(CommandContext ctx, string blockName)
    {
        // Returns Cancelled while a session is open. An unknown name returns Continue instead, so
        // pick and type callers can keep prompting.
        if (ctx.Document.BlockEditActive)
        {
            ctx.Msg("BEDIT: already editing a block.");
            return CommandResult.Cancelled;
        }
        var resolved = ResolveBlockName(ctx.Document, blockName);
        if (resolved == null)
        {
            ctx.Msg(FormatUnknownBlockMessage(blockName));
            return CommandResult.Continue;
        }
        // The target name and the active flag are set before the session opens. Start later reads
        // BlockEditTargetName to reopen the dialog on this same definition.
        ctx.Document.BlockEditTargetName = resolved;
        ctx.Document.BlockEditActive = true;
        var def = ctx.Document.Blocks[resolved];
        // BatDauPhien's result is handed to MoPhienSoanKhoi together with the current camera
        // target and scale, so the session object holds them from the moment it opens.
        var baoPhien = ctx.Undo.BatDauPhien();
        var phien = ctx.Document.MoPhienSoanKhoi(def, baoPhien,
            ctx.Camera.Target, ctx.Camera.Scale);
        // The view is reframed only after the session exists, because the points come from the
        // session's own entity space, not from the definition.
        DuaKhungNhinVeKhoi(ctx, phien);
        ctx.Msg(FormatEnterMessage(resolved));
        ctx.Redraw();
        return CommandResult.Completed;
    }
    /// <summary>Reframes the view on what the definition contains, the way opening a drawing
    /// does. An empty definition recentres the view on the origin.</summary>
    private static void DuaKhungNhinVeKhoi(CommandContext ctx, Document.PhienSoanKhoi phien)
    {
        // Collects framing points from the entities in the session space. With none, the camera
        // only recentres on the origin and keeps its scale.
        var diem = Document.DiemKhungNhin.CuaTap(ctx.Document, phien.KhongGian.Entities).ToList();
        if (diem.Count == 0)
        {
            ctx.Camera.Target = Vec2.Zero;
            return;
        }
        // ZoomExtents receives the drawing area's width and height so the fitted extents match the
        // visible region.
        var (w, h) = ctx.KichThuocVungVe();
        ctx.Camera.ZoomExtents(diem, w, h, 0.08, 100d);
    }

    /// <summary>The message printed when the block editor opens.</summary>
    public static string FormatEnterMessage(string blockName)
    {
        return "BEDIT: editing " + blockName;
    }

    /// <summary>The message printed when a name is not a block definition.</summary>
    public static string FormatUnknownBlockMessage(string blockName)
    {
        return "BEDIT: không có block '" + blockName + "'.";
    }
    // ── the block authoring dialog ───────────────────────────────────────────────
    //
    // Questions asked one at a time; Enter accepts the default at every step, and Q leaves
    // the dialog from the menu. Every edit made while the dialog is open is gathered into one
    // undo group, closed when the dialog ends.
    private string _tenMoi = "";

    /// <summary>
    /// Reopens the dialog for the current session target. It returns false, without touching _buoc,
    /// when there is no target or the target is no longer in Blocks.
    /// </summary>
    private bool MoBangKhaiNeuCo(CommandContext ctx)
    {
        var ten = ctx.Document.BlockEditTargetName;
        if (ten == null || !ctx.Document.Blocks.TryGetValue(ten, out var def))
            return false;
        MoBangKhai(ctx, def);
        return true;
    }
    /// <summary>Opens the dialog for <paramref name="def"/> and lists what it already declares.</summary>
    private void MoBangKhai(CommandContext ctx, BlockDefinition def)
    {
        _def = def;
        _buoc = Buoc.Menu;
        ctx.Msg("BEDIT: bảng khai khối động cho '" + def.Name + "'.");
        foreach (var dong in KhoiDongKho.LietKe(def))
            ctx.Msg("  " + dong);
        PromptMenu();
    }
    // Prompts clear the flags too: a panel follows what THIS step wants typed, and a
    // stale flag would keep a panel open over a point step.
    private void PromptMenu()
    {
        ExpectsNumericText = false;
        ExpectsFreeText = false;
        _buoc = Buoc.Menu;
        Prompt = "Khai cho khối '" + _def?.Name
            + "' [K=khoảng cách/R=xoay/L=lật/H=hiển thị/P=cực/B=bảng tra/S=trạng thái"
            + "/G=kéo giãn/D=dời/C=co giãn/Y=xoay vật/V=lật vật/M=mảng"
            + "/KC=kéo cực/DS=danh sách/X=xoá/Q=thoát] <DS>:";
    }

    // Lưu và đóng nốt nhóm còn hở giữa các mục — giản: bỏ dở nửa chừng không để sót phép nào.
    private CommandResult Xong(CommandContext ctx) { ChotNhom(ctx); return CommandResult.Completed; }

    /// <summary>Pushes one edit of the block under authoring. The first edit opens an undo
    /// group that stays open for the rest of the dialog, so the session undoes as one step.</summary>
    private void Ghi(CommandContext ctx, Action huy, Action lamLai)
    {
        if (!_gomNhom)
        {
            ctx.Undo.BeginGroup();
            _gomNhom = true;
        }
        ctx.Undo.Push(new LambdaUndo(Name, huy, lamLai));
        ctx.Redraw();
    }

    /// <summary>Ends the open group as one transaction. No-op when nothing was pushed, so an
    /// empty dialog leaves the journal exactly as it found it.</summary>
    private void ChotNhom(CommandContext ctx)
    {
        // Clearing the flag before EndGroup means a later Ghi in the same command starts a fresh
        // group instead of adding to a closed one.
        if (!_gomNhom) return;
        _gomNhom = false;
        ctx.Undo.EndGroup(Name);
    }

    /// <summary>
    /// Routes typed text for every dialog step. A missing definition ends the command, and text
    /// that trims to empty leaves the step as it is.
    /// </summary>
    private CommandResult BangKhaiOnText(string s, CommandContext ctx)
    {
        if (_def == null) return Xong(ctx);
        if (s.Length == 0) return CommandResult.Continue;            // Enter = accept default
        // Before the step switch, H at a frame-corner or object step of a Stretch, Move or
        // PolarStretch action opens the multiplier step. At the menu, H still means the visibility
        // option. At an object step of other actions, H is rejected as an unknown word.
        if (string.Equals(s, "H", StringComparison.OrdinalIgnoreCase)
            && _buoc is Buoc.HD_Khung1 or Buoc.HD_Khung2 or Buoc.HD_Vat
            && CoHeSo)
            return MoHeSo(ctx);
        switch (_buoc)
        {
            // The menu reads option words, and each K_, L_, R_, H_, P_, B_, S_, HD_ and X_ step
            // reads the text its prompt asked for.
            case Buoc.Menu: return ChonMuc(s, ctx);

            case Buoc.K_Ten:       return NhanTenThamSo(s, ctx, BlockParamKind.Distance);
            case Buoc.K_MacDinh:   return NhanKMacDinh(s, ctx);
            case Buoc.K_ChanDuoi:  return NhanKChanDuoi(s, ctx);
            case Buoc.K_ChanTren:  return NhanKChanTren(s, ctx);
            case Buoc.K_Goc:       return NhanChuOBuocGoc(s, ctx);

            case Buoc.L_Ten:       return NhanTenThamSo(s, ctx, BlockParamKind.Flip);
            case Buoc.L_MacDinh:   return NhanLMacDinh(s, ctx);

            case Buoc.R_Ten:       return NhanTenThamSo(s, ctx, BlockParamKind.Rotation);
            case Buoc.R_MacDinh:   return NhanRMacDinh(s, ctx);

            case Buoc.H_Ten:       return NhanTenThamSo(s, ctx, BlockParamKind.Visibility);

            case Buoc.P_Ten:       return NhanTenThamSo(s, ctx, BlockParamKind.Polar);
            case Buoc.P_MacDinh:   return NhanPMacDinh(s, ctx);
            case Buoc.P_ChanDuoi:  return NhanPChan(s, ctx, tren: false);
            case Buoc.P_ChanTren:  return NhanPChan(s, ctx, tren: true);
            case Buoc.P_ChanGoc:   return NhanPChanGoc(s, ctx);

            case Buoc.B_Ten:       return NhanTenThamSo(s, ctx, BlockParamKind.Lookup);
            case Buoc.B_DauVao:    return NhanBDauVao(s, ctx);
            case Buoc.B_Nhan:      return NhanBNhan(s, ctx);
            case Buoc.B_GiaTri:    return NhanBGiaTri(s, ctx);

            case Buoc.HD_CachMang:   return NhanCachMang(s, ctx);
            case Buoc.HD_ThamSoHang: return NhanThamSoHang(s, ctx);
            case Buoc.HD_CachHang:   return NhanCachHang(s, ctx);
            case Buoc.HD_VatXoay:    return NhanChuTrongLucChonVat(s, ctx);

            case Buoc.S_Ten:       return NhanTenTrangThai(s, ctx);
            case Buoc.S_Vat:       return NhanChuTrongLucChonVat(s, ctx);
            case Buoc.HD_Vat:      return NhanChuTrongLucChonVat(s, ctx);
            case Buoc.HD_ThamSo:   return NhanThamSoHanhDong(s, ctx);
            case Buoc.HD_HeSo:     return NhanHeSo(s, ctx);

            case Buoc.X_Loai:      return NhanXoaLoai(s, ctx);
            case Buoc.X_Muc:       return NhanXoaMuc(s, ctx);

            // Every step left over waits on a point (handle points, rotation and flip points,
            // scale base, frame corners, the polar base), so the text is refused and the step
            // kept.
            default:               return ChuOChoDoiDiem(s, ctx);
        }
    }

    /// <summary>A step that waits on a point is fed a typed word or number: the dialog says
    /// so and keeps the step, never swallowing the input as though a pick happened.</summary>
    private CommandResult ChuOChoDoiDiem(string s, CommandContext ctx)
    {
        // The step is left unchanged, so the next point or Enter still lands on the step that was
        // waiting.
        ctx.Msg("BEDIT: bước này đợi một điểm, không nhận \"" + s
              + "\" — chỉ điểm trên bản vẽ hoặc gõ toạ độ x,y.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Menu words are matched upper-cased, so "kc" and "KC" both choose the polar stretch action.
    /// Name steps switch on free text, and action options go through MoHanhDong, which can refuse.
    /// </summary>
    private CommandResult ChonMuc(string s, CommandContext ctx)
    {
        var def = _def!;
        switch (s.ToUpperInvariant())
        {
            case "K":
                _buoc = Buoc.K_Ten; ExpectsFreeText = true;
                Prompt = "Tên tham số khoảng cách:";
                return CommandResult.Continue;
            case "R":
                _buoc = Buoc.R_Ten; ExpectsFreeText = true;
                Prompt = "Tên tham số xoay:";
                return CommandResult.Continue;
            case "L":
                _buoc = Buoc.L_Ten; ExpectsFreeText = true;
                Prompt = "Tên tham số lật:";
                return CommandResult.Continue;
            case "H":
                _buoc = Buoc.H_Ten; ExpectsFreeText = true;
                Prompt = "Tên tham số hiển thị:";
                return CommandResult.Continue;
            // S declares a standalone visibility state, so the flag that would also create a
            // parameter is cleared first.
            case "S":
                _trangThaiChoThamSo = false;
                _buoc = Buoc.S_Ten; ExpectsFreeText = true;
                Prompt = "Tên trạng thái hiển thị:";
                return CommandResult.Continue;
            case "P":
                _buoc = Buoc.P_Ten; ExpectsFreeText = true;
                Prompt = "Tên tham số cực (khoảng cách + góc):";
                return CommandResult.Continue;
            case "B":
                _buoc = Buoc.B_Ten; ExpectsFreeText = true;
                Prompt = "Tên bảng tra:";
                return CommandResult.Continue;
            case "M":
                return MoHanhDong(BlockActionKind.Array, ctx);
            case "KC":
                return MoHanhDong(BlockActionKind.PolarStretch, ctx);
            case "G":
                return MoHanhDong(BlockActionKind.Stretch, ctx);
            case "D":
                return MoHanhDong(BlockActionKind.Move, ctx);
            case "C":
                return MoHanhDong(BlockActionKind.Scale, ctx);
            case "Y":
                return MoHanhDong(BlockActionKind.Rotate, ctx);
            case "V":
                return MoHanhDong(BlockActionKind.Flip, ctx);
            case "DS":
                ctx.Msg("BEDIT: khối '" + def.Name + "' —");
                foreach (var dong in KhoiDongKho.LietKe(def))
                    ctx.Msg("  " + dong);
                return CommandResult.Continue;
            // X is refused while the block has no parameter, action or state, because every
            // removal list would be empty.
            case "X":
                if (def.Parameters.Count == 0 && def.Actions.Count == 0 && def.VisibilityStates.Count == 0)
                {
                    ctx.Msg("BEDIT: chưa khai gì nên không có gì để xoá.");
                    return CommandResult.Continue;
                }
                _buoc = Buoc.X_Loai;
                Prompt = "Xoá [TS=tham số/HD=hành động/TT=trạng thái] <TS>:";
                return CommandResult.Continue;
            case "Q":
            case "THOAT":
                ctx.Msg("BEDIT: đóng bảng khai của '" + def.Name + "'.");
                return Xong(ctx);
            default:
                ctx.Msg("BEDIT: không có tuỳ chọn \"" + s + "\" trong bảng khai.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Refuses a name that KhoiDongKho.TimThamSo already finds. It then keeps the name and moves to
    /// the first step for the chosen kind, and each step sets the input flag its text needs.
    /// </summary>
    private CommandResult NhanTenThamSo(string s, CommandContext ctx, BlockParamKind loai)
    {
        var def = _def!;
        if (KhoiDongKho.TimThamSo(def, s) != null)
        {
            ctx.Msg($"BEDIT: khối '{def.Name}' đã có tham số '{s}' — đặt tên riêng cho tham số mới.");
            return CommandResult.Continue;
        }
        _tenMoi = s;
        ExpectsFreeText = false;
        switch (loai)
        {
            case BlockParamKind.Distance:
                _buoc = Buoc.K_MacDinh; ExpectsNumericText = true;
                Prompt = "Giá trị mặc định (mm) <900>:";
                return CommandResult.Continue;
            case BlockParamKind.Flip:
                _buoc = Buoc.L_MacDinh;
                Prompt = "Mặc định [C=có/K=không] <K>:";
                return CommandResult.Continue;
            case BlockParamKind.Rotation:
                _buoc = Buoc.R_MacDinh; ExpectsNumericText = true;
                Prompt = "Góc mặc định (độ) <0>:";
                return CommandResult.Continue;
            case BlockParamKind.Polar:
                // Polar defaults are typed as "distance;angle", which contains a separator, so
                // free text is expected rather than a plain number.
                _buoc = Buoc.P_MacDinh; ExpectsFreeText = true;
                Prompt = "Giá trị mặc định khoảng cách;góc (mm;độ) <1000;0>:";
                return CommandResult.Continue;
            case BlockParamKind.Lookup:
                // A lookup table sets values for other parameters, so with none declared it has
                // nothing to drive and the dialog returns to the menu.
                if (def.Parameters.Count == 0)
                {
                    ctx.Msg("BEDIT: bảng tra đặt giá trị cho tham số khác — khai các tham số kia trước.");
                    PromptMenu();
                    return CommandResult.Continue;
                }
                _buoc = Buoc.B_DauVao; ExpectsFreeText = true;
                Prompt = "Tham số do bảng tra đặt, cách nhau dấu phẩy ["
                         + KhoiDongKho.LietKeTenThamSo(def) + "]:";
                return CommandResult.Continue;
            // A visibility parameter is not written here. The flag makes ChotTrangThai create it
            // together with its first state, whose name becomes the default.
            default:                              // Visibility
                _trangThaiChoThamSo = true;
                _buoc = Buoc.S_Ten; ExpectsFreeText = true;
                Prompt = "Tên trạng thái hiển thị đầu tiên:";
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Zero is accepted as a default length; only negative values and unreadable text are refused,
    /// and the step stays the same.
    /// </summary>
    private CommandResult NhanKMacDinh(string s, CommandContext ctx)
    {
        if (!KhoiDongKho.DocSo(s, out var gt))
        { ctx.Msg("BEDIT: \"" + s + "\" không phải một con số — nhập giá trị mặc định tính bằng mm."); return CommandResult.Continue; }
        if (gt < 0)
        { ctx.Msg("BEDIT: khoảng cách không nhận số âm."); return CommandResult.Continue; }
        _macDinhSo = gt;
        _buoc = Buoc.K_ChanDuoi;
        Prompt = "Chặn dưới (mm) <0 = không chặn>:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// A lower bound of 0 is stored as is and read later as no lower bound.
    /// </summary>
    private CommandResult NhanKChanDuoi(string s, CommandContext ctx)
    {
        if (!KhoiDongKho.DocSo(s, out var gt) || gt < 0)
        { ctx.Msg("BEDIT: chặn dưới phải là một số không âm, không nhận \"" + s + "\"."); return CommandResult.Continue; }
        _chanDuoi = gt;
        _buoc = Buoc.K_ChanTren;
        Prompt = "Chặn trên (mm) <0 = không chặn>:";
        return CommandResult.Continue;
    }

    private CommandResult NhanKChanTren(string s, CommandContext ctx)
    {
        if (!KhoiDongKho.DocSo(s, out var gt) || gt < 0)
        { ctx.Msg("BEDIT: chặn trên phải là một số không âm, không nhận \"" + s + "\"."); return CommandResult.Continue; }
        return ChotChanTren(gt, ctx);
    }

    /// <summary>
    /// Shared by typed upper bounds and Enter, which passes 0 for no upper bound. For example,
    /// lower 500 with upper 300 is refused, but lower 500 with upper 0 passes, because 0 is read as
    /// unbounded.
    /// </summary>
    private CommandResult ChotChanTren(double chanTren, CommandContext ctx)
    {
        if (chanTren > 0 && _chanDuoi > 0 && chanTren < _chanDuoi)
        {
            ctx.Msg($"BEDIT: chặn trên {KhoiDongKho.DinhSo(chanTren)} nhỏ hơn chặn dưới {KhoiDongKho.DinhSo(_chanDuoi)} — nhập lại.");
            return CommandResult.Continue;
        }
        // A throwaway parameter carrying only the bounds lets KhoiDongKho.TrongChan check the
        // default already entered. A default of 900 with an upper bound of 600 re-asks for the
        // upper bound instead of keeping an invalid range.
        var thuTen = new BlockParameter { Name = _tenMoi, MinValue = _chanDuoi, MaxValue = chanTren };
        if (!KhoiDongKho.TrongChan(thuTen, _macDinhSo, out var ly))
        {
            ctx.Msg("BEDIT: " + ly + " Nhập lại chặn trên, hoặc Q rồi khai lại tham số.");
            return CommandResult.Continue;
        }
        _chanTren = chanTren;
        // Measuring from the middle starts off for each new distance parameter and is toggled only
        // at the base-point step.
        _doTuGiua = false;
        _buoc = Buoc.K_Goc;
        ExpectsNumericText = false;         // back to a point step: the panel follows the
        PromptGocThamSo();                  // step, not the step before it
        return CommandResult.Continue;
    }

    private void PromptGocThamSo()
    {
        Prompt = _doTuGiua
            ? "Điểm gốc của tham số [G=đo từ giữa: ĐANG BẬT] (Enter = 0,0):"
            : "Điểm gốc của tham số [G=đo từ giữa] (Enter = 0,0):";
    }

    /// <summary>The one word the base-point step accepts besides a point: G toggles
    /// measuring from the middle.</summary>
    private CommandResult NhanChuOBuocGoc(string s, CommandContext ctx)
    {
        if (!string.Equals(s, "G", StringComparison.OrdinalIgnoreCase))
            return ChuOChoDoiDiem(s, ctx);
        _doTuGiua = !_doTuGiua;
        ctx.Msg($"BEDIT: tham số '{_tenMoi}' {(_doTuGiua ? "ĐO TỪ GIỮA — hai đầu đi mỗi bên nửa bước" : "đo từ điểm gốc")}.");
        PromptGocThamSo();
        return CommandResult.Continue;
    }
    private CommandResult NhanRMacDinh(string s, CommandContext ctx)
    {
        // Non-finite values such as infinity are refused even when they parse, so a stored angle
        // is always a finite number.
        if (!KhoiDongKho.DocSo(s, out var gt) || !double.IsFinite(gt))
        { ctx.Msg("BEDIT: \"" + s + "\" không phải một con số — nhập góc mặc định tính bằng độ."); return CommandResult.Continue; }
        _gocMacDinh = gt;
        _buoc = Buoc.R_Goc;
        ExpectsNumericText = false;
        Prompt = "Tâm xoay của tham số (Enter = 0,0):";
        return CommandResult.Continue;
    }

    /// <summary>
    /// KhoiDongKho.DocLat decides which typed words mean flipped. Enter sends "K", the same word
    /// the prompt offers as its default.
    /// </summary>
    private CommandResult NhanLMacDinh(string s, CommandContext ctx)
    {
        if (!KhoiDongKho.DocLat(s, out var lat))
        { ctx.Msg("BEDIT: \"" + s + "\" không đọc được — gõ C nếu mặc định là lật, K nếu không."); return CommandResult.Continue; }
        _latMacDinh = lat;
        _buoc = Buoc.L_Goc;
        Prompt = "Điểm gốc của trục lật (Enter = 0,0):";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Adds the finished parameter at the end, remembers its index for redo and pushes the undo
    /// pair. Redo clamps the index: a saved index of 3 on a list that now holds 2 inserts at 2 and
    /// does not throw.
    /// </summary>
    private CommandResult ChotThamSo(CommandContext ctx, BlockParameter p)
    {
        var def = _def!;
        def.Parameters.Add(p);
        var viTri = def.Parameters.Count - 1;
        Ghi(ctx,
            () => def.Parameters.Remove(p),
            () => def.Parameters.Insert(Math.Min(viTri, def.Parameters.Count), p));
        // Only distance parameters add their bounds to the confirmation message.
        var vung = p.Kind == BlockParamKind.Distance ? KhoiDongKho.MoTaChan(p) : "";
        ctx.Msg($"BEDIT: đã khai tham số '{p.Name}' — {KhoiDongKho.TenLoai(p.Kind)}, mặc định {p.DefaultValue}{vung}.");
        PromptMenu();
        return CommandResult.Continue;
    }

    /// <summary>
    /// A negative distance is refused with the same message as unreadable text. The angle part may
    /// be any value DocCuc accepts.
    /// </summary>
    private CommandResult NhanPMacDinh(string s, CommandContext ctx)
    {
        if (!KhoiDongKho.DocCuc(s, out var kc, out var goc) || kc < 0)
        { ctx.Msg("BEDIT: \"" + s + "\" không đọc được — gõ \"khoảng cách;góc\", ví dụ 1000;0 (mm; độ), khoảng cách không âm."); return CommandResult.Continue; }
        _cucKc = kc;
        _cucGoc = goc;
        _buoc = Buoc.P_ChanDuoi;
        ExpectsFreeText = false; ExpectsNumericText = true;
        Prompt = "Chặn dưới khoảng cách (mm) <0 = không chặn>:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// One handler serves both polar distance bounds. The lower bound only moves on to the upper;
    /// the upper is checked against the lower just like distance bounds, with 0 meaning unbounded.
    /// </summary>
    private CommandResult NhanPChan(string s, CommandContext ctx, bool tren)
    {
        if (!KhoiDongKho.DocSo(s, out var gt) || gt < 0)
        { ctx.Msg($"BEDIT: chặn {(tren ? "trên" : "dưới")} phải là một số không âm, không nhận \"{s}\"."); return CommandResult.Continue; }
        if (!tren)
        {
            _cucChanDuoi = gt;
            _buoc = Buoc.P_ChanTren;
            Prompt = "Chặn trên khoảng cách (mm) <0 = không chặn>:";
            return CommandResult.Continue;
        }
        if (gt > 0 && _cucChanDuoi > 0 && gt < _cucChanDuoi)
        { ctx.Msg($"BEDIT: chặn trên {KhoiDongKho.DinhSo(gt)} nhỏ hơn chặn dưới {KhoiDongKho.DinhSo(_cucChanDuoi)} — nhập lại."); return CommandResult.Continue; }
        _cucChanTren = gt;
        _buoc = Buoc.P_ChanGoc;
        ExpectsNumericText = false; ExpectsFreeText = true;      // "min;max"
        Prompt = "Chặn góc (độ) dạng nhỏ nhất;lớn nhất (Enter = không chặn):";
        return CommandResult.Continue;
    }

    /// <summary>
    /// The two angles can be typed in either order: "90;0" is stored as minimum 0 and maximum 90.
    /// </summary>
    private CommandResult NhanPChanGoc(string s, CommandContext ctx)
    {
        if (!KhoiDongKho.DocCuc(s, out var a, out var b))
        { ctx.Msg("BEDIT: \"" + s + "\" không đọc được — gõ \"nhỏ nhất;lớn nhất\" (độ), ví dụ 0;90, hoặc Enter nếu không chặn góc."); return CommandResult.Continue; }
        _cucGocMin = Math.Min(a, b);
        _cucGocMax = Math.Max(a, b);
        return SangGocCuc(ctx);
    }
    /// <summary>
    /// Checks the polar default against every bound at once. On failure the whole parameter is
    /// dropped and the menu returns, unlike distance parameters, which re-ask the upper bound.
    /// </summary>
    private CommandResult SangGocCuc(CommandContext ctx)
    {
        var thu = new BlockParameter { Name = _tenMoi, Kind = BlockParamKind.Polar,
            MinValue = _cucChanDuoi, MaxValue = _cucChanTren, MinAngle = _cucGocMin, MaxAngle = _cucGocMax };
        if (!KhoiDongKho.TrongChanCuc(thu, _cucKc, _cucGoc, out var ly))
        {
            ctx.Msg($"BEDIT: mặc định {KhoiDongKho.GhiCuc(_cucKc, _cucGoc)} không hợp chặn: {ly} Khai lại tham số.");
            PromptMenu();
            return CommandResult.Continue;
        }
        _buoc = Buoc.P_Goc;
        ExpectsFreeText = false;
        Prompt = "Điểm gốc của tham số cực — tay cầm sẽ đặt cách gốc đúng khoảng cách và góc mặc định (Enter = 0,0):";
        return CommandResult.Continue;
    }

    // ── The lookup table ─────────────────────────────────────────────────────────

    private readonly List<BlockParameter> _traDauVao = new();
    /// <summary>
    /// Rows finished so far. ChotBangTra copies them into the parameter and then clears this list.
    /// </summary>
    private readonly List<BlockLookupRow> _traHang = new();
    /// <summary>
    /// Label of the row currently being filled.
    /// </summary>
    private string _traNhan = "";
    private readonly Dictionary<string, string> _traGiaTri =
        new(StringComparer.OrdinalIgnoreCase);   // value text per input, this row

    /// <summary>The parameters the table sets, typed comma-separated. Each must exist and
    /// none may itself be a lookup. Empty is refused.</summary>
    private CommandResult NhanBDauVao(string s, CommandContext ctx)
    {
        var def = _def!;
        var lua = new List<BlockParameter>();
        foreach (var muc in s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var p = KhoiDongKho.TimThamSo(def, muc);
            if (p == null)
            { ctx.Msg($"BEDIT: khối '{def.Name}' không có tham số '{muc}'. Đang có: {KhoiDongKho.LietKeTenThamSo(def)}."); return CommandResult.Continue; }
            if (p.Kind == BlockParamKind.Lookup)
            { ctx.Msg("BEDIT: '" + p.Name + "' cũng là một bảng tra — bảng tra không đặt giá trị cho bảng tra khác."); return CommandResult.Continue; }
            if (!lua.Contains(p)) lua.Add(p);
        }
        if (lua.Count == 0)
        { ctx.Msg("BEDIT: gõ ít nhất một tên tham số mà bảng tra sẽ đặt giá trị."); return CommandResult.Continue; }
        // Accepted inputs replace any earlier list, and rows already collected are cleared, so
        // every row has values for exactly these inputs.
        _traDauVao.Clear(); _traDauVao.AddRange(lua);
        _traHang.Clear();
        _buoc = Buoc.B_Nhan;
        PromptNhanHang();
        return CommandResult.Continue;
    }

    /// <summary>
    /// The prompt counts rows: with two done it asks for the third label and shows Enter as the way
    /// to finish.
    /// </summary>
    private void PromptNhanHang()
    {
        ExpectsFreeText = true;
        Prompt = _traHang.Count == 0
            ? "Nhãn hàng thứ nhất (vd D800):"
            : $"Nhãn hàng thứ {_traHang.Count + 1} (Enter = xong, đã có {_traHang.Count} hàng):";
    }

    /// <summary>A row label, unique case-insensitively within the table; the custom-state
    /// label is reserved.</summary>
    private CommandResult NhanBNhan(string s, CommandContext ctx)
    {
        if (_traHang.Any(h => string.Equals(h.Label, s, StringComparison.OrdinalIgnoreCase)))
        { ctx.Msg("BEDIT: bảng tra đã có hàng '" + s + "' — đặt nhãn khác."); return CommandResult.Continue; }
        if (string.Equals(s, "(tuỳ chỉnh)", StringComparison.OrdinalIgnoreCase))
        { ctx.Msg("BEDIT: nhãn (tuỳ chỉnh) dành riêng cho trạng thái chỉnh tay — đặt nhãn khác."); return CommandResult.Continue; }
        _traNhan = s;
        // Clearing the values and resetting the position starts each row at its first input.
        _traGiaTri.Clear();
        _traViTri = 0;
        _buoc = Buoc.B_GiaTri;
        PromptGiaTriHang();
        return CommandResult.Continue;
    }

    /// <summary>
    /// Position in _traDauVao of the value being asked for the current row.
    /// </summary>
    private int _traViTri;
    private void PromptGiaTriHang()
    {
        // The prompt shows the parameter's own DefaultValue in angle brackets, and Enter submits
        // that same text for validation.
        var p = _traDauVao[_traViTri];
        ExpectsFreeText = true;
        Prompt = $"Giá trị của '{p.Name}' ({KhoiDongKho.TenLoai(p.Kind)}) ở hàng '{_traNhan}' <{p.DefaultValue}>:";
    }

    /// <summary>Validates one lookup value by the same rules the parameter itself obeys and
    /// returns its stored text, or the reason it was refused.</summary>
    internal static bool TryGiaTriBangTra(BlockDefinition def, BlockParameter p, string s,
        out string giaTri, out string loi)
    {
        giaTri = ""; loi = "";
        switch (p.Kind)
        {
            case BlockParamKind.Distance:
                if (!KhoiDongKho.DocSo(s, out var so))
                { loi = "\"" + s + "\" không phải một con số (mm)."; return false; }
                if (!KhoiDongKho.TrongChan(p, so, out loi)) return false;
                giaTri = KhoiDongKho.DinhSo(so);
                return true;
            case BlockParamKind.Rotation:
                if (!KhoiDongKho.DocSo(s, out var g) || !double.IsFinite(g))
                { loi = "\"" + s + "\" không phải một con số (độ)."; return false; }
                giaTri = KhoiDongKho.DinhSo(g);
                return true;
            case BlockParamKind.Flip:
                if (!KhoiDongKho.DocLat(s, out var l))
                { loi = "\"" + s + "\" không đọc được — gõ C nếu lật, K nếu không."; return false; }
                giaTri = KhoiDongKho.GhiLat(l);
                return true;
            case BlockParamKind.Polar:
                if (!KhoiDongKho.DocCuc(s, out var kc, out var goc))
                { loi = "\"" + s + "\" không đọc được — gõ \"khoảng cách;góc\"."; return false; }
                if (!KhoiDongKho.TrongChanCuc(p, kc, goc, out loi)) return false;
                giaTri = KhoiDongKho.GhiCuc(kc, goc);
                return true;
            case BlockParamKind.Point:
            case BlockParamKind.Xy:
                if (!KhoiDong.TryDocDiem(s, out var diem))
                { loi = "\"" + s + "\" không đọc được — gõ \"x;y\"."; return false; }
                if (p.Kind == BlockParamKind.Xy && (diem.X < 0 || diem.Y < 0)) { loi = "khoảng cách XY không nhận số âm."; return false; }
                giaTri = KhoiDongKho.GhiDiem(diem);
                return true;
            case BlockParamKind.Visibility:
                var trang = KhoiDongKho.TimTrangThai(def, s);
                if (trang == null)
                { loi = $"khối '{def.Name}' không có trạng thái '{s}'. Đang có: {KhoiDongKho.LietKeTenTrangThai(def)}."; return false; }
                // Stores the Name of the state that was found, not the typed text, so the row
                // holds the state's stored spelling.
                giaTri = trang.Name;
                return true;
            default:
                loi = "không đặt được giá trị cho tham số kiểu " + KhoiDongKho.TenLoai(p.Kind) + ".";
                return false;
        }
    }

    /// <summary>
    /// A refused value keeps the same position, so the user retypes only that value and not the
    /// whole row.
    /// </summary>
    private CommandResult NhanBGiaTri(string s, CommandContext ctx)
    {
        var def = _def!;
        var p = _traDauVao[_traViTri];
        if (!TryGiaTriBangTra(def, p, s, out var giaTri, out var loi))
        { ctx.Msg("BEDIT: " + loi); return CommandResult.Continue; }

        _traGiaTri[p.Name] = giaTri;
        _traViTri++;
        // For a table over two parameters, the first value moves the position to 1 and asks the
        // second. The second value completes the row.
        if (_traViTri < _traDauVao.Count)
        { PromptGiaTriHang(); return CommandResult.Continue; }

        // The row gets its own copy of the values, so clearing _traGiaTri for the next row leaves
        // finished rows intact.
        _traHang.Add(new BlockLookupRow
        {
            Label = _traNhan,
            Values = new Dictionary<string, string>(_traGiaTri, StringComparer.OrdinalIgnoreCase),
        });
        ctx.Msg($"BEDIT: đã thêm hàng '{_traNhan}' vào bảng tra '{_tenMoi}'.");
        _buoc = Buoc.B_Nhan;
        PromptNhanHang();
        return CommandResult.Continue;
    }

    /// <summary>Commits the table being authored. The first row becomes the default.</summary>
    private CommandResult ChotBangTra(CommandContext ctx)
    {
        if (_traHang.Count == 0)
        {
            ctx.Msg("BEDIT: bảng tra chưa có hàng nào — bỏ dở, không khai gì.");
            PromptMenu();
            return CommandResult.Continue;
        }
        var p = new BlockParameter
        {
            Name = _tenMoi,
            Kind = BlockParamKind.Lookup,
            DefaultValue = _traHang[0].Label,
            LookupRows = _traHang.Select(h => h.Clone()).ToList(),
        };
        _traHang.Clear();
        return ChotThamSo(ctx, p);
    }

    /// <summary>
    /// The comparison `!(gt &gt; 0)` also refuses NaN, because NaN compares false. Infinity is
    /// refused separately, so column spacing is always a positive finite number.
    /// </summary>
    private CommandResult NhanCachMang(string s, CommandContext ctx)
    {
        if (!KhoiDongKho.DocSo(s, out var gt) || !(gt > 0) || !double.IsFinite(gt))
        { ctx.Msg("BEDIT: khoảng cách giữa các bản phải là số dương (mm), không nhận \"" + s + "\"."); return CommandResult.Continue; }
        _cachCot = gt;
        _buoc = Buoc.HD_ThamSoHang;
        ExpectsNumericText = false;
        ExpectsFreeText = true;
        // Enter here means a one-dimensional array, not "cancel".
        var kho = _def!.Parameters
            .Where(p => p.Kind == BlockParamKind.Distance
                        && !string.Equals(p.Name, _thamSoHanhDong, StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Name).ToList();
        Prompt = kho.Count == 0
            ? "Mảng một chiều — Enter để chọn vật:"
            : "Tham số quyết định số HÀNG [" + string.Join("/", kho) + "] (Enter = mảng một chiều):";
        return CommandResult.Continue;
    }

    /// <summary>
    /// The row parameter must be a distance parameter and cannot be the column parameter. Any other
    /// answer is refused and the step kept.
    /// </summary>
    private CommandResult NhanThamSoHang(string s, CommandContext ctx)
    {
        var p = KhoiDongKho.TimThamSo(_def!, s);
        if (p == null || p.Kind != BlockParamKind.Distance
            || string.Equals(p.Name, _thamSoHanhDong, StringComparison.OrdinalIgnoreCase))
        {
            ctx.Msg($"BEDIT: số hàng cần một tham số khoảng cách KHÁC '{_thamSoHanhDong}' — '{s}' không dùng được.");
            return CommandResult.Continue;
        }
        _tenThamSoHang = p.Name;
        _buoc = Buoc.HD_CachHang;
        ExpectsFreeText = false;
        ExpectsNumericText = true;
        Prompt = "Khoảng cách giữa các hàng (mm):";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Row spacing follows the same rule as column spacing, and the object step follows because no
    /// row setting is left to ask.
    /// </summary>
    private CommandResult NhanCachHang(string s, CommandContext ctx)
    {
        if (!KhoiDongKho.DocSo(s, out var gt) || !(gt > 0) || !double.IsFinite(gt))
        { ctx.Msg("BEDIT: khoảng cách giữa các hàng phải là số dương (mm), không nhận \"" + s + "\"."); return CommandResult.Continue; }
        _cachHang = gt;
        ExpectsNumericText = false;            // back to a point step
        _buoc = Buoc.HD_Vat;
        PromptChonVat();
        return CommandResult.Continue;
    }

    /// <summary>
    /// Refuses a state name TimTrangThai already finds. Otherwise it empties the shared object list
    /// before the S_Vat step fills it by picks or T.
    /// </summary>
    private CommandResult NhanTenTrangThai(string s, CommandContext ctx)
    {
        var def = _def!;
        if (KhoiDongKho.TimTrangThai(def, s) != null)
        {
            ctx.Msg($"BEDIT: khối '{def.Name}' đã có trạng thái '{s}'.");
            return CommandResult.Continue;
        }
        // Name of the state being declared. It is separate from _tenMoi, which still holds the
        // visibility parameter's name when both are made together.
        _tenMoi2 = s;
        _vat.Clear();
        _buoc = Buoc.S_Vat;
        ExpectsFreeText = false;
        Prompt = "Chọn vật HIỆN trong trạng thái này [T=tất cả] (Enter = xong):";
        return CommandResult.Continue;
    }

    private string _tenMoi2 = "";

    /// <summary>
    /// Writes the state and, when the flag is set, its new visibility parameter, both in one undo
    /// entry. Undo and redo then always add or remove them together.
    /// </summary>
    private CommandResult ChotTrangThai(CommandContext ctx)
    {
        var def = _def!;
        // VisibleIds gets a copy of the picked ids, so later clearing of the shared list for
        // another item leaves this state alone.
        var trang = new BlockVisibilityState { Name = _tenMoi2, VisibleIds = [.. _vat] };
        def.VisibilityStates.Add(trang);
        var viTri = def.VisibilityStates.Count - 1;
        BlockParameter? thamSo = null;
        if (_trangThaiChoThamSo)
        {
            thamSo = new BlockParameter { Name = _tenMoi, Kind = BlockParamKind.Visibility,
                                          DefaultValue = trang.Name };
            def.Parameters.Add(thamSo);
        }
        // The parameter index is read after the possible add. It is only used when a parameter was
        // created, and then it is that parameter's position.
        var viTriP = def.Parameters.Count - 1;
        Ghi(ctx, () =>
            {
                def.VisibilityStates.Remove(trang);
                if (thamSo != null) def.Parameters.Remove(thamSo);
            },
            () =>
            {
                def.VisibilityStates.Insert(Math.Min(viTri, def.VisibilityStates.Count), trang);
                if (thamSo != null) def.Parameters.Insert(Math.Min(viTriP, def.Parameters.Count), thamSo);
            });
        if (thamSo != null)
            ctx.Msg($"BEDIT: đã khai tham số '{thamSo.Name}' — hiển thị, mặc định {thamSo.DefaultValue}.");
        ctx.Msg($"BEDIT: đã khai trạng thái '{trang.Name}' — {trang.VisibleIds.Count} vật hiện.");
        // An empty state is still saved; the extra message only warns that it hides every object.
        if (trang.VisibleIds.Count == 0)
            ctx.Msg("BEDIT: trạng thái này không cho vật nào hiện — kiểm lại nếu đó không phải ý định.");
        // The flag is cleared so a later S option declares a standalone state without creating
        // another parameter.
        _trangThaiChoThamSo = false;
        PromptMenu();
        return CommandResult.Continue;
    }

    // ── Hành động ────────────────────────────────────────────────────────────────

    private BlockActionKind _loaiHanhDong = BlockActionKind.Stretch;
    /// <summary>
    /// Name of the parameter driving the action being declared. The array row choice also reads it
    /// to keep rows off the column parameter.
    /// </summary>
    private string _thamSoHanhDong = "";
    /// <summary>
    /// Ids picked for the action's targets or the state's visible objects. The steps that start a
    /// new item clear it.
    /// </summary>
    private readonly List<Guid> _vat = [];

    /// <summary>Opens an actions step: it needs a parameter whose kind the action obeys, and
    /// says so instead of opening a list that cannot contain anything.</summary>
    private CommandResult MoHanhDong(BlockActionKind loai, CommandContext ctx)
    {
        var def = _def!;
        var can = KhoiDongKho.LoaiThamSoCho(loai);
        var ung = def.Parameters.Where(p => p.Kind == can).ToList();
        if (ung.Count == 0)
        {
            ctx.Msg($"BEDIT: chưa có tham số kiểu {KhoiDongKho.TenLoai(can)} nào để điều khiển hành động {KhoiDongKho.TenLoai(loai)}.");
            return CommandResult.Continue;
        }
        _loaiHanhDong = loai;
        _buoc = Buoc.HD_ThamSo;
        ExpectsFreeText = true;
        // The first matching parameter is named as the default, and Enter at this step picks
        // exactly that one.
        Prompt = $"Tham số điều khiển [{string.Join("/", ung.Select(p => p.Name))}] <{ung[0].Name}>:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// An unknown name keeps the step. A known name of the wrong kind is refused inside
    /// ChotThamSoHanhDong.
    /// </summary>
    private CommandResult NhanThamSoHanhDong(string s, CommandContext ctx)
    {
        var def = _def!;
        var p = KhoiDongKho.TimThamSo(def, s);
        if (p == null)
        {
            ctx.Msg($"BEDIT: khối '{def.Name}' không có tham số '{s}'. Đang có: {KhoiDongKho.LietKeTenThamSo(def)}.");
            return CommandResult.Continue;
        }
        return ChotThamSoHanhDong(p, ctx);
    }

    /// <summary>
    /// Checks the kind, then clears every setting a previous action could leave behind and
    /// branches. Array asks spacing, Stretch and PolarStretch ask a frame, Scale asks a base point,
    /// and Move, Rotate and Flip go straight to objects.
    /// </summary>
    private CommandResult ChotThamSoHanhDong(BlockParameter p, CommandContext ctx)
    {
        var can = KhoiDongKho.LoaiThamSoCho(_loaiHanhDong);
        if (p.Kind != can)
        {
            ctx.Msg($"BEDIT: tham số '{p.Name}' là kiểu {KhoiDongKho.TenLoai(p.Kind)}, " +
                    $"không điều khiển được hành động {KhoiDongKho.TenLoai(_loaiHanhDong)} (cần kiểu {KhoiDongKho.TenLoai(can)}).");
            return CommandResult.Continue;
        }
        _thamSoHanhDong = p.Name;
        _vat.Clear();
        // The rotate-only list is cleared too. Otherwise a new PolarStretch could carry an earlier
        // one's group into its RotateIds.
        _vatXoay.Clear();                                 // quên danh sách vật chỉ-xoay của hành động trước
        // The multiplier returns to 1 for each action, so an earlier Move's 0.5 does not carry
        // into a later Stretch.
        _heSo = 1;
        _gocCo = Vec2.Zero;
        _cachCot = _cachHang = 0;                       // of the PREVIOUS action — a Move
        _tenThamSoHang = null;                          // must not inherit its Array's grid
        ExpectsFreeText = false;
        if (_loaiHanhDong == BlockActionKind.Array)
        {
            _buoc = Buoc.HD_CachMang;
            ExpectsNumericText = true;
            Prompt = "Khoảng cách giữa hai bản liên tiếp theo hướng tham số (mm):";
            return CommandResult.Continue;
        }
        if (_loaiHanhDong is BlockActionKind.Stretch or BlockActionKind.PolarStretch)
        {
            _buoc = Buoc.HD_Khung1;
            PromptKhung1();
            return CommandResult.Continue;
        }
        if (_loaiHanhDong == BlockActionKind.Scale)
        {
            _buoc = Buoc.HD_GocCo;
            Prompt = "Điểm gốc co giãn — chỗ đứng yên khi vật to ra (Enter = 0,0):";
            return CommandResult.Continue;
        }
        _buoc = Buoc.HD_Vat;
        PromptChonVat();
        return CommandResult.Continue;
    }

    /// <summary>True for the actions that take a distance multiplier (Stretch, Move,
    /// PolarStretch).</summary>
    private bool CoHeSo => _loaiHanhDong is BlockActionKind.Stretch or BlockActionKind.Move or BlockActionKind.PolarStretch;

    /// <summary>The hệ số option's own menu label, naming the current value when it is not
    /// the default 1.</summary>
    private string NhanHeSoTrongNgoac => Math.Abs(_heSo - 1d) > 1e-9
        ? "H=hệ số: " + KhoiDongKho.DinhSo(_heSo)
        : "H=hệ số";

    private void PromptKhung1() => Prompt = "Góc thứ nhất của khung kéo [" + NhanHeSoTrongNgoac + "]:";

    /// <summary>
    /// The multiplier option appears in object prompts only for actions that take one. For
    /// PolarStretch, Enter moves to the rotate-only group instead of finishing.
    /// </summary>
    private void PromptChonVat()
    {
        var hople = CoHeSo ? "/" + NhanHeSoTrongNgoac : "";
        Prompt = _loaiHanhDong switch
        {
            BlockActionKind.Flip => "Chọn vật bị lật [T=tất cả] (Enter = cả khối):",
            BlockActionKind.Rotate => "Chọn vật xoay theo [T=tất cả] (Enter = xong):",
            BlockActionKind.Scale => "Chọn vật co giãn theo [T=tất cả] (Enter = xong):",
            BlockActionKind.Array => "Chọn vật nhân bản [T=tất cả] (Enter = xong):",
            BlockActionKind.PolarStretch => "Chọn vật bị KÉO theo tay cầm [T=tất cả" + hople + "] (Enter = sang bước vật chỉ xoay):",
            _ => "Chọn vật đi theo [T=tất cả" + hople + "] (Enter = xong):",
        };
    }

    /// <summary>Opens the typed multiplier step, for the actions that take one.</summary>
    private CommandResult MoHeSo(CommandContext ctx)
    {
        if (!CoHeSo)
            return ChuOChoDoiDiem("H", ctx);                      // point step, no hệ số
        _buocTruocHeSo = _buoc;
        _buoc = Buoc.HD_HeSo;
        ExpectsFreeText = false;
        ExpectsNumericText = true;
        Prompt = "Hệ số nhân bước đi (0,5 = đi nửa bước; âm = ngược hướng; 0 = đứng yên) <"
            + KhoiDongKho.DinhSo(_heSo) + ">:";
        return CommandResult.Continue;
    }

    /// <summary>Reads the typed hệ số and returns to the step it interrupted (pick object,
    /// corners). An unreadable value leaves the current value untouched.</summary>
    private double _heSo = 1d;
    /// <summary>
    /// The step that was interrupted when the multiplier step opened.
    /// </summary>
    private Buoc _buocTruocHeSo = Buoc.HD_Vat;

    /// <summary>
    /// An unreadable value keeps the multiplier step and the current value. A valid one returns to
    /// the first or second frame corner with its prompt, and from any other step it goes back to
    /// picking objects.
    /// </summary>
    private CommandResult NhanHeSo(string s, CommandContext ctx)
    {
        if (!KhoiDongKho.DocHeSo(s, out var gt))
        { ctx.Msg("BEDIT: \"" + s + "\" không phải một con số hữu hạn — nhập hệ số, ví dụ 1 hoặc 0,5."); return CommandResult.Continue; }
        _heSo = gt;
        ExpectsNumericText = false;
        ctx.Msg("BEDIT: hệ số nhân bước đi = " + KhoiDongKho.DinhSo(_heSo) + ".");
        _buoc = _buocTruocHeSo;
        switch (_buoc)
        {
            case Buoc.HD_Khung1: PromptKhung1(); break;
            case Buoc.HD_Khung2: Prompt = "Góc đối diện của khung kéo:"; break;
            default:
                _buoc = Buoc.HD_Vat;
                PromptChonVat();
                break;
        }
        return CommandResult.Continue;
    }

    /// <summary>
    /// An action needs target objects, with two exceptions. Flip may have none, and an empty list
    /// is then reported as the whole block. PolarStretch may rely only on its rotate-only group.
    /// </summary>
    private CommandResult ChotHanhDong(CommandContext ctx)
    {
        var def = _def!;
        if (_vat.Count == 0 && _loaiHanhDong != BlockActionKind.Flip
            && !(_loaiHanhDong == BlockActionKind.PolarStretch && _vatXoay.Count > 0))
        {
            ctx.Msg("BEDIT: chưa chọn vật nào đi theo — hành động " + KhoiDongKho.TenLoai(_loaiHanhDong) + " rỗng thì không làm gì cả.");
            return CommandResult.Continue;
        }
        var hd = new BlockAction { ParameterName = _thamSoHanhDong, Kind = _loaiHanhDong, TargetIds = [.. _vat] };
        if (_loaiHanhDong == BlockActionKind.Array)
        {
            // Row size is stored as 0 whenever no row parameter was chosen, even if spacing was
            // typed earlier in the same dialog.
            hd.ColumnSize = _cachCot;
            hd.RowParameterName = _tenThamSoHang;
            hd.RowSize = _tenThamSoHang == null ? 0 : _cachHang;
        }
        if (_loaiHanhDong == BlockActionKind.PolarStretch)
            hd.RotateIds = [.. _vatXoay];                 // những cái chỉ xoay theo, không co
        if (_loaiHanhDong is BlockActionKind.Stretch or BlockActionKind.PolarStretch)
        {
            // The corners are sorted per axis: picks at (10,50) and (40,20) give FrameMin (10,20)
            // and FrameMax (40,50).
            hd.FrameMin = new Vec2(Math.Min(_khungA.X, _khungB.X), Math.Min(_khungA.Y, _khungB.Y));
            hd.FrameMax = new Vec2(Math.Max(_khungA.X, _khungB.X), Math.Max(_khungA.Y, _khungB.Y));
        }
        if (_loaiHanhDong is BlockActionKind.Stretch or BlockActionKind.PolarStretch or BlockActionKind.Move)
            hd.DistanceMultiplier = _heSo;
        if (_loaiHanhDong == BlockActionKind.Scale)
            hd.ScaleBase = _gocCo;
        // As with parameters, the action is added first and its index is kept for the clamped redo
        // insert.
        def.Actions.Add(hd);
        var viTri = def.Actions.Count - 1;
        Ghi(ctx,
            () => def.Actions.Remove(hd),
            () => def.Actions.Insert(Math.Min(viTri, def.Actions.Count), hd));
        var pham = hd.TargetIds.Count == 0 ? "cả khối" : $"{hd.TargetIds.Count} vật";
        ctx.Msg($"BEDIT: đã khai hành động {KhoiDongKho.TenLoai(hd.Kind)} theo '{hd.ParameterName}' — {pham}.");
        PromptMenu();
        return CommandResult.Continue;
    }

    /// <summary>
    /// Rotate-only objects of a PolarStretch, filled at the HD_VatXoay step and copied into
    /// RotateIds.
    /// </summary>
    private List<Guid> _vatXoay = [];     // PolarStretch's second, rotate-only group

    /// <summary>The select-objects step takes a typed "T" for all; Enter completes; any other
    /// word still waits, never a silent swallow.</summary>
    private CommandResult NhanChuTrongLucChonVat(string s, CommandContext ctx)
    {
        var def = _def!;
        if (!string.Equals(s, "T", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(s, "TATCA", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Msg("BEDIT: bước này chỉ điểm vào vật, gõ T để lấy tất cả, hoặc Enter khi xong — không nhận \"" + s + "\".");
            return CommandResult.Continue;
        }
        var dich = _buoc == Buoc.HD_VatXoay ? _vatXoay : _vat;
        dich.Clear();
        foreach (var net in NetDangSoan(ctx, def))
            dich.Add(net.Id);
        ctx.Msg($"BEDIT: lấy tất cả {dich.Count} vật của khối '{def.Name}'.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Routes picked points. Base-point steps store the point and move on, handle steps build and
    /// commit the parameter, and object steps add a hit entity.
    /// </summary>
    private CommandResult BangKhaiOnPoint(Vec2 point, CommandContext ctx)
    {
        if (_def == null) return Xong(ctx);
        switch (_buoc)
        {
            case Buoc.K_Goc:
                _goc = point;
                _buoc = Buoc.K_TayCam;
                Prompt = "Điểm tay cầm (Enter = gốc dịch theo trục X một đoạn bằng giá trị mặc định):";
                ctx.Msg($"BEDIT: gốc ({KhoiDongKho.DinhSo(point.X)},{KhoiDongKho.DinhSo(point.Y)}).");
                return CommandResult.Continue;
            case Buoc.K_TayCam:
                // Commits the distance parameter with its default text formatted by DinhSo, the
                // bounds and middle flag gathered earlier, and both points.
                return ChotThamSo(ctx, new BlockParameter
                {
                    Name = _tenMoi, Kind = BlockParamKind.Distance,
                    DefaultValue = KhoiDongKho.DinhSo(_macDinhSo),
                    MinValue = _chanDuoi, MaxValue = _chanTren,
                    DoTuGiua = _doTuGiua,
                    BasePoint = _goc, HandlePoint = point,
                });

            // The rotation centre works like the distance base point; the following pick is the
            // rotation handle.
            case Buoc.R_Goc:
                _goc = point;
                _buoc = Buoc.R_TayCam;
                Prompt = "Điểm tay cầm xoay (Enter = tâm dịch 100 theo trục X):";
                ctx.Msg($"BEDIT: tâm xoay ({KhoiDongKho.DinhSo(point.X)},{KhoiDongKho.DinhSo(point.Y)}).");
                return CommandResult.Continue;
            case Buoc.R_TayCam:
                return ChotThamSo(ctx, new BlockParameter
                {
                    Name = _tenMoi, Kind = BlockParamKind.Rotation,
                    DefaultValue = KhoiDongKho.DinhSo(_gocMacDinh),
                    BasePoint = _goc, HandlePoint = point,
                });

            // The scale base is asked before the objects, so this pick goes straight to the object
            // step.
            case Buoc.HD_GocCo:
                _gocCo = point;
                _buoc = Buoc.HD_Vat;
                Prompt = "Chọn vật co giãn theo [T=tất cả] (Enter = xong):";
                ctx.Msg($"BEDIT: gốc co ({KhoiDongKho.DinhSo(point.X)},{KhoiDongKho.DinhSo(point.Y)}).");
                return CommandResult.Continue;
            case Buoc.L_Goc:
                _goc = point;
                _buoc = Buoc.L_TayCam;
                Prompt = "Điểm thứ hai của trục lật (Enter = gốc dịch 100 theo trục X):";
                ctx.Msg($"BEDIT: gốc ({KhoiDongKho.DinhSo(point.X)},{KhoiDongKho.DinhSo(point.Y)}).");
                return CommandResult.Continue;
            case Buoc.L_TayCam:
                // The flip default is written back as text by GhiLat, and the axis runs from the
                // base point to this second point.
                return ChotThamSo(ctx, new BlockParameter
                {
                    Name = _tenMoi, Kind = BlockParamKind.Flip,
                    DefaultValue = KhoiDongKho.GhiLat(_latMacDinh),
                    BasePoint = _goc, HandlePoint = point,
                });

            case Buoc.HD_Khung1:
                _khungA = point;
                _buoc = Buoc.HD_Khung2;
                Prompt = "Góc đối diện của khung kéo:";
                ctx.Msg($"BEDIT: góc thứ nhất ({KhoiDongKho.DinhSo(point.X)},{KhoiDongKho.DinhSo(point.Y)}).");
                return CommandResult.Continue;
            // The second corner leads to object picking, and the message shows the sorted frame
            // ChotHanhDong will store.
            case Buoc.HD_Khung2:
                _khungB = point;
                _buoc = Buoc.HD_Vat;
                Prompt = "Chọn vật đi theo [T=tất cả] (Enter = xong):";
                ctx.Msg($"BEDIT: khung kéo ({KhoiDongKho.DinhSo(Math.Min(_khungA.X, point.X))},{KhoiDongKho.DinhSo(Math.Min(_khungA.Y, point.Y))})"
                      + $"–({KhoiDongKho.DinhSo(Math.Max(_khungA.X, point.X))},{KhoiDongKho.DinhSo(Math.Max(_khungA.Y, point.Y))}).");
                return CommandResult.Continue;

            // The polar base is the only point asked. The handle comes from KhoiDong.DiemCuc at
            // the default distance and angle, so it matches the default.
            case Buoc.P_Goc:
                return ChotThamSo(ctx, new BlockParameter
                {
                    Name = _tenMoi, Kind = BlockParamKind.Polar,
                    DefaultValue = KhoiDongKho.GhiCuc(_cucKc, _cucGoc),
                    MinValue = _cucChanDuoi, MaxValue = _cucChanTren,
                    MinAngle = _cucGocMin, MaxAngle = _cucGocMax,
                    BasePoint = point,
                    HandlePoint = KhoiDong.DiemCuc(point, _cucKc, _cucGoc),
                });

            case Buoc.S_Vat:
            case Buoc.HD_Vat:
            case Buoc.HD_VatXoay:
                return ChiVat(point, ctx);
            // The menu and every text step refuse points and keep their step.
            default:
                ctx.Msg("BEDIT: bước này không nhận điểm.");
                return CommandResult.Continue;
        }
    }

    /// <summary>What the authoring dialog currently draws: the block's own space while a
    /// session is open, the definition itself otherwise.</summary>
    internal static IEnumerable<Entity> NetDangSoan(CommandContext ctx, BlockDefinition def)
    {
        var phien = ctx.Document.PhienSoanKhoi;
        return phien != null && ReferenceEquals(phien.Khoi, def)
            ? phien.KhongGian.Entities
            : def.Entities;
    }

    /// <summary>
    /// Picks within 8 times the camera scale. Every entity is tested, so the last hit in
    /// enumeration order wins.
    /// </summary>
    private CommandResult ChiVat(Vec2 point, CommandContext ctx)
    {
        var def = _def!;
        var tol = ctx.Camera.Scale * 8;
        Entity? trung = null;
        foreach (var net in NetDangSoan(ctx, def))
            if (net.HitTest(point, tol)) trung = net;         // top-most, like a pick
        if (trung == null)
        {
            ctx.Msg("BEDIT: chỗ này không có nét nào của khối.");
            return CommandResult.Continue;
        }
        // The target list depends on the step, the same way as for T, and an id already in it is
        // refused so no object counts twice.
        var dich = _buoc == Buoc.HD_VatXoay ? _vatXoay : _vat;
        if (dich.Contains(trung.Id))
        {
            ctx.Msg("BEDIT: vật này đã có trong danh sách.");
            return CommandResult.Continue;
        }
        dich.Add(trung.Id);
        ctx.Msg($"BEDIT: đã chọn {dich.Count} vật.");
        return CommandResult.Continue;
    }

    /// <summary>Enter at any sub-prompt keeps the default and moves on. At the menu itself
    /// Enter re-displays the declarations and stays.</summary>
    private CommandResult BangKhaiOnEnter(CommandContext ctx)
    {
        if (_def == null) return Xong(ctx);
        var def = _def;
        switch (_buoc)
        {
            case Buoc.Menu:
                ctx.Msg("BEDIT: khối '" + def.Name + "' —");
                foreach (var dong in KhoiDongKho.LietKe(def))
                    ctx.Msg("  " + dong);
                return CommandResult.Continue;
            case Buoc.K_MacDinh:   return NhanKMacDinh("900", ctx);
            case Buoc.K_ChanDuoi:  return NhanKChanDuoi("0", ctx);
            case Buoc.K_ChanTren:  return ChotChanTren(0, ctx);
            case Buoc.K_Goc:       return BangKhaiOnPoint(Vec2.Zero, ctx);
            // The handle falls back to the base shifted along X by the default length, or by 100
            // when the default is 0. A base of (0,0) with default 900 gives (900,0).
            case Buoc.K_TayCam:    return BangKhaiOnPoint(_goc + new Vec2(_macDinhSo > 0 ? _macDinhSo : 100, 0), ctx);
            case Buoc.L_MacDinh:   return NhanLMacDinh("K", ctx);
            case Buoc.R_MacDinh:   return NhanRMacDinh("0", ctx);
            case Buoc.R_Goc:       return BangKhaiOnPoint(Vec2.Zero, ctx);
            case Buoc.R_TayCam:    return BangKhaiOnPoint(_goc + new Vec2(100, 0), ctx);
            case Buoc.HD_HeSo:     return NhanHeSo("1", ctx);
            case Buoc.HD_GocCo:    return BangKhaiOnPoint(Vec2.Zero, ctx);
            case Buoc.L_Goc:       return BangKhaiOnPoint(Vec2.Zero, ctx);
            case Buoc.L_TayCam:    return BangKhaiOnPoint(_goc + new Vec2(100, 0), ctx);
            // Enter finishes the state's object list and commits it, even with nothing picked.
            case Buoc.S_Vat:       return ChotTrangThai(ctx);
            case Buoc.HD_ThamSo:
                // Enter picks the first parameter of the needed kind, the one the prompt showed as
                // its default.
                var can = KhoiDongKho.LoaiThamSoCho(_loaiHanhDong);
                var dau = def.Parameters.FirstOrDefault(p => p.Kind == can);
                if (dau == null) { ctx.Msg("BEDIT: không còn tham số hợp kiểu để điều khiển hành động này."); PromptMenu(); return CommandResult.Continue; }
                return ChotThamSoHanhDong(dau, ctx);
            case Buoc.HD_Vat:
                // For PolarStretch the first Enter only moves to the rotate-only list; the second
                // Enter at HD_VatXoay commits.
                if (_loaiHanhDong == BlockActionKind.PolarStretch)   // hai nhóm vật
                {
                    _buoc = Buoc.HD_VatXoay;
                    Prompt = "Chọn vật chỉ XOAY theo góc quanh gốc tham số [T=tất cả] (Enter = xong):";
                    return CommandResult.Continue;
                }
                return ChotHanhDong(ctx);
            case Buoc.HD_VatXoay:  return ChotHanhDong(ctx);
            case Buoc.P_MacDinh:   return NhanPMacDinh("1000;0", ctx);
            case Buoc.P_ChanDuoi:  return NhanPChan("0", ctx, tren: false);
            case Buoc.P_ChanTren:  return NhanPChan("0", ctx, tren: true);
            // Enter here stores 0;0 as the angle bounds, the entry the prompt offers for no angle
            // limit, and then runs the same check as typed bounds.
            case Buoc.P_ChanGoc:   _cucGocMin = _cucGocMax = 0; return SangGocCuc(ctx);
            case Buoc.P_Goc:       return BangKhaiOnPoint(Vec2.Zero, ctx);
            // Enter at the row label step finishes the table. With no rows, ChotBangTra drops it
            // and returns to the menu.
            case Buoc.B_Nhan:      return ChotBangTra(ctx);
            // Submits the parameter's own default through the same validation as typed text. A
            // default that fails keeps the step.
            case Buoc.B_GiaTri:    return NhanBGiaTri(_traDauVao[_traViTri].DefaultValue, ctx);
            // Enter skips the row parameter, so the array stays one-dimensional, and goes on to
            // objects.
            case Buoc.HD_ThamSoHang: _tenThamSoHang = null; _buoc = Buoc.HD_Vat; PromptChonVat(); return CommandResult.Continue;
            case Buoc.X_Loai:      return NhanXoaLoai("TS", ctx);
            // At name, spacing, frame, input-list and removal steps, Enter abandons the item with
            // nothing written, and returns to the menu.
            default:
                ctx.Msg("BEDIT: bỏ dở mục đang khai, quay lại bảng khai.");
                _trangThaiChoThamSo = false;
                PromptMenu();
                return CommandResult.Continue;
        }
    }

    // ── Remove ───────────────────────────────────────────────────────────────────

    private string _xoaLoai = "TS";

    /// <summary>
    /// Chooses what to remove and shows what exists: parameter names, the 1-based action range, or
    /// state names.
    /// </summary>
    private CommandResult NhanXoaLoai(string s, CommandContext ctx)
    {
        var def = _def!;
        switch (s.ToUpperInvariant())
        {
            case "TS":
                _xoaLoai = "TS";
                _buoc = Buoc.X_Muc;
                ExpectsFreeText = true;
                Prompt = "Xoá tham số nào [" + KhoiDongKho.LietKeTenThamSo(def) + "]:";
                return CommandResult.Continue;
            case "HD":
                _xoaLoai = "HD";
                _buoc = Buoc.X_Muc;
                Prompt = $"Xoá hành động số mấy [1..{def.Actions.Count}]:";
                return CommandResult.Continue;
            case "TT":
                _xoaLoai = "TT";
                _buoc = Buoc.X_Muc;
                ExpectsFreeText = true;
                Prompt = "Xoá trạng thái nào [" + KhoiDongKho.LietKeTenTrangThai(def) + "]:";
                return CommandResult.Continue;
            default:
                ctx.Msg("BEDIT: không có tuỳ chọn \"" + s + "\" — gõ TS, HD hoặc TT.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Any value other than HD or TT falls to parameter removal, the same kind Enter picks at
    /// X_Loai.
    /// </summary>
    private CommandResult NhanXoaMuc(string s, CommandContext ctx) => _xoaLoai switch
    {
        "HD" => XoaHanhDong(s, ctx),
        "TT" => XoaTrangThai(s, ctx),
        _ => XoaThamSo(s, ctx),
    };

    /// <summary>
    /// Removing a parameter also removes the actions it drives and its values in every lookup
    /// table. It turns arrays that used it for rows back to one dimension. Everything is recorded
    /// first so one undo entry can restore it all.
    /// </summary>
    private CommandResult XoaThamSo(string s, CommandContext ctx)
    {
        var def = _def!;
        var p = KhoiDongKho.TimThamSo(def, s);
        if (p == null)
        {
            ctx.Msg($"BEDIT: khối '{def.Name}' không có tham số '{s}'. Đang có: {KhoiDongKho.LietKeTenThamSo(def)}.");
            return CommandResult.Continue;
        }
        var viTriP = def.Parameters.IndexOf(p);
        // Each dependent action is stored with its original index so undo can put it back in the
        // same place.
        var keo = def.Actions                                  // hành động trỏ vào nó, kèm chỗ đứng để ngoảnh lại
            .Select((a, i) => (a, i))
            .Where(x => string.Equals(x.a.ParameterName, p.Name, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Each lookup value keyed by the parameter is stored with its row and key text, so undo
        // writes the same entry back.
        var giaTriBangTra = new List<(BlockLookupRow hang, string tham, string giaTri)>();
        foreach (var baTra in def.Parameters.Where(x => x.Kind == BlockParamKind.Lookup && x.LookupRows != null))
            foreach (var hang in baTra.LookupRows!)
                foreach (var kv in (hang.Values ?? new Dictionary<string, string>())
                         .Where(kv => string.Equals(kv.Key, p.Name, StringComparison.OrdinalIgnoreCase)).ToList())
                    giaTriBangTra.Add((hang, kv.Key, kv.Value));
        // Arrays that used the parameter for rows keep their old row name and size, so undo can
        // restore them.
        var mangHang = def.Actions                            // mảng dùng nó làm số hàng hỏng và tự chuyển về một chiều
            .Where(a => a.Kind == BlockActionKind.Array
                        && string.Equals(a.RowParameterName, p.Name, StringComparison.OrdinalIgnoreCase))
            .Select(a => (a, a.RowParameterName, a.RowSize)).ToList();
        // Each part is only changed after all dependents are collected, so the lists read above
        // still hold the state before removal.
        def.Parameters.Remove(p);
        foreach (var x in keo) def.Actions.Remove(x.a);
        foreach (var (hang, tham, _) in giaTriBangTra) hang.Values.Remove(tham);
        foreach (var (a, _, _) in mangHang)
        { a.RowParameterName = null; a.RowSize = 0; }
        Ghi(ctx,
            () =>
            {
                def.Parameters.Insert(Math.Min(viTriP, def.Parameters.Count), p);
                // Actions go back in ascending index order, so each insert finds the list long
                // enough. For example, indices 1 and 3 removed from five actions leave three;
                // inserting at 1 gives four, then at 3 gives five in the first order.
                foreach (var x in keo.OrderBy(x => x.i))
                    def.Actions.Insert(Math.Min(x.i, def.Actions.Count), x.a);
                foreach (var (hang, tham, giaTri) in giaTriBangTra) hang.Values[tham] = giaTri;
                foreach (var (a, ten, size) in mangHang) { a.RowParameterName = ten; a.RowSize = size; }
            },
            () =>
            {
                def.Parameters.Remove(p);
                foreach (var x in keo) def.Actions.Remove(x.a);
                foreach (var (hang, tham, _) in giaTriBangTra) hang.Values.Remove(tham);
                foreach (var (a, _, _) in mangHang) { a.RowParameterName = null; a.RowSize = 0; }
            });
        // The message lists only the side effects that happened: removed actions, dropped lookup
        // values and flattened arrays.
        var hauQua = keo.Count > 0 ? $" Xoá theo {keo.Count} hành động trỏ vào nó." : "";
        if (giaTriBangTra.Count > 0) hauQua += $" Bỏ {giaTriBangTra.Count} giá trị của nó khỏi bảng tra.";
        if (mangHang.Count > 0) hauQua += $" {mangHang.Count} mảng chuyển về một chiều.";
        ctx.Msg("BEDIT: đã xoá tham số '" + p.Name + "'." + hauQua);
        PromptMenu();
        return CommandResult.Continue;
    }

    /// <summary>
    /// The number is 1-based as shown in the prompt: "2" removes Actions[1]. Out-of-range or
    /// unreadable input keeps the step.
    /// </summary>
    private CommandResult XoaHanhDong(string s, CommandContext ctx)
    {
        var def = _def!;
        if (!int.TryParse(s.Trim(), out var muc) || muc < 1 || muc > def.Actions.Count)
        {
            ctx.Msg($"BEDIT: số thứ tự hành động phải nằm trong 1..{def.Actions.Count}, không nhận \"{s}\".");
            return CommandResult.Continue;
        }
        var viTri = muc - 1;
        var hd = def.Actions[viTri];
        def.Actions.RemoveAt(viTri);
        Ghi(ctx,
            () => def.Actions.Insert(Math.Min(viTri, def.Actions.Count), hd),
            () => def.Actions.Remove(hd));
        ctx.Msg($"BEDIT: đã xoá hành động {muc} — {KhoiDongKho.TenLoai(hd.Kind)} theo '{hd.ParameterName}'.");
        PromptMenu();
        return CommandResult.Continue;
    }

    /// <summary>
    /// Removes a visibility state and moves any visibility parameter whose default named it onto
    /// the first remaining state, with both parts in one undo entry.
    /// </summary>
    private CommandResult XoaTrangThai(string s, CommandContext ctx)
    {
        var def = _def!;
        var tt = KhoiDongKho.TimTrangThai(def, s);
        if (tt == null)
        {
            ctx.Msg($"BEDIT: khối '{def.Name}' không có trạng thái hiển thị '{s}'. Đang có: {KhoiDongKho.LietKeTenTrangThai(def)}.");
            return CommandResult.Continue;
        }
        var phuThuoc = def.Parameters.Where(p => p.Kind == BlockParamKind.Visibility).ToList();
        // The last state is kept while any visibility parameter exists, whatever its default. So
        // when the last state does go, no parameter default needs a new value.
        if (def.VisibilityStates.Count == 1 && phuThuoc.Count > 0)   // trạng thái cuối còn tham số
        {                                                            // hiển thị trỏ tới: không xoá
            var ten = string.Join(", ", phuThuoc.Select(p => "'" + p.Name + "'"));
            ctx.Msg($"BEDIT: '{tt.Name}' là trạng thái cuối cùng mà tham số {ten} còn trỏ tới — xoá tham số đó trước.");
            PromptMenu();
            return CommandResult.Continue;
        }
        var viTri = def.VisibilityStates.IndexOf(tt);
        // The old default text is kept per parameter, so undo puts back its exact spelling.
        var doiMacDinh = phuThuoc
            .Where(p => string.Equals(p.DefaultValue, tt.Name, StringComparison.OrdinalIgnoreCase))
            .Select(p => (p, macDinhCu: p.DefaultValue)).ToList();
        def.VisibilityStates.Remove(tt);
        // The replacement is whichever state is now first in the list once the removed one is
        // gone.
        var thay = def.VisibilityStates.Count > 0 ? def.VisibilityStates[0].Name : "";
        foreach (var (p, _) in doiMacDinh)           // dẫn lại bằng một trong những cái còn lại
            p.DefaultValue = thay;
        Ghi(ctx,
            () =>
            {
                def.VisibilityStates.Insert(Math.Min(viTri, def.VisibilityStates.Count), tt);
                foreach (var (p, macDinhCu) in doiMacDinh)
                    p.DefaultValue = macDinhCu;
            },
            () =>
            {
                def.VisibilityStates.Remove(tt);
                foreach (var (p, _) in doiMacDinh)
                    p.DefaultValue = thay;
            });
        var hauQua = doiMacDinh.Count > 0 ? $" {doiMacDinh.Count} tham số chuyển mặc định sang '{thay}'." : "";
        ctx.Msg("BEDIT: đã xoá trạng thái '" + tt.Name + "'." + hauQua);
        PromptMenu();
        return CommandResult.Continue;
    }

    /// <summary>
    /// The dialog's steps. Each prefix group belongs to one menu option (K, L, R, H, S, P, B, the
    /// actions, X), and the handler switches dispatch on these values.
    /// </summary>
    private enum Buoc
    {
        ChonKhoi = 0,
        Menu = 1,
        K_Ten = 2,
        K_MacDinh = 3,
        K_ChanDuoi = 4,
        K_ChanTren = 5,
        K_Goc = 6,
        K_TayCam = 7,
        L_Ten = 8,
        L_MacDinh = 9,
        L_Goc = 10,
        L_TayCam = 11,
        R_Ten = 12,
        R_MacDinh = 13,
        R_Goc = 14,
        R_TayCam = 15,
        H_Ten = 16,
        S_Ten = 17,
        S_Vat = 18,
        HD_ThamSo = 19,
        HD_HeSo = 20,
        HD_GocCo = 21,
        HD_Khung1 = 22,
        HD_Khung2 = 23,
        HD_Vat = 24,
        P_Ten = 25,
        P_MacDinh = 26,
        P_ChanDuoi = 27,
        P_ChanTren = 28,
        P_ChanGoc = 29,
        P_Goc = 30,
        B_Ten = 31,
        B_DauVao = 32,
        B_Nhan = 33,
        B_GiaTri = 34,
        HD_CachMang = 35,
        HD_ThamSoHang = 36,
        HD_CachHang = 37,
        HD_VatXoay = 38,
        X_Loai = 39,
        X_Muc = 40,
    }
}
