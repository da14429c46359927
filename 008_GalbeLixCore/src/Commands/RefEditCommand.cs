/*
 * Runs the in-place reference edit as a small state machine: OnPoint, OnText and OnEnter each
 * branch on _buoc. A picked xref or block insert, or a single preselected one, either opens
 * straight away through EnterRefEdit or, when CoTheHoi allows, goes through the nesting questions.
 * Those questions walk the chain built by TimDuongLong, let the user pick a level, choose the
 * whole block or particular nested objects, and decide about attribute definitions. MoPhien packs
 * _duong, _cap and _chiLay into a CachMoPhienThamChieu for EnterRefEdit. EnterRefEdit marks the
 * document as editing and, when the target block resolves and a construct is open, opens a
 * PhienSuaThamChieu inside one Undo session.
 */
using System.IO;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// REFEDIT — sửa tại chỗ layout đã xen trong bản vẽ hiện tại.
/// </summary>
public sealed class RefEditCommand : CadCommandBase
{
    public override string Name => "REFEDIT";

    /// <summary>Gọi từ dòng lệnh: khối chọn sẵn còn hỏi được thì hỏi "Chọn cấp lồng".</summary>
    private readonly bool _dongLenh;

    /// <summary>Bước tương tác: chọn tham chiếu → chọn cấp → chọn cách (Enter=tất cả / N=vật lồng) → vài vật lồng → hỏi thuộc tính.</summary>
    private enum Buoc { ChonThamChieu, CapLong, CachChon, ChonLong, ThuocTinh }

    /// <summary>
    /// Every handler switches on this field, and a step that a given kind of input does not handle
    /// simply returns Continue without changing state.
    /// </summary>
    private Buoc _buoc = Buoc.ChonThamChieu;
    /// <summary>
    /// Index 0 is the clicked top-level insert and the last entry is the innermost insert found
    /// under the click; a preselection gives a one-entry chain because there is no click point to
    /// walk.
    /// </summary>
    private List<CadBlockReference> _duong = new(); // chuỗi bản chèn từ ngoài vào trong
    private CadBlockReference? _banChen;            // bản chèn được bấm trúng
    /// <summary>
    /// Starts at the innermost level (Count - 1); SangCapKe moves it outward and wraps back.
    /// </summary>
    private int _cap;                               // chỉ số cấp đang chọn trong _duong
    /// <summary>
    /// _ungVien and _maUngVien are parallel: candidate i is a drawing-space clone whose source
    /// block entity id is _maUngVien[i], so a click on a clone records the definition's id, not the
    /// clone's.
    /// </summary>
    private List<Entity> _ungVien = new();
    private List<Guid> _maUngVien = new();
    /// <summary>Mã các vật lồng được chọn sửa; null = cả khối.</summary>
    private HashSet<Guid>? _chiLay;

    /// <summary>
    /// Behaves as not called from the command line, so a preselection opens directly and MoPhien
    /// sets KhoaVatNgoai to true.
    /// </summary>
    public RefEditCommand() : this(false)
    {
    }

    public RefEditCommand(bool dongLenh)
    {
        _dongLenh = dongLenh;
    }

    /// <summary>Khối lồng nhiều cấp thì hỏi cấp nào (Ok = cấp này, Next = cấp kế), rồi cách chọn: Enter tất cả / N vật lồng.</summary>
    private const string HoiCapLong = "Chọn cấp lồng [Ok/Next] <Next>:";
    private const string HoiCachChon = "Lấy vật vào tập làm việc [All/Nested] <All>:";
    private const string HoiChonLong = "Chọn vật lồng trong khối (Enter khi xong):";
    private const string HoiThuocTinh = "Đem định nghĩa thuộc tính ra sửa [Yes/No] <No>:";

    private const string KhongThayThamChieu = "REFEDIT: không thấy tham chiếu nào — bấm vào một bản chèn hoặc xref.";
    private const string KhongCoTuyChon = "REFEDIT: không có tùy chọn ấy — gõ một chữ tắt trong [ ] của câu hỏi.";

