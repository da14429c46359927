using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh <c>-BVSTATE</c>: quản lý trạng thái hiển thị của khối đang soạn. <c>New</c> tạo trạng thái
/// mới (ẩn hết, hiện hết hoặc theo trạng thái đang xem), <c>Set</c> chọn trạng thái xem,
/// <c>Delete</c> xoá trạng thái.
/// </summary>
public sealed class BVStateCommand : CadCommandBase
{
    /// <summary>Bước của lệnh.</summary>
    private enum Buoc { TuyChon, TenMoi, KieuHien, TenDat, TenXoa }

    private readonly string _ten;
    private Buoc _buoc;
    private BlockDefinition _def = null!;
    private PhienSoanKhoi? _phien;
    private string _tenMoi = "";

    /// <summary>Dựng lệnh với tên đăng ký — mặc định <c>-BVSTATE</c>.</summary>
    public BVStateCommand(string ten = "-BVSTATE") => _ten = ten;

    /// <inheritdoc />
    public override string Name => _ten;

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        _def = BlockAuthoring.KhoiDangSoan(ctx, Name);
        // KhoiDangSoan is null when no block is being edited; the command releases itself without
        // prompting.
        if (_def == null) { ctx.Commands?.ReleaseActive(); return; }
        if (TrangThaiHienThiChung.ThamSoHienThi(_def) == null || _def.VisibilityStates.Count == 0)
        {
            ctx.Msg("** Khối chưa có tham số hiển thị. **");
            ctx.Commands?.ReleaseActive();
            return;
        }
        _phien = ctx.Document.PhienSoanKhoi;
        // New objects are synced into the session before anything reads or copies the current
        // visibility state.
        _phien?.DongBoVatMoi();
        ctx.Msg("Trạng thái hiển thị hiện hành: " + (_phien?.TrangThaiDangXem()?.Name
                                                     ?? _def.VisibilityStates[0].Name));
        _buoc = Buoc.TuyChon;
        ExpectsFreeText = true;
        Prompt = "Chọn tuỳ chọn [New/Set/Delete] <New>:";
    }

    private bool SongConKhong(CommandContext ctx)
    {
        // Every input re-checks that the editing session and block are still live, because the
        // session may close while the command waits.
        if (BlockAuthoring.PhienConSong(ctx, _def, _phien)) return true;
        ctx.Msg(Name + ": phiên soạn khối đã đóng — lệnh bị huỷ.");
        return false;
    }

    /// <inheritdoc />
    public override CommandResult OnEnter(CommandContext ctx) => OnText("", ctx);

    /// <inheritdoc />
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        ctx.Msg(Name + ": bước này đợi chữ, không nhận điểm.");
        return CommandResult.Continue;
    }

    /// <inheritdoc />
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (!SongConKhong(ctx)) return CommandResult.Cancelled;
        string s = text.Trim();
        var def = _def;

        switch (_buoc)
        {
            case Buoc.TuyChon:
                // Empty input picks the default option; an unmatched keyword falls through to the
                // default branch and asks again.
                string kieu = s.Length == 0 ? "NEW" : BlockAuthoring.Khop(s,
                    ("N", "NEW"), ("S", "SET"), ("D", "DELETE"));
                switch (kieu)
                {
                    case "NEW":
                        _buoc = Buoc.TenMoi;
                        Prompt = "Tên trạng thái hiển thị mới:";
                        return CommandResult.Continue;
                    case "SET":
                        _buoc = Buoc.TenDat;
                        Prompt = "Tên trạng thái đặt làm hiện hành hoặc [?]:";
                        return CommandResult.Continue;
                    case "DELETE":
                        _buoc = Buoc.TenXoa;
                        Prompt = "Tên trạng thái cần xoá (nhiều tên cách nhau dấu phẩy):";
                        return CommandResult.Continue;
                    default:
                        ctx.Msg("Từ khoá không hợp lệ.");
                        return CommandResult.Continue;
                }

            case Buoc.TenMoi:
                if (s.Length == 0) { ctx.Msg("Hãy đặt tên cho trạng thái hiển thị mới."); return CommandResult.Continue; }
                // Names must be unique within the block; the wizard stays on this step until a new
                // name is given.
                if (KhoiDongKho.TimTrangThai(def, s) != null) { ctx.Msg("Trạng thái hiển thị " + s + " đã có."); return CommandResult.Continue; }
                _tenMoi = s;
                _buoc = Buoc.KieuHien;
                Prompt = "Vật hiện trong trạng thái mới [Hide all/Show all/Current visibility] <Current visibility>:";
                return CommandResult.Continue;

            case Buoc.KieuHien:
                string kh = s.Length == 0 ? "CURRENT VISIBILITY" : BlockAuthoring.Khop(s,
                    ("H", "HIDE ALL"), ("S", "SHOW ALL"), ("C", "CURRENT VISIBILITY"));
                if (kh == null) { ctx.Msg("Từ khoá không hợp lệ."); return CommandResult.Continue; }
                return TaoMoi(kh, ctx);

            case Buoc.TenDat:
                // Listing names keeps the prompt open so that a name can still be entered.
                if (s == "?") { foreach (var t in def.VisibilityStates) ctx.Msg(" " + t.Name); return CommandResult.Continue; }
                var dat = KhoiDongKho.TimTrangThai(def, s);
                if (dat == null) { ctx.Msg("Trạng thái hiển thị không hợp lệ."); return CommandResult.Continue; }
                // The snapshot is taken before the session's current state changes, so undo can
                // return to the earlier view.
                var truoc = TrangThaiHienThiChung.Chup(def);
                var macDinhTruoc = TrangThaiHienThiChung.ThamSoHienThi(def)?.DefaultValue;
                var hienHanhTruoc = _phien?.TrangThaiHienHanh;
                if (_phien != null) _phien.TrangThaiHienHanh = dat.Name;
                TrangThaiHienThiChung.GhiHoanTac(ctx, Name, def, _phien, truoc, macDinhTruoc, hienHanhTruoc);
                TrangThaiHienThiChung.ApVaVe(ctx, _phien);
                ctx.Msg(Name + ": trạng thái đang xem: " + dat.Name + ".");
                return CommandResult.Completed;

            case Buoc.TenXoa:
                return Xoa(s, ctx);
        }
        return CommandResult.Continue;
    }

    private CommandResult TaoMoi(string kieu, CommandContext ctx)
    {
        var def = _def;
        var truoc = TrangThaiHienThiChung.Chup(def);
        // Start guarantees a visibility parameter exists, which justifies the null-forgiving
        // operator.
        var macDinhTruoc = TrangThaiHienThiChung.ThamSoHienThi(def)!.DefaultValue;
        var hienHanhTruoc = _phien?.TrangThaiHienHanh;
        // SHOW ALL and the no-session fallback both use the ids of every object being edited at
        // the moment the state is created.
        var tatCa = BEditCommand.NetDangSoan(ctx, def).Select(e => e.Id).ToList();

        var moi = new BlockVisibilityState
        {
            Name = _tenMoi,
            // HIDE ALL bắt đầu rỗng; SHOW ALL lấy mọi vật đang soạn; mặc định chép trạng thái đang xem.
            VisibleIds = kieu switch
            {
                "HIDE ALL" => [],
                "SHOW ALL" => tatCa,
                _ => (_phien?.TrangThaiDangXem()?.VisibleIds ?? tatCa).ToList()
            }
        };
        def.VisibilityStates.Add(moi);
        // Trạng thái mới thành trạng thái đang xem.
        if (_phien != null) _phien.TrangThaiHienHanh = moi.Name;

        TrangThaiHienThiChung.GhiHoanTac(ctx, Name, def, _phien, truoc, macDinhTruoc, hienHanhTruoc);
        TrangThaiHienThiChung.ApVaVe(ctx, _phien);
        ctx.Msg($"{Name}: đã tạo trạng thái '{moi.Name}' — {moi.VisibleIds.Count} vật hiện; đang xem trạng thái này.");
        return CommandResult.Completed;
    }

    private CommandResult Xoa(string s, CommandContext ctx)
    {
        var def = _def;
        // Empty and blank pieces are dropped, so "A,,B " resolves to A and B.
        var tenXoa = s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var cac = new List<BlockVisibilityState>();
        foreach (var t in tenXoa)
        {
            var ts = KhoiDongKho.TimTrangThai(def, t);
            // One unknown name rejects the whole list before anything is removed.
            if (ts == null) { ctx.Msg("Trạng thái hiển thị không hợp lệ."); return CommandResult.Continue; }
            // Repeated names count once, so the last-state check below compares distinct states.
            if (!cac.Contains(ts)) cac.Add(ts);
        }
        if (cac.Count == 0) { ctx.Msg("Trạng thái hiển thị không hợp lệ."); return CommandResult.Continue; }
        // Deleting every remaining state is refused; at least one state must stay.
        if (cac.Count >= def.VisibilityStates.Count)
        {
            // Khối phải còn ít nhất một trạng thái hiển thị.
            ctx.Msg(Name + ": không xoá được trạng thái cuối cùng — khối phải còn ít nhất một trạng thái hiển thị.");
            return CommandResult.Continue;
        }
        var truoc = TrangThaiHienThiChung.Chup(def);
        var param = TrangThaiHienThiChung.ThamSoHienThi(def)!;
        var macDinhTruoc = param.DefaultValue;
        var hienHanhTruoc = _phien?.TrangThaiHienHanh;
        foreach (var ts in cac) def.VisibilityStates.Remove(ts);
        // If the default state was deleted, the default moves to the first remaining state, which
        // exists because of the check above.
        if (KhoiDongKho.TimTrangThai(def, param.DefaultValue) == null)
            param.DefaultValue = def.VisibilityStates[0].Name;
        // A session viewing a deleted state switches to the new default; a null current state is
        // left as it is.
        if (_phien != null && _phien.TrangThaiHienHanh != null
            && KhoiDongKho.TimTrangThai(def, _phien.TrangThaiHienHanh) == null)
            _phien.TrangThaiHienHanh = param.DefaultValue;
        TrangThaiHienThiChung.GhiHoanTac(ctx, Name, def, _phien, truoc, macDinhTruoc, hienHanhTruoc);
        TrangThaiHienThiChung.ApVaVe(ctx, _phien);
        ctx.Msg(Name + ": đã xoá " + string.Join(", ", cac.Select(x => x.Name)) + ".");
        return CommandResult.Completed;
    }
}

