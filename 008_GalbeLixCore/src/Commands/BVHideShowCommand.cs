using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands
{
    /// <summary>BVHIDE / BVSHOW — ẩn / hiện hẳn một số nét trong phiên soạn khối: chọn nét rồi chọn phạm vi (trạng thái hiện hành / mọi trạng thái). Ẩn/hiện là thuộc tính của đúng phiên này — động tham số sau đó
    /// (NkKhung trả phiên cũ) sẽ không lộ lại tấm đã ẩn. Lưu theo tên trạng thái như toàn bộ hệ trạng thái hiện thấy; λ undo gắn với phiên.</summary>
    public sealed class BVHideShowCommand : CadCommandBase
    {
        /// <summary>
        /// The command has two steps: first pick strokes (point clicks or ALL), then pick the
        /// scope; Enter moves from the first step to the second.
        /// </summary>
        enum Buoc { Vat, PhamVi }
        readonly bool _hien;
        Buoc _buoc; BlockDefinition? _def; Document.PhienSoanKhoi? _phien;
        readonly List<Guid> _vat = new();
        public BVHideShowCommand(bool hien) => _hien = hien;
        public override string Name => _hien ? "BVSHOW" : "BVHIDE";

        public override void Start(CommandContext ctx)
        {
            _def = BlockAuthoring.KhoiDangSoan(ctx, Name);
            // With no block being authored, the active command is released so nothing stays
            // waiting for input.
            if (_def is null) { ctx.Commands?.ReleaseActive(); return; }
            // Both a visibility parameter and at least one state are required, because the scope
            // step falls back to VisibilityStates[0].
            if (TrangThaiHienThiChung.ThamSoHienThi(_def) is null || _def.VisibilityStates.Count == 0)
            { ctx.Msg("** Khối chưa có tham số hiển thị. **"); ctx.Commands?.ReleaseActive(); return; }
            _phien = ctx.Document.PhienSoanKhoi;
            _phien?.DongBoVatMoi();                                  // vật mới thêm trong phiên phải xuất hiện để chọn (semantics lịch sử vẫn giữ qua λ trạng thái)
            _buoc = Buoc.Vat;
            Prompt = _hien ? "Chọn vật cần hiện (Enter = xong):" : "Chọn vật cần ẩn (Enter = xong):";
        }

        /// <summary>
        /// Every input handler checks this first, so an authoring session closed mid-command
        /// cancels the command instead of editing a stale definition.
        /// </summary>
        bool SongConKhong(CommandContext ctx)
        {
            if (BlockAuthoring.PhienConSong(ctx, _def!, _phien)) return true;
            ctx.Msg(Name + ": phiên soạn khối đã đóng — lệnh bị huỷ."); return false;
        }

        public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
        {
            if (!SongConKhong(ctx)) return CommandResult.Cancelled;
            if (_buoc != Buoc.Vat) { ctx.Msg(Name + ": bước này không nhận điểm."); return CommandResult.Continue; }
            // The pick tolerance scales with the camera, so it is eight units of the current Scale
            // and stays about the same on screen at any zoom.
            double tol = ctx.Camera.Scale * 8;
            Entity? gan = null;
            foreach (var e in BEditCommand.NetDangSoan(ctx, _def!))
                if (e.HitTest(point, tol)) gan = e;                  // HitTest đủ để chọn tấm nền
            if (gan is null) { ctx.Msg(Name + ": chỗ này không có nét nào của khối."); return CommandResult.Continue; }
            // Clicking the same stroke twice leaves the count unchanged.
            if (!_vat.Contains(gan.Id)) _vat.Add(gan.Id);
            ctx.Msg($"{Name}: đã chọn {_vat.Count} vật.");
            return CommandResult.Continue;
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            if (!SongConKhong(ctx)) return CommandResult.Cancelled;
            if (_buoc == Buoc.Vat)
            {
                // An empty selection ends the command as Completed without recording an undo step.
                if (_vat.Count == 0) { ctx.Msg(Name + ": không chọn vật nào — không đổi gì."); return CommandResult.Completed; }
                _buoc = Buoc.PhamVi;
                ExpectsFreeText = true;
                Prompt = _hien ? "Hiện ở trạng thái hiện hành hay mọi trạng thái [Current/All] <Current>:"
                               : "Ẩn ở trạng thái hiện hành hay mọi trạng thái [Current/All] <Current>:";
                return CommandResult.Continue;
            }
            // Enter at the scope step acts like empty text, which OnText maps to CURRENT, the
            // default shown in the prompt.
            return OnText("", ctx);
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            if (!SongConKhong(ctx)) return CommandResult.Cancelled;
            string t = text.Trim();
            var def = _def!;
            if (_buoc == Buoc.Vat)
            {
                // Chỉ "ALL" (hoặc "T") lấy tất cả — mọi chữ khác không khớp phải báo, không được âm thầm nuốt thành ALL.
                if (!string.Equals(t, "ALL", StringComparison.OrdinalIgnoreCase) && !string.Equals(t, "T", StringComparison.OrdinalIgnoreCase))
                { ctx.Msg(Name + ": bước này chỉ điểm vào vật, gõ ALL để lấy tất cả, hoặc Enter khi xong — không nhận \"" + t + "\"."); return CommandResult.Continue; }
                // ALL replaces any earlier clicks rather than adding to them.
                _vat.Clear(); _vat.AddRange(BEditCommand.NetDangSoan(ctx, def).Select(e => e.Id));
                ctx.Msg($"{Name}: lấy tất cả {_vat.Count} vật."); return CommandResult.Continue;
            }
            string? k = t.Length == 0 ? "CURRENT" : BlockAuthoring.Khop(t, ("C", "CURRENT"), ("A", "ALL"));
            if (k is null) { ctx.Msg("Từ khoá không hợp lệ."); return CommandResult.Continue; }
            // Ẩn/hiện theo TÊN trạng thái (ổn định khi động tham số), áp lên mọi bản sao tên đó như toàn bộ hệ trạng thái hiện thấy.
            var truoc = TrangThaiHienThiChung.Chup(def);
            string? giaTriTruoc = TrangThaiHienThiChung.ThamSoHienThi(def)?.DefaultValue;
            string? tenTruoc = _phien?.TrangThaiHienHanh;
            // Without a session, or with no state being viewed, the first visibility state is used
            // as the current one.
            var hien = _phien?.TrangThaiDangXem() ?? def.VisibilityStates[0];
            // ToList copies the state list so the loop walks a fixed set of states.
            var dich = k == "ALL" ? def.VisibilityStates.ToList() : new List<BlockVisibilityState> { hien };
            foreach (var tt in dich)
            {
                if (_hien) { foreach (var id in _vat) if (!tt.VisibleIds.Contains(id)) tt.VisibleIds.Add(id); }   // hiện = thêm (dedupe)
                else tt.VisibleIds.RemoveAll(_vat.Contains);                                                    // ẩn = bỏ khỏi hiển thị
            }
            TrangThaiHienThiChung.GhiHoanTac(ctx, Name, def, _phien, truoc, giaTriTruoc, tenTruoc);
            // The undo entry is recorded before the change is applied and redrawn.
            TrangThaiHienThiChung.ApVaVe(ctx, _phien);
            ctx.Msg(_hien ? (k == "ALL" ? $"{Name}: {_vat.Count} vật hiện ở mọi trạng thái." : $"{Name}: {_vat.Count} vật hiện ở trạng thái {hien.Name}.")
                          : (k == "ALL" ? $"{Name}: {_vat.Count} vật ẩn ở mọi trạng thái." : $"{Name}: {_vat.Count} vật ẩn ở trạng thái {hien.Name}."));
            return CommandResult.Completed;
        }
    }
}