    public override void Start(CommandContext ctx)
    {
        // The document holds a single reference-edit state, so a second session is refused before
        // anything else is checked.
        if (ctx.Document.RefEditActive)
        {
            ctx.Msg("REFEDIT: already editing a reference.");
            return;
        }

        var preselected = GetPreselectedRefTarget(ctx.Document);
        if (preselected != null)
        {
            // Only the command-line variant asks about levels for a preselected insert; otherwise
            // the preselection opens at once with the whole block.
            if (_dongLenh && preselected is CadBlockReference preBr && CoTheHoi(ctx, preBr))
            {
                ctx.Document.ClearSelection();
                BatDauHoiCap(ctx, preBr, new List<CadBlockReference> { preBr });
                return;
            }

            EnterRefEdit(ctx, preselected);
            // EnterRefEdit's result is not returned from Start, so the command releases itself
            // through ctx.Commands, which may be null.
            ctx.Commands?.ReleaseActive();
            return;
        }

        _buoc = Buoc.ChonThamChieu;
        Prompt = "Chọn xref hoặc block insert:";
        ctx.Msg("REFEDIT — phiên sửa tham chiếu tại chỗ: chọn xref hoặc khối đã chèn.");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.ChonThamChieu:
            {
                // When da is true, TryPickRefTarget has already printed its own message.
                var t = TryPickRefTarget(point, ctx, out var da);
                if (t == null)
                {
                    // Không báo lại khi TryPickRefTarget đã báo.
                    if (!da)
                    {
                        ctx.Msg(KhongThayThamChieu);
                    }

                    return CommandResult.Continue;
                }

                if (t is CadBlockReference trungChen && CoTheHoi(ctx, trungChen))
                {
                    // Khối có thể lồng nhiều cấp thì hỏi đang chọn khối nào.
                    BatDauHoiCap(ctx, trungChen, TimDuongLong(ctx.Document, trungChen, point, ctx.Camera.Scale * 8));
                    return CommandResult.Continue;
                }

                // Xrefs and inserts that fail CoTheHoi open immediately with the whole block and
                // no CachMoPhienThamChieu.
                return EnterRefEdit(ctx, t);
            }

            case Buoc.ChonLong:
                ChonMotVatLong(point, ctx);
                return CommandResult.Continue;

            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Input is trimmed and upper-cased, so " ok " becomes "OK"; null or blank input is treated
        // exactly like pressing Enter.
        var cau = (text ?? "").Trim().ToUpperInvariant();
        if (cau.Length == 0)
        {
            return OnEnter(ctx);
        }

        switch (_buoc)
        {
            case Buoc.CapLong:
                // Both the letter and the full word are accepted; any other text leaves the step
                // unchanged and shows the hint.
                if (cau == "N" || cau == "NEXT")
                {
                    return SangCapKe(ctx);
                }

                if (cau == "O" || cau == "OK")
                {
                    return HoiCach(ctx);
                }

                ctx.Msg(KhongCoTuyChon);
                return CommandResult.Continue;

            case Buoc.CachChon:
                if (cau == "A" || cau == "ALL")
                {
                    return HoiThuocTinhSau(ctx, null);
                }

                if (cau == "N" || cau == "NESTED")
                {
                    return BatDauChonLong(ctx);
                }

                ctx.Msg(KhongCoTuyChon);
                return CommandResult.Continue;

            case Buoc.ThuocTinh:
                if (cau == "Y" || cau == "YES")
                {
                    return MoPhien(ctx, demThuocTinh: true);
                }

                if (cau == "N" || cau == "NO")
                {
                    return MoPhien(ctx, demThuocTinh: false);
                }

                ctx.Msg(KhongCoTuyChon);
                return CommandResult.Continue;

            case Buoc.ChonLong:
                // Typed text is not parsed during nested picking; only clicks add objects, and
                // Enter ends the picking.
                ctx.Msg("REFEDIT: bấm vào vật trong khối, Enter khi xong.");
                return CommandResult.Continue;

            default:
                ctx.Msg(KhongThayThamChieu);
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.CapLong:
                // Enter = Next.
                return SangCapKe(ctx);

            case Buoc.CachChon:
                // Enter = All: cả khối.
                return HoiThuocTinhSau(ctx, null);

            case Buoc.ChonLong:
            {
                var chiLay = _chiLay;
                // An empty nested selection ends the command without calling EnterRefEdit, so no
                // document state has been touched.
                if (chiLay == null || chiLay.Count == 0)
                {
                    ctx.Msg("REFEDIT: Chưa chọn vật nào — thôi REFEDIT, bản vẽ không đổi.");
                    return CommandResult.Completed;
                }

                ctx.Msg($"REFEDIT: {chiLay.Count} vật đã chọn.");
                return HoiThuocTinhSau(ctx, chiLay);
            }

            case Buoc.ThuocTinh:
                // Enter = No: thuộc tính nằm yên.
                return MoPhien(ctx, demThuocTinh: false);

            default:
                ctx.Msg(KhongThayThamChieu);
                return CommandResult.Continue;
        }
    }