/// <summary>
/// Phần dùng chung cho các lệnh trạng thái hiển thị khối: tìm tham số hiển thị, chụp danh sách
/// trạng thái, ghi hoàn tác và vẽ lại theo <c>BVMODE</c>.
/// </summary>
internal static class TrangThaiHienThiChung
{
    /// <summary>Trả lời khi khối chưa có tham số hiển thị.</summary>
    public const string ChuaCoThamSo = "** Khối chưa có tham số hiển thị. **";

    /// <summary>Tham số hiển thị của khối, hoặc null nếu chưa có.</summary>
    public static BlockParameter? ThamSoHienThi(BlockDefinition def)
        => def.Parameters.FirstOrDefault(p => p.Kind == BlockParamKind.Visibility);

    /// <summary>
    /// Đưa <see cref="PhienSoanKhoi.HienVatAn"/> theo <c>BVMODE</c> đang đặt, áp hiển thị cho phiên
    /// rồi vẽ lại.
    /// </summary>
    public static void ApVaVe(CommandContext ctx, PhienSoanKhoi? phien)
    {
        // The session follows the saved BVMODE on each apply; an invalid stored value counts as 0.
        if (phien != null) phien.HienVatAn = BvmodeCommand.ResolveCount(ctx.Settings) == 1;
        phien?.ApHienThi();
        ctx.Redraw();
    }

