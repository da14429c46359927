using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands
{
    /// <summary>Một lần khai bảng tra (hỏi hàng → hỏi giá trị từng đầu vào) — dùng cho BLOOKUPTABLE. Phần hỏi-đáp thuần: không bắt đầu / kết thúc lệnh,
    /// chỉ gọi <see cref="OnText"/> nhiều lần và gán Prompt. Đổi bảng tra = một λ undo. Đầu vào suy từ khoá của các hàng có sẵn; chưa có thì lệnh tự hỏi tên tham số đầu vào rồi mới vào hàng.</summary>
    internal sealed class KhaiBangTra
    {
        /// <summary>
        /// The order is DauVao (input parameters, asked only when no existing row names any), then
        /// Hang, a menu that loops until Enter; GiaTri, Xoa and TraNguoc each return to Hang.
        /// </summary>
        enum Buoc { DauVao, Hang, GiaTri, Xoa, TraNguoc }
        readonly string _lenh;
        readonly BlockDefinition _def;
        readonly BlockParameter _p;
        readonly List<BlockLookupRow> _hang;
        Buoc _buoc;
        readonly List<BlockParameter> _dauVao = new();
        int _viTri;                  // giá trị hiện hỏi đến
        string _nhan = "";
        Dictionary<string, string> _giaTri = new(StringComparer.OrdinalIgnoreCase);
        bool _traNguoc;

        public string Prompt { get; private set; } = "";
        public BlockParameter ThamSo => _p;

        KhaiBangTra(string lenh, BlockDefinition def, BlockParameter p)
        {
            _lenh = lenh; _def = def; _p = p;
            // Rows are cloned so edits stay off the parameter until Chot; if the command is
            // cancelled, the parameter is left untouched.
            _hang = (p.LookupRows ?? new()).Select(h => h.Clone()).ToList();
            _traNguoc = p.ReverseLookup;
        }

        /// <summary>Bắt đầu khai bảng của <paramref name="p"/>. Trả null kèm thông báo nếu không làm được (không có đầu vào dùng được).</summary>
        public static KhaiBangTra? Mo(string lenh, BlockDefinition def, BlockParameter p, CommandContext ctx)
        {
            var bang = new KhaiBangTra(lenh, def, p);
            // Đầu vào = các tham số có tên xuất hiện trong khoá giá trị của các hàng có sẵn.
            foreach (var ts in def.Parameters)
                if (bang._hang.Any(h => h.Values is not null && h.Values.Keys.Any(x => KhoiDongKho.TenGiong(x, ts.Name)))) bang._dauVao.Add(ts);
            if (bang._dauVao.Count > 0)                                  // đã có đầu vào từ các hàng cũ → khai hàng luôn
            {
                ctx.Msg($"{lenh}: bảng tra '{p.Name}' — đầu vào {string.Join(", ", bang._dauVao.Select(x => x.Name))}; {bang._hang.Count} hàng.");
                bang.VeHang();
                return bang;
            }
            var nguon = UngVien(def).ToList();
            if (nguon.Count == 0)
            { ctx.Msg(lenh + ": khối chưa có tham số nào để bảng tra '" + p.Name + "' đặt giá trị — khai tham số khoảng cách/lật/… trước."); return null; }
            bang._buoc = Buoc.DauVao;
            bang.Prompt = "Tham số đầu vào của bảng tra, cách nhau dấu phẩy [" + string.Join("/", nguon.Select(x => x.Name)) + "]:";
            return bang;
        }

        /// <summary>
        /// Lookup and Alignment parameters cannot be inputs; this rule is checked again when names
        /// are typed in.
        /// </summary>
        static IEnumerable<BlockParameter> UngVien(BlockDefinition def) => def.Parameters.Where(x => x.Kind is not BlockParamKind.Lookup and not BlockParamKind.Alignment);

        void VeHang() { _buoc = Buoc.Hang; Prompt = $"Bảng tra '{_p.Name}' có {_hang.Count} hàng. Nhãn hàng mới (hoặc nhãn có sẵn để sửa) hoặc [Delete/List/Reverse] (Enter = xong):"; }

        void VeGiaTri(CommandContext ctx)
        {
            var td = _dauVao[_viTri];
            // Giá trị mặc định = giá trị hiện có ở hàng đang sửa (cùng nhãn), nếu không lấy mặc định của tham số
            var hangCu = _hang.FirstOrDefault(h => string.Equals(h.Label, _nhan, StringComparison.OrdinalIgnoreCase));
            // For an existing row the prompt shows that row's stored value; for a new label it
            // shows the parameter's default.
            string mac = hangCu is not null && hangCu.Values.TryGetValue(td.Name, out var v) ? v : td.DefaultValue;
            Prompt = $"Giá trị của '{td.Name}' ({KhoiDongKho.TenLoai(td.Kind)}) ở hàng '{_nhan}' <{mac}>:";
        }

        public CommandResult OnText(string s, CommandContext ctx)
        {
            switch (_buoc)
            {
                case Buoc.DauVao:
                {
                    var ds = new List<BlockParameter>();
                    foreach (var ten in s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        var ts = KhoiDongKho.TimThamSo(_def, ten);
                        // One bad name rejects the whole line; no names are added until every
                        // entry passes.
                        if (ts is null || !UngVien(_def).Contains(ts)) { ctx.Msg($"{_lenh}: '{ten}' không phải tham số dùng được làm đầu vào. Đang có: {string.Join(", ", UngVien(_def).Select(x => x.Name))}."); return CommandResult.Continue; }
                        if (!ds.Contains(ts)) ds.Add(ts);                         // dedupe: "L, L" không tạo hai cột trùng
                    }
                    // Input such as ",," splits into nothing and is refused.
                    if (ds.Count == 0) { ctx.Msg(_lenh + ": gõ ít nhất một tên tham số."); return CommandResult.Continue; }
                    _dauVao.AddRange(ds);
                    VeHang();
                    return CommandResult.Continue;
                }
                case Buoc.Hang:
                {
                    if (s.Length == 0) return Chot(ctx);
                    string? lenh = BlockAuthoring.Khop(s, ("D", "DELETE"), ("L", "LIST"), ("R", "REVERSE"));
                    bool coHang = _hang.Any(h => string.Equals(h.Label, s, StringComparison.OrdinalIgnoreCase));
                    // A typed word counts as a keyword only when no row already has that label, so
                    // a row named "L" or "Delete" can still be edited.
                    if (!coHang && lenh == "DELETE") { _buoc = Buoc.Xoa; Prompt = "Nhãn hàng cần xoá [" + KhoiDongKho.LietKeNhanHang(new BlockParameter { LookupRows = _hang }) + "]:"; return CommandResult.Continue; }
                    if (!coHang && lenh == "REVERSE") { _buoc = Buoc.TraNguoc; Prompt = "Cho phép tra ngược [Yes/No] <" + (_traNguoc ? "Yes" : "No") + ">:"; return CommandResult.Continue; }
                    if (!coHang && lenh == "LIST")
                    {
                        if (_hang.Count == 0) ctx.Msg(_lenh + ": bảng tra chưa có hàng nào.");
                        foreach (var h in _hang) ctx.Msg("  " + h.Label + ": " + string.Join(", ", _dauVao.Select(p => p.Name + "=" + (h.Values.TryGetValue(p.Name, out var vv) ? vv : "?"))));
                        return CommandResult.Continue;
                    }
                    // (tuỳ chỉnh) là nhãn đặc biệt gán cho trạng thái chỉnh tay — không cho lấy làm nhãn khai
                    if (string.Equals(s, "(tuỳ chỉnh)", StringComparison.OrdinalIgnoreCase))
                    { ctx.Msg($"{_lenh}: nhãn (tuỳ chỉnh) dành riêng cho trạng thái chỉnh tay — đặt nhãn khác."); return CommandResult.Continue; }
                    _nhan = s;
                    _viTri = 0;
                    // Values start from an empty map rather than the old row, so inputs missing
                    // from the old row end up filled in after all are answered.
                    _giaTri = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    _buoc = Buoc.GiaTri;
                    VeGiaTri(ctx);
                    return CommandResult.Continue;
                }
                case Buoc.GiaTri:
                {
                    var td = _dauVao[_viTri];
                    string giaTri;
                    if (s.Length == 0)
                    {
                        var hang = _hang.FirstOrDefault(h => string.Equals(h.Label, _nhan, StringComparison.OrdinalIgnoreCase));
                        // Enter keeps the value the row already has, or else the parameter's
                        // default, and that value is not validated again.
                        giaTri = hang is not null && hang.Values.TryGetValue(td.Name, out var v) ? v : td.DefaultValue;
                    }
                    else if (!BEditCommand.TryGiaTriBangTra(_def, td, s, out giaTri, out string loi)) { ctx.Msg($"{_lenh}: {loi}"); return CommandResult.Continue; }
                    _giaTri[td.Name] = giaTri;
                    _viTri++;
                    if (_viTri < _dauVao.Count) { VeGiaTri(ctx); return CommandResult.Continue; }
                    var da = _hang.FirstOrDefault(h => string.Equals(h.Label, _nhan, StringComparison.OrdinalIgnoreCase));
                    // A new label adds a row; an existing label replaces that row's values in
                    // place and keeps its original spelling.
                    if (da is null) { _hang.Add(new BlockLookupRow { Label = _nhan, Values = _giaTri }); ctx.Msg($"{_lenh}: đã thêm hàng '{_nhan}'."); }
                    else { da.Values = _giaTri; ctx.Msg($"{_lenh}: đã sửa hàng '{da.Label}'."); }
                    VeHang();
                    return CommandResult.Continue;
                }
                case Buoc.TraNguoc:
                {
                    string? k = s.Length == 0 ? (_traNguoc ? "YES" : "NO") : BlockAuthoring.Khop(s, ("Y", "YES"), ("N", "NO"));
                    if (k is null) { ctx.Msg(_lenh + ": tuỳ chọn Yes hoặc No."); return CommandResult.Continue; }
                    _traNguoc = k == "YES";
                    ctx.Msg(_lenh + ": bảng tra '" + _p.Name + "' " + (_traNguoc ? "cho phép tra ngược." : "không tra ngược."));
                    VeHang();
                    return CommandResult.Continue;
                }
                case Buoc.Xoa:
                {
                    var hang = _hang.FirstOrDefault(h => string.Equals(h.Label, s, StringComparison.OrdinalIgnoreCase));
                    // Whether or not a row is deleted, the flow returns to the row menu.
                    if (hang is null) ctx.Msg($"{_lenh}: bảng tra không có hàng '{s}'.");
                    else { _hang.Remove(hang); ctx.Msg($"{_lenh}: đã xoá hàng '{hang.Label}'."); }
                    VeHang();
                    return CommandResult.Continue;
                }
                default:
                    return CommandResult.Continue;
            }
        }

        CommandResult Chot(CommandContext ctx)
        {
            var p = _p;
            var hangCu = p.LookupRows; string macCu = p.DefaultValue;
            // A second clone is made so the working list and the committed list do not share row
            // objects; redo reapplies this same list.
            var hangMoi = _hang.Select(h => h.Clone()).ToList();
            // Mặc định = hàng khai thêm KHỚP giá trị mặc định của các đầu vào (mỗi tham số đúng giá trị mặc định đã khai) — không phải hàng đầu tiên.
            // Khớp số học hoặc chuỗi giống nhau; không hàng nào khớp thì mặc định là giá trị tuỳ chỉnh.
            string macMoi = hangMoi.Count == 0 ? "" : hangMoi.FirstOrDefault(TrungMacDinh)?.Label ?? "(tuỳ chỉnh)";
            bool traCu = p.ReverseLookup, traMoi = _traNguoc;
            p.LookupRows = hangMoi; p.DefaultValue = macMoi; p.ReverseLookup = traMoi;
            // The old and new rows, default and reverse flag are captured once, so undo and redo
            // simply swap whole values.
            ctx.Undo.Push(new LambdaUndo(_lenh, () => { p.LookupRows = hangCu; p.DefaultValue = macCu; p.ReverseLookup = traCu; }, () => { p.LookupRows = hangMoi; p.DefaultValue = macMoi; p.ReverseLookup = traMoi; }));
            ctx.Redraw();
            ctx.Msg($"{_lenh}: bảng tra '{p.Name}' — {hangMoi.Count} hàng ({KhoiDongKho.LietKeNhanHang(p)}), mặc định {(macMoi.Length == 0 ? "(trống)" : macMoi)}.");
            return CommandResult.Completed;
        }

        /// <summary>Hàng có đúng giá trị đầu vào như giá trị mặc định đã khai của các tham số đầu vào (so số học nếu cả hai đúng số; ngược lại so chuỗi trùng).</summary>
        bool TrungMacDinh(BlockLookupRow h)
        {
            // A row with no values never counts as the default, so it cannot win by having nothing
            // to compare.
            if (h.Values is null || h.Values.Count == 0) return false;
            foreach (var kv in h.Values)
            {
                var ts = KhoiDongKho.TimThamSo(_def, kv.Key);
                if (ts is null) return false;                                 // hàng tham chiếu tham số không còn — không coi là mặc định
                string so = (kv.Value ?? "").Trim(), macDinh = (ts.DefaultValue ?? "").Trim();
                // Numbers are compared with a tolerance of 1e-6; if either side is not numeric,
                // the comparison is by text, ignoring case.
                if (KhoiDongKho.DocSo(so, out double a) && KhoiDongKho.DocSo(macDinh, out double b))
                { if (Math.Abs(a - b) > 1e-6) return false; }                 // số học
                else if (!string.Equals(so, macDinh, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }
    }

    /// <summary>BLOOKUPTABLE: khai <em>bảng tra</em> của một tham số kiểu looKup — mỗi hàng (nhãn) là một tổ giá trị cho các tham số đầu vào (VD hàng "300" có L=600 H=900 rộng=300).
    /// Bảng tra là thuộc tính của registry BlockParameter (undo = λ swap LookupRows).</summary>
    public sealed class BLookupTableCommand : CadCommandBase
    {
        BlockDefinition? _def;
        Document.PhienSoanKhoi? _phien;
        List<BlockParameter> _ungVien = new();
        KhaiBangTra? _bang;
        public override string Name => "BLOOKUPTABLE";

        public override void Start(CommandContext ctx)
        {
            _def = BlockAuthoring.KhoiDangSoan(ctx, Name);
            if (_def is null) { ctx.Commands?.ReleaseActive(); return; }
            _phien = ctx.Document.PhienSoanKhoi;
            _ungVien = _def.Parameters.Where(p => p.Kind == BlockParamKind.Lookup).ToList();
            if (_ungVien.Count == 0) { ctx.Msg(Name + ": khối chưa có tham số bảng tra — khai bằng BPARAMETER, kiểu looKup, trước."); ctx.Commands?.ReleaseActive(); return; }
            ExpectsFreeText = true;
            // With only one lookup parameter the choice prompt is skipped.
            if (_ungVien.Count == 1) { Mo(_ungVien[0], ctx); return; }
            Prompt = $"Tham số bảng tra [{string.Join("/", _ungVien.Select(p => p.Name))}] <{_ungVien[0].Name}>:";
        }

        void Mo(BlockParameter p, CommandContext ctx)
        {
            _bang = KhaiBangTra.Mo(Name, _def!, p, ctx);
            if (_bang is null) { ctx.Commands?.ReleaseActive(); return; }   // KhaiBangTra đã báo lý do
            Prompt = _bang.Prompt;
        }

        public override CommandResult OnEnter(CommandContext ctx) => OnText("", ctx);
        // Bước này chỉ đợi chữ — điểm chuột thì báo lại, không bỏ qua lặng lẽ.
        public override CommandResult OnPoint(Geometry.Vec2 point, CommandContext ctx)
        { ctx.Msg(Name + ": bước này đợi chữ, không nhận điểm."); return CommandResult.Continue; }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            if (!BlockAuthoring.PhienConSong(ctx, _def!, _phien))
            { ctx.Msg(Name + ": phiên soạn khối đã đóng — lệnh bị huỷ, chưa ghi gì."); return CommandResult.Cancelled; }
            string s = text.Trim();
            if (_bang is null)
            {
                // Enter picks the first lookup parameter, matching the default shown in the
                // prompt.
                var ts = s.Length == 0 ? _ungVien[0] : _ungVien.FirstOrDefault(x => KhoiDongKho.TenGiong(x.Name, s));
                if (ts is null) { ctx.Msg(Name + ": không có tham số bảng tra '" + s + "'."); return CommandResult.Continue; }
                Mo(ts, ctx);
                // If the table could not be opened, the command ends as Completed after the reason
                // has already been shown.
                return _bang is null ? CommandResult.Completed : CommandResult.Continue;
            }
            // Tham số của bảng đang khai bị hoàn tác giữa chừng → tiếp tục sẽ ghi bảng mồ côi — huỷ lệnh thay vì ghi.
            if (!_def!.Parameters.Contains(_bang.ThamSo))
            { ctx.Msg(Name + ": tham số '" + _bang.ThamSo.Name + "' không còn trong khối (đã hoàn tác) — lệnh bị huỷ."); return CommandResult.Cancelled; }
            var ket = _bang.OnText(s, ctx);
            Prompt = _bang.Prompt;
            return ket;
        }
    }
}