    // Không trong BEDIT, có construct đang mở và block đích còn đó thì hỏi cấp.
    private static bool CoTheHoi(CommandContext ctx, CadBlockReference br) =>
        !ctx.Document.BlockEditActive && ctx.Document.ActiveConstruct != null && BEditCommand.ResolveBlockName(ctx.Document, br.BlockName) != null;

    /// <summary>
    /// _banChen stays the clicked outermost insert, and EnterRefEdit receives it as the target,
    /// while the chain decides which block is actually laid out.
    /// </summary>
    private void BatDauHoiCap(CommandContext ctx, CadBlockReference banChen, List<CadBlockReference> duong)
    {
        _banChen = banChen;
        _duong = duong;
        _cap = duong.Count - 1;
        _buoc = Buoc.CapLong;
        Prompt = HoiCapLong;
        BaoCap(ctx);
    }

    private void BaoCap(CommandContext ctx)
    {
        // For a three-level chain with _cap = 2, the message reads "cấp 3/3".
        var tenKhoi = TenKhoi(_duong[_cap]);
        ctx.Msg($"REFEDIT: đang chọn khối '{tenKhoi}' — cấp {_cap + 1}/{_duong.Count} tính từ ngoài vào.");
    }

    private static string TenKhoi(CadBlockReference br) =>
        string.IsNullOrEmpty(br.BlockName) ? "(block)" : br.BlockName;

    /// <summary>Next: ra một cấp ngoài; đến cấp ngoài cùng thì vòng về cấp trong cùng.</summary>
    private CommandResult SangCapKe(CommandContext ctx)
    {
        // With Count = 3 the level goes 2 → 1 → 0 → 2, and with a one-entry chain it stays at 0.
        _cap = _cap == 0 ? _duong.Count - 1 : _cap - 1;
        BaoCap(ctx);
        return CommandResult.Continue;
    }

    private CommandResult HoiCach(CommandContext ctx)
    {
        _buoc = Buoc.CachChon;
        Prompt = HoiCachChon;
        return CommandResult.Continue;
    }

    /// <summary>
    /// A null set means the whole block; the ChonLong branch of OnEnter passes the collected ids
    /// instead.
    /// </summary>
    private CommandResult HoiThuocTinhSau(CommandContext ctx, HashSet<Guid>? chiLay)
    {
        _chiLay = chiLay;
        _buoc = Buoc.ThuocTinh;
        Prompt = HoiThuocTinh;
        return CommandResult.Continue;
    }

    private CommandResult BatDauChonLong(CommandContext ctx)
    {
        _chiLay = new HashSet<Guid>();
        _ungVien = new List<Entity>();
        _maUngVien = new List<Guid>();
        // The chain is cut at the chosen level, and its last entry names the block whose entities
        // become the pick candidates.
        var chuoiGui = _duong.Take(_cap + 1).ToList();
        var trong = BEditCommand.ResolveBlockName(ctx.Document, chuoiGui[^1].BlockName);
        if (trong != null)
        {
            // Each non-attribute entity is cloned, moved through matTran.RaToaDoBanVe and then
            // passed to DuaChuTheoBanChen, and the loop pairs ban[i] with goc[i] by index.
            var matTran = PhienSuaThamChieu.BienHinhGhep(chuoiGui);
            var goc = ctx.Document.Blocks[trong].Entities.Where(e => e is not CadAttributeDef).ToList();
            var ban = Entity.CloneSet(goc);
            for (var i = 0; i < ban.Count; i++)
            {
                ban[i].Transform(matTran.RaToaDoBanVe);
                matTran.DuaChuTheoBanChen(ban[i]);
                _ungVien.Add(ban[i]);
                _maUngVien.Add(goc[i].Id);
            }
        }

        _buoc = Buoc.ChonLong;
        Prompt = HoiChonLong;
        return CommandResult.Continue;
    }

    private void ChonMotVatLong(Vec2 point, CommandContext ctx)
    {
        var tol = ctx.Camera.Scale * 8;
        var trungAn = -1;
        // Every candidate is tested and the last hit wins, so where objects overlap, the one later
        // in the block's entity list is taken.
        for (var i = 0; i < _ungVien.Count; i++)
        {
            if (ChamKhoi.Cham(ctx.Document, _ungVien[i], point, tol))
            {
                trungAn = i;
            }
        }

        if (trungAn < 0)
        {
            ctx.Msg("REFEDIT: không trúng vật nào của khối.");
            return;
        }

        // HashSet.Add returns false for an id already present, which gives the "already in the
        // set" message; _chiLay is non-null here because BatDauChonLong creates it before entering
        // ChonLong.
        ctx.Msg(_chiLay!.Add(_maUngVien[trungAn]) ? "REFEDIT: 1 vật được thêm." : "REFEDIT: vật này đã có trong tập.");
    }