    /// <summary>Sao chép sâu danh sách trạng thái — chụp để hoàn tác khôi phục đúng.</summary>
    public static List<BlockVisibilityState> Chup(BlockDefinition def)
        => def.VisibilityStates.Select(s => new BlockVisibilityState
        {
            Name = s.Name,
            VisibleIds = [.. s.VisibleIds]
        }).ToList();

    /// <summary>
    /// Ghi một bước hoàn tác: khôi phục danh sách trạng thái, giá trị mặc định của tham số và
    /// trạng thái hiện hành của phiên như trước hoặc sau thay đổi.
    /// </summary>
    public static void GhiHoanTac(CommandContext ctx, string lenh, BlockDefinition def, PhienSoanKhoi? phien,
                                  List<BlockVisibilityState> truoc, string? macDinhTruoc, string? hienHanhTruoc)
    {
        // The after-snapshot is taken here, so callers must finish changing the definition and
        // session before calling.
        var sau = Chup(def);
        var macDinhSau = ThamSoHienThi(def)?.DefaultValue;
        var hienHanhSau = phien?.TrangThaiHienHanh;
        ctx.Undo.Push(new LambdaUndo(lenh,
            () => Ap(truoc, macDinhTruoc, hienHanhTruoc),
            () => Ap(sau, macDinhSau, hienHanhSau)));

        // Hoàn tác cũng áp lại hiển thị của phiên theo trạng thái vừa khôi phục.
        void Ap(List<BlockVisibilityState> ds, string? macDinh, string? hienHanh)
        {
            // Each apply rebuilds fresh copies, so later edits never alter the stored snapshots
            // and undo or redo can run repeatedly.
            def.VisibilityStates = [.. ds.Select(s => new BlockVisibilityState
            {
                Name = s.Name,
                VisibleIds = [.. s.VisibleIds]
            })];
            var tham = ThamSoHienThi(def);
            // A null default, meaning there was no parameter when the snapshot was taken, leaves
            // the current default as it is.
            if (tham != null && macDinh != null) tham.DefaultValue = macDinh;
            if (phien != null)
            {
                phien.TrangThaiHienHanh = hienHanh;
                phien.ApHienThi();
            }
        }
    }
}