    private CommandResult MoPhien(CommandContext ctx, bool demThuocTinh)
    {
        // Chỉ gửi chuỗi đến cấp đã chọn; khóa vật ngoài khi không gọi từ dòng lệnh.
        var cach = new CachMoPhienThamChieu
        {
            DuongLong = _duong.Take(_cap + 1).ToList(),
            ChiLayMa = _chiLay,
            DemThuocTinh = demThuocTinh,
            KhoaVatNgoai = !_dongLenh,
        };
        // The attribute step can only be reached after BatDauHoiCap, which sets _banChen.
        return EnterRefEdit(ctx, _banChen!, cach);
    }

    /// <summary>
    /// Lần từ bản chèn ngoài cùng vào các khối lồng nằm dưới điểm bấm, tối đa 8 cấp.
    /// </summary>
    public static List<CadBlockReference> TimDuongLong(ProjectDocument doc, CadBlockReference top, Vec2 diem, double tol)
    {
        // Each pass scans the current block for the last entity under the point, testing inserts
        // recursively through ChamNetThat. The walk descends only if that entity is an insert of a
        // resolvable block, so with at most 8 passes the chain holds at most 9 inserts.
        var duong = new List<CadBlockReference> { top };
        var br = top;
        for (var sau = 0; sau < 8; sau++)
        {
            var tenKhoi = BEditCommand.ResolveBlockName(doc, br.BlockName);
            if (tenKhoi == null || Math.Abs(br.Scale) < 1e-9) // block tỉ lệ 0 không có ảnh, không thể chui vào
            {
                break;
            }

            Entity? trong = null;
            foreach (var e in doc.Blocks[tenKhoi].Entities)
            {
                if (e is CadAttributeDef)
                {
                    continue;
                }

                // The chain built so far is passed along, so every hit is tested in the context of
                // all enclosing inserts.
                if (ChamNetThat(doc, e, duong, diem, tol, sau))
                {
                    trong = e; // vật trúng sau cùng được giữ
                }
            }

            // Vật trúng không phải khối dựng được thì dừng tại đây.
            if (trong is not CadBlockReference lon || BEditCommand.ResolveBlockName(doc, lon.BlockName) == null)
            {
                break;
            }

            duong.Add(lon);
            br = lon;
        }

        return duong;
    }

    /// <summary>
    /// A non-insert entity is tested by ChamKhoi.ChamLaTrongChuoi against the full chain. An insert
    /// counts as hit when any non-attribute entity of its block does, tested with the chain
    /// extended by that insert. An unresolvable block, a near-zero scale or depth 8 returns false,
    /// which bounds the recursion even for blocks that contain themselves.
    /// </summary>
    private static bool ChamNetThat(ProjectDocument doc, Entity e, IReadOnlyList<CadBlockReference> chuoi, Vec2 world, double tol, int sau)
    {
        if (e is not CadBlockReference br)
        {
            return ChamKhoi.ChamLaTrongChuoi(e, chuoi, world, tol);
        }

        if (sau >= 8)
        {
            return false;
        }

        var phu = BEditCommand.ResolveBlockName(doc, br.BlockName);
        if (phu == null || Math.Abs(br.Scale) < 1e-9)
        {
            return false;
        }

        // A fresh list per insert keeps sibling branches from seeing each other's chain.
        var sauNua = new List<CadBlockReference>(chuoi) { br };
        return doc.Blocks[phu].Entities.Any(c => c is not CadAttributeDef && ChamNetThat(doc, c, sauNua, world, tol, sau + 1));
    }

    /// <summary>
    /// Đúng một xref hoặc bản chèn đang được chọn sẵn thì lấy nó.
    /// </summary>
    public static Entity? GetPreselectedRefTarget(ProjectDocument doc)
    {
        if (doc.RefEditActive)
        {
            return null;
        }

        // Zero matches, or two or more, return null, and Start then falls back to asking for a
        // pick.
        var picked = doc.SelectedEntities().Where(e => e is CadXref or CadBlockReference).ToList();
        return picked.Count == 1 ? picked[0] : null;
    }

    public static Entity? TryPickRefTarget(Vec2 point, CommandContext ctx, out bool rejected)
    {
        // rejected is true only when a message was already shown; a plain miss leaves it false so
        // the caller prints its own message.
        rejected = false;
        if (ctx.Document.RefEditActive)
        {
            rejected = true;
            ctx.Msg("REFEDIT: already editing a reference.");
            return null;
        }

        var tol = ctx.Camera.Scale * 8;

        var picked = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings);
        if (picked == null)
        {
            return null;
        }

        if (picked is CadXref or CadBlockReference)
        {
            return picked;
        }

        ctx.Msg("REFEDIT: chọn CadXref hoặc CadBlockReference.");
        rejected = true;
        return null;
    }

    /// <summary>
    /// An xref with a path such as "C:\plans\a.dwg" is shown as "a.dwg"; an empty path gives
    /// "(xref)", which Path.GetFileName returns unchanged.
    /// </summary>
    public static string DescribeRefTarget(Entity target) =>
        target switch
        {
            CadBlockReference br => string.IsNullOrEmpty(br.BlockName) ? "(block)" : br.BlockName,
            CadXref x            => Path.GetFileName(string.IsNullOrEmpty(x.Path) ? "(xref)" : x.Path),
            _                    => target.GetType().Name,
        };

    public static bool IsRefEditTarget(Entity target) => target is CadXref or CadBlockReference;

    /// <summary>Mặc định tất cả vật của khối.</summary>
    public static CommandResult EnterRefEdit(CommandContext ctx, Entity target) => EnterRefEdit(ctx, target, null);

    /// <summary>
    /// Mở phiên sửa. <paramref name="cach"/> cho chọn cấp lồng, vật trong khối và thuộc tính;
    /// không có thì sửa cả khối. Khối dựng được thì bày ra sửa ngay trên bản vẽ trong một phiên Undo.
    /// </summary>
    public static CommandResult EnterRefEdit(CommandContext ctx, Entity target, CachMoPhienThamChieu? cach)
    {
        // An active session or an active BEDIT returns Cancelled, but a wrong entity type returns
        // Continue so the user can pick again.
        if (ctx.Document.RefEditActive)
        {
            ctx.Msg("REFEDIT: already editing a reference.");
            return CommandResult.Cancelled;
        }

        if (!IsRefEditTarget(target))
        {
            ctx.Msg("REFEDIT: chọn CadXref hoặc CadBlockReference.");
            return CommandResult.Continue;
        }

        if (ctx.Document.BlockEditActive)
        {
            ctx.Msg("REFEDIT: đang trong phiên BEDIT — BCLOSE trước đã.");
            return CommandResult.Cancelled;
        }

        var duongLong = cach?.DuongLong;
        // Without a chain, the block to edit is the target itself when it is an insert, and null
        // for an xref.
        var khoiDich = duongLong != null && duongLong.Count > 0 ? duongLong[duongLong.Count - 1] : target as CadBlockReference;
        // These flags are set before it is known whether a block can be laid out, so an xref or an
        // unresolved block still leaves RefEditActive true with an empty working set.
        ctx.Document.RefEditTargetId = target.Id;
        ctx.Document.RefEditActive = true;
        ctx.Document.RefEditWorkingSet.Clear();
        ctx.Msg(FormatEnterMessage(khoiDich ?? target));

        if (target is CadBlockReference br && khoiDich != null)
        {
            var blockName = BEditCommand.ResolveBlockName(ctx.Document, khoiDich.BlockName);
            if (blockName != null && ctx.Document.ActiveConstruct != null)
            {
                ctx.Document.ClearSelection();
                var seq = ctx.Undo.BatDauPhien(); // một phiên Undo cho cả phiên sửa
                ctx.Document.PhienSuaThamChieu = PhienSuaThamChieu.Mo(ctx.Document, br, ctx.Document.Blocks[blockName], seq, cach);
                ctx.Document.InvalidateSpatialIndex();
                ctx.Msg("REFEDIT: sửa nét của khối ngay trên bản vẽ; REFCLOSE để lưu (S) hoặc bỏ (D).");
                ctx.Redraw();
                return CommandResult.Completed;
            }
        }

        // Reached for any xref, and for an insert when the block does not resolve or no construct
        // is open.
        if (target is CadXref)
        {
            ctx.Msg("REFEDIT: sửa tại chỗ chưa ghi ngược vào tệp xref — mở chính tệp ấy để sửa.");
        }
        else
        {
            ctx.Msg($"REFEDIT: không có block '{DescribeRefTarget(target)}' để bày ra sửa.");
        }

        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static string FormatEnterMessage(Entity target) =>
        $"REFEDIT: editing {DescribeRefTarget(target)}";
}
