/*
 * Runs an interactive command that sets one parameter value on one or more dynamic block
 * references at once. The command moves through three steps (pick references, choose a parameter,
 * enter a value), held in `_buoc`; OnPoint, OnEnter and OnText each branch on that step. The
 * parameter list always comes from the first selected reference's definition. The parameter name
 * and kind chosen in step two are kept in `_tenThamSo` and `_loai` so NhapGiaTri can parse the
 * value. ApDung then checks every reference again against its own definition and applies all
 * accepted values as a single undo entry.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// THAMSO — đặt giá trị tham số của một bản chèn khối động.
///
/// Luồng
/// -----
///   1. Chọn bản chèn khối động — chọn sẵn rồi vào lệnh, hoặc pick điểm vào
///      từng cái. Nhận NHIỀU cái một lúc.
///   2. Enter = xong tập chọn; tham số lấy theo định nghĩa của bản chèn đầu.
///   3. Gõ tên tham số (không phân biệt hoa thường) => đặt ngay.
///      DS = liệt kê tham số và trạng thái; T (thoát) = huỷ.
///   4. Hiện giá trị đang dùng làm mặc định; nhập giá trị mới.
///   5. Enter = giữ giá trị cũ.
///
/// Bản chèn nào nằm trên lớp khoá hoặc thuộc khối không có tham số đang chọn
/// (cùng kiểu) bị BỎ QUA và báo rõ.
/// </summary>
public sealed class ThamSoKhoiCommand : CadCommandBase
{
    public const string TenLenh = "THAMSO";
    public override string Name => TenLenh;

    /// <summary>
    /// Only moves forward: ChonChen to ChonThamSo (SangBuocChonThamSo), then to NhapGiaTri
    /// (NhanThamSo); Start resets it to ChonChen.
    /// </summary>
    private enum Buoc { ChonChen, ChonThamSo, NhapGiaTri }

    /// <summary>
    /// Selection in pick order with no duplicates; index 0 decides which block definition supplies
    /// the parameter list and the default value shown.
    /// </summary>
    private readonly List<CadBlockReference> _chen = new();
    private Buoc _buoc;
    private string _tenThamSo = "";
    /// <summary>
    /// Kind captured when the parameter was chosen; NhapGiaTri parses by this, and ApDung skips
    /// references whose same-named parameter has a different kind.
    /// </summary>
    private BlockParamKind _loai;

    public override void Start(CommandContext ctx)
    {
        _buoc = Buoc.ChonChen;
        _chen.Clear();
        _tenThamSo = "";
        ctx.Msg("THAMSO — đặt giá trị tham số trên bản chèn khối động.");

        // Preselection includes entities on locked layers, so NhanTapChon can report locked
        // references by layer instead of dropping them silently.
        var san = ctx.Document.SelectedEntitiesIncludingLocked().OfType<CadBlockReference>().ToList();
        if (san.Count > 0)
        {
            NhanTapChon(ctx, san);
            // If every preselected reference was rejected, the command falls back to picking
            // points rather than ending.
            if (_chen.Count > 0)
            {
                SangBuocChonThamSo(ctx);
                return;
            }
        }
        Prompt = "Chọn bản chèn khối động (Enter = xong):";
    }

    // ------------------------------------------------------- chọn bản chèn

    private void NhanTapChon(CommandContext ctx, IReadOnlyList<CadBlockReference> san)
    {
        // Sorts the given references into locked, not dynamic, and accepted, then prints one
        // summary line per rejected group, listing each layer or block name once.
        var khoa = new List<CadBlockReference>();
        var khongDong = new List<CadBlockReference>();
        foreach (var c in san)
        {
            if (ctx.Document.IsOnLockedLayer(c)) { khoa.Add(c); continue; }
            var def = KhoiDongKho.TimDinhNghia(ctx.Document, c.BlockName);
            if (def is null || !def.LaKhoiDong) { khongDong.Add(c); continue; }
            // A reference that appears twice in the input is added only once.
            if (!_chen.Contains(c)) _chen.Add(c);
        }
        if (khoa.Count > 0)
        {
            string lops = string.Join(", ", khoa.Select(b => $"'{KhoiDongKho.TenLop(ctx.Document, b)}'").Distinct());
            ctx.Msg($"{TenLenh}: {khoa.Count} bản chèn nằm trên lớp đang khoá ({lops}) nên không sửa được — mở khoá lớp rồi làm lại.");
        }
        if (khongDong.Count > 0)
            ctx.Msg($"{TenLenh}: {khongDong.Count} bản chèn thuộc khối chưa khai tham số ({string.Join(", ", khongDong.Select(b => $"'{b.BlockName}'").Distinct())}) — bỏ qua.");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Points are ignored once the selection step is over; the parameter and value steps take
        // text or Enter only.
        if (_buoc != Buoc.ChonChen) return CommandResult.Continue;
        // Pick tolerance grows with the camera scale; at a scale of 2.5 it is 20 drawing units.
        double tol = ctx.Camera.Scale * 8.0;
        var vat = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings, false, true, false);
        if (vat is null) { ctx.Msg($"{TenLenh}: chỗ này không có bản chèn nào."); return CommandResult.Continue; }
        // Rejections are checked in order (nothing hit, not a block reference, locked layer,
        // unknown definition, static block, already selected), and each one keeps the command
        // running.
        if (vat is not CadBlockReference bc)
        {
            ctx.Msg($"{TenLenh}: chỉ nhận bản chèn khối, không nhận nét vẽ rời.");
            return CommandResult.Continue;
        }
        if (ctx.Document.IsOnLockedLayer(bc))
        {
            ctx.Msg($"{TenLenh}: bản chèn nằm trên lớp '{KhoiDongKho.TenLop(ctx.Document, bc)}' đang khoá — không sửa được. Mở khoá lớp rồi làm lại.");
            return CommandResult.Continue;
        }
        var def = KhoiDongKho.TimDinhNghia(ctx.Document, bc.BlockName);
        if (def is null)
        {
            ctx.Msg($"{TenLenh}: bản vẽ không có định nghĩa khối '{bc.BlockName}'.");
            return CommandResult.Continue;
        }
        if (!def.LaKhoiDong)
        {
            ctx.Msg($"{TenLenh}: khối '{def.Name}' chưa khai tham số nào — nó vẫn là khối tĩnh.");
            return CommandResult.Continue;
        }
        if (_chen.Contains(bc)) { ctx.Msg($"{TenLenh}: bản chèn này đã có trong tập chọn."); return CommandResult.Continue; }
        _chen.Add(bc);
        ctx.Msg($"{TenLenh}: đã chọn bản chèn khối '{def.Name}' — tất cả {_chen.Count}.");
        return CommandResult.Continue;
    }

    // --------------------------------------------------------------- Enter

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter means something different at each step: finish the selection, take the default
        // parameter, or keep the current value.
        switch (_buoc)
        {
            case Buoc.ChonChen:
                // With an empty selection Enter ends the command, because there is no definition
                // to read parameters from.
                if (_chen.Count == 0) { ctx.Msg($"{TenLenh}: chưa chọn bản chèn khối động nào."); return CommandResult.Cancelled; }
                SangBuocChonThamSo(ctx);
                return CommandResult.Continue;
            case Buoc.ChonThamSo:
                // Enter takes the first parameter, which the prompt shows as the default; if that
                // one is an Alignment parameter, NhanThamSo refuses it and the step stays the
                // same.
                var def = DinhNghiaDan(ctx);
                if (def is null || def.Parameters.Count == 0) return CommandResult.Cancelled;
                // Mặc định là tham số ĐẦU.
                return NhanThamSo(ctx, def.Parameters[0]);
            default:
                ctx.Msg($"{TenLenh}: giữ nguyên giá trị cũ — không đổi gì.");
                return CommandResult.Completed;
        }
    }

    // ---------------------------------------------------------- gõ lệnh nhanh

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string s = text.Trim();
        // Blank or whitespace-only text is ignored, so nothing happens at any step.
        if (s.Length == 0) return CommandResult.Continue;

        return _buoc switch
        {
            Buoc.ChonChen => TuChoiChonBangChu(ctx, s),
            Buoc.ChonThamSo => ChonThamSo(ctx, s),
            _ => NhapGiaTri(ctx, s),
        };
    }

    private CommandResult TuChoiChonBangChu(CommandContext ctx, string s)
    {
        ctx.Msg($"{TenLenh}: \"{s}\" không phải một bản chèn — chỉ điểm vào bản chèn, hoặc Enter khi chọn xong.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Looks up the definition by the first reference's block name on every call, so a definition
    /// changed mid-command is seen, and null is returned when nothing is selected.
    /// </summary>
    private BlockDefinition? DinhNghiaDan(CommandContext ctx)
        => _chen.Count == 0 ? null : KhoiDongKho.TimDinhNghia(ctx.Document, _chen[0].BlockName);

    private void SangBuocChonThamSo(CommandContext ctx)
    {
        var def = DinhNghiaDan(ctx);
        // If the lookup fails, the step stays ChonChen with an empty prompt, so only Enter or
        // another pick can move on.
        if (def is null || def.Parameters.Count == 0)
        {
            ctx.Msg($"{TenLenh}: không tra được tham số của tập chọn.");
            Prompt = "";
            return;
        }
        _buoc = Buoc.ChonThamSo;
        // Parameter names are typed as free text, so numeric-only input is switched off here.
        ExpectsNumericText = false;
        ExpectsFreeText = true;
        Prompt = $"Tham số cần đặt [DS=danh sách/T=thoát] <{def.Parameters[0].Name}>:";
        ctx.Msg($"{TenLenh}: {_chen.Count} bản chèn, khối '{def.Name}' — tham số: {KhoiDongKho.LietKeTenThamSo(def)}.");
    }

    private CommandResult ChonThamSo(CommandContext ctx, string s)
    {
        var def = DinhNghiaDan(ctx);
        if (def is null) return CommandResult.Cancelled;

        // A matching parameter name is checked before the DS and T keywords, so a parameter that
        // is itself named "DS" or "T" gets selected rather than triggering the keyword.
        var p = KhoiDongKho.TimThamSo(def, s);
        if (p is not null) return NhanThamSo(ctx, p);

        // Keywords are compared upper-cased, so "ds", "t" and "thoat" also work.
        switch (s.ToUpperInvariant())
        {
            case "DS":
                ctx.Msg($"{TenLenh}: khối '{def.Name}' —");
                foreach (string dong in KhoiDongKho.LietKe(def)) ctx.Msg($"  {dong}");
                return CommandResult.Continue;
            case "T": case "THOAT":
                ctx.Msg($"{TenLenh}: thoát, không đổi gì.");
                return CommandResult.Completed;
            default:
                ctx.Msg($"{TenLenh}: khối '{def.Name}' không có tham số '{s}'. Đang có: {KhoiDongKho.LietKeTenThamSo(def)}.");
                return CommandResult.Continue;
        }
    }

    private CommandResult NhanThamSo(CommandContext ctx, BlockParameter p)
    {
        // Alignment parameters have no value, so the command stays at the parameter step and
        // another name can be typed.
        if (p.Kind == BlockParamKind.Alignment)
        {
            ctx.Msg($"{TenLenh}: '{p.Name}' là tham số căn chỉnh — không có giá trị để đặt.");
            return CommandResult.Continue;
        }
        _tenThamSo = p.Name;
        _loai = p.Kind;
        _buoc = Buoc.NhapGiaTri;

        // The default shown is the first reference's current value, even when other selected
        // references hold different values.
        string giaTriDung = KhoiDongKho.GiaTriDangDung(_chen[0], p);
        var def = DinhNghiaDan(ctx)!;
        // Each kind sets its own prompt and input-mode flags; the text format described in each
        // prompt is the one the matching branch in NhapGiaTri parses.
        switch (p.Kind)
        {
            case BlockParamKind.Distance:
                ExpectsNumericText = true;
                ExpectsFreeText = false;
                Prompt = $"Giá trị \"{p.Name}\" (mm) <{giaTriDung}>{KhoiDongKho.MoTaChan(p)}:";
                break;
            case BlockParamKind.Flip:
                ExpectsNumericText = false;
                ExpectsFreeText = false;
                // The current flip value is parsed from the default text; if it cannot be read,
                // the default shown is the "not flipped" label.
                Prompt = $"Lật \"{p.Name}\" [C=có/K=không] <{KhoiDongKho.ChuLat(KhoiDongKho.DocLat(giaTriDung, out bool latDung) && latDung)}>:";
                break;
            case BlockParamKind.Rotation:
                ExpectsNumericText = true;
                ExpectsFreeText = false;
                Prompt = $"Góc \"{p.Name}\" (độ, ngược chiều kim đồng hồ) <{giaTriDung}>:";
                break;
            case BlockParamKind.Polar:
                ExpectsNumericText = false;
                ExpectsFreeText = true;
                Prompt = $"Cực \"{p.Name}\" (khoảng cách mm;góc độ, vd 1000;30) <{giaTriDung}>{KhoiDongKho.MoTaChan(p)}:";
                break;
            case BlockParamKind.Point:
                ExpectsNumericText = false;
                ExpectsFreeText = true;
                Prompt = $"Vị trí \"{p.Name}\" (x;y, mm) <{giaTriDung}>:";
                break;
            case BlockParamKind.Xy:
                ExpectsNumericText = false;
                ExpectsFreeText = true;
                Prompt = $"Khoảng cách \"{p.Name}\" (ngang;dọc, mm) <{giaTriDung}>:";
                break;
            case BlockParamKind.Lookup:
                ExpectsNumericText = false;
                ExpectsFreeText = true;
                Prompt = $"Hàng \"{p.Name}\" [{KhoiDongKho.LietKeNhanHang(p)}] <{giaTriDung}>:";
                break;
            default: // Visibility
                ExpectsNumericText = false;
                ExpectsFreeText = true;
                Prompt = $"Trạng thái \"{p.Name}\" [{KhoiDongKho.LietKeTenTrangThai(def)}] <{giaTriDung}>:";
                break;
        }
        return CommandResult.Continue;
    }

    private CommandResult NhapGiaTri(CommandContext ctx, string s)
    {
        // The parameter is looked up again by name instead of being kept as an object, so if it
        // has disappeared from the definition the command cancels.
        var def = DinhNghiaDan(ctx);
        var p = def is null ? null : KhoiDongKho.TimThamSo(def, _tenThamSo);
        if (def is null || p is null)
        {
            ctx.Msg($"{TenLenh}: tham số '{_tenThamSo}' không còn trong khối."); return CommandResult.Cancelled;
        }

        // Every parse or range error prints a message and returns Continue, so the user can type
        // again without choosing the parameter again.
        switch (_loai)
        {
            case BlockParamKind.Distance:
            {
                if (!KhoiDongKho.DocSo(s, out double gt))
                {
                    ctx.Msg($"{TenLenh}: \"{s}\" không phải một con số — nhập bề rộng tính bằng mm.");
                    return CommandResult.Continue;
                }
                if (!KhoiDongKho.TrongChan(p, gt, out string loi))
                {
                    ctx.Msg($"{TenLenh}: {loi}");
                    return CommandResult.Continue;
                }
                return ApDung(ctx, KhoiDongKho.DinhSo(gt));
            }
            case BlockParamKind.Flip:
            {
                if (!KhoiDongKho.DocLat(s, out bool lat))
                {
                    ctx.Msg($"{TenLenh}: \"{s}\" không đọc được — gõ C nếu lật, K nếu không lật.");
                    return CommandResult.Continue;
                }
                return ApDung(ctx, KhoiDongKho.GhiLat(lat));
            }
            case BlockParamKind.Rotation:
            {
                if (!KhoiDongKho.DocSo(s, out double gt))
                {
                    ctx.Msg($"{TenLenh}: \"{s}\" không phải một con số — nhập góc tính bằng độ.");
                    return CommandResult.Continue;
                }
                // Distance is limited through TrongChan, but rotation only has to be finite;
                // infinities or NaN from parsing are turned down here.
                if (!double.IsFinite(gt))
                {
                    ctx.Msg($"{TenLenh}: góc phải là số hữu hạn.");
                    return CommandResult.Continue;
                }
                return ApDung(ctx, KhoiDongKho.DinhSo(gt));
            }
            case BlockParamKind.Polar:
            {
                if (!KhoiDongKho.DocCuc(s, out double mm, out double deg))
                {
                    ctx.Msg($"{TenLenh}: \"{s}\" không đọc được — gõ \"khoảng cách;góc\", ví dụ 1000;30 (mm; độ).");
                    return CommandResult.Continue;
                }
                // Negative distance is folded into the angle: "-500;30" becomes 500 at 210
                // degrees, which is the same point.
                if (mm < 0) { mm = -mm; deg += 180.0; }   // gõ khoảng cách âm = lật sang phía kia
                if (!KhoiDongKho.TrongChanCuc(p, mm, deg, out string loi))
                {
                    ctx.Msg($"{TenLenh}: {loi}");
                    return CommandResult.Continue;
                }
                // ChanCuc returns the pair that is actually stored, after the limit check has
                // passed, and GhiCuc writes that pair as text.
                var (c, d) = KhoiDong.ChanCuc(p, mm, deg);
                return ApDung(ctx, KhoiDongKho.GhiCuc(c, d));
            }
            case BlockParamKind.Point:
            {
                if (!KhoiDong.TryDocDiem(s, out Vec2 diem))
                {
                    ctx.Msg($"{TenLenh}: \"{s}\" không đọc được — gõ \"x;y\", ví dụ 1800;100 (mm).");
                    return CommandResult.Continue;
                }
                return ApDung(ctx, KhoiDongKho.GhiDiem(diem));
            }
            case BlockParamKind.Xy:
            {
                if (!KhoiDong.TryDocDiem(s, out Vec2 diem))
                {
                    ctx.Msg($"{TenLenh}: \"{s}\" không đọc được — gõ \"ngang;dọc\", ví dụ 600;100 (mm).");
                    return CommandResult.Continue;
                }
                // Either component below zero rejects the whole entry; zero is allowed.
                if (diem.X < 0 || diem.Y < 0)
                {
                    ctx.Msg($"{TenLenh}: khoảng cách XY không nhận số âm ({KhoiDongKho.DinhSo(diem.X)};{KhoiDongKho.DinhSo(diem.Y)}).");
                    return CommandResult.Continue;
                }
                return ApDung(ctx, KhoiDongKho.GhiDiem(diem));
            }
            case BlockParamKind.Lookup:
            {
                // The typed text selects the row, and the stored value is that row's label rather
                // than the typed text.
                var hang = KhoiDongKho.TimHang(p, s);
                if (hang is null)
                {
                    ctx.Msg($"{TenLenh}: bảng tra '{p.Name}' không có hàng '{s}'. Đang có: {KhoiDongKho.LietKeNhanHang(p)}.");
                    return CommandResult.Continue;
                }
                // Lưu NHÃN HÀNG, không lưu chỉ số.
                return ApDung(ctx, hang.Label);
            }
            default:
            {
                // The typed text is matched to a visibility state, and the state's own name is
                // stored.
                var st = KhoiDongKho.TimTrangThai(def, s);
                if (st is null)
                {
                    ctx.Msg($"{TenLenh}: khối '{def.Name}' không có trạng thái hiển thị '{s}'. Đang có: {KhoiDongKho.LietKeTenTrangThai(def)}.");
                    return CommandResult.Continue;
                }
                // Lưu TÊN trạng thái.
                return ApDung(ctx, st.Name);
            }
        }
    }

    /// <summary>
    /// Áp một giá trị lên mọi bản chèn trong tập chọn, một bước Undo phủ tất
    /// cả. Bản chèn trên lớp khoá, không có tham số cùng tên và kiểu, hoặc
    /// không nhận được giá trị thì bị bỏ qua và báo rõ.
    /// </summary>
    private CommandResult ApDung(CommandContext ctx, string giaTriMoi)
    {
        // Name and kind are matched again on every reference, because the references may belong to
        // different block definitions that only share the parameter name.
        string ten = _tenThamSo;
        var doi = new List<(CadBlockReference bc, BlockDefinition def, BlockParameter p, string moi)>();
        int boQua = 0;
        foreach (var bc in _chen)
        {
            // The lock is checked again here, because a layer can be locked after the references
            // were selected.
            if (ctx.Document.IsOnLockedLayer(bc))
            {
                ctx.Msg($"{TenLenh}: bỏ qua một bản chèn trên lớp '{KhoiDongKho.TenLop(ctx.Document, bc)}' đang khoá.");
                boQua++;
                continue;
            }
            var def = KhoiDongKho.TimDinhNghia(ctx.Document, bc.BlockName);
            var p = def is null ? null : KhoiDongKho.TimThamSo(def, ten);
            if (p is null || p.Kind != _loai)
            {
                ctx.Msg($"{TenLenh}: khối '{bc.BlockName}' không có tham số '{ten}' cùng kiểu — bỏ qua một bản chèn.");
                boQua++;
                continue;
            }
            // The range check uses each reference's own limits, so a value that passed for the
            // first reference can still be rejected for another.
            if (p.Kind == BlockParamKind.Distance
                && KhoiDongKho.DocSo(giaTriMoi, out double n)
                && !KhoiDongKho.TrongChan(p, n, out string loi))
            {
                ctx.Msg($"{TenLenh}: khối '{bc.BlockName}' — {loi} Bỏ qua bản chèn này.");
                boQua++;
                continue;
            }
            // Each reference's own definition must contain the visibility state; def is non-null
            // here because p was found in it.
            if (p.Kind == BlockParamKind.Visibility
                && KhoiDongKho.TimTrangThai(def!, giaTriMoi) is null)
            {
                ctx.Msg($"{TenLenh}: khối '{bc.BlockName}' không có trạng thái '{giaTriMoi}' — bỏ qua một bản chèn.");
                boQua++;
                continue;
            }
            // The stored distance is passed through ChanKhoangCach for this reference's parameter,
            // so references with different limits can end up with different stored numbers.
            string stored = p.Kind == BlockParamKind.Distance && KhoiDongKho.DocSo(giaTriMoi, out double n2)
                ? KhoiDongKho.DinhSo(KhoiDong.ChanKhoangCach(p, n2))
                : giaTriMoi;
            // The Xy value is normalised by reading it back through XyHienTai from a temporary
            // reference that holds only this parameter.
            if (p.Kind == BlockParamKind.Xy)
                stored = KhoiDongKho.GhiDiem(KhoiDong.XyHienTai(new CadBlockReference
                {
                    BlockName = bc.BlockName,
                    ParameterValues = { [p.Name] = giaTriMoi },
                }, p));
            doi.Add((bc, def!, p, stored));
        }
        // If every reference was skipped, no undo entry is pushed and the command cancels.
        if (doi.Count == 0)
        {
            ctx.Msg($"{TenLenh}: không đặt được giá trị cho bản chèn nào.");
            return CommandResult.Cancelled;
        }

        // ToList forces DatGiaTri to run now on every accepted reference, and keeps what each call
        // returns so undo can restore it; a lazy Select would apply nothing.
        var truoc = doi.Select(m => (m.bc, cu: KhoiDongKho.DatGiaTri(m.def, m.bc, m.p, m.moi))).ToList();
        // Undo restores each reference from its captured result through HoanDatGiaTri, and redo
        // reapplies the same stored values, so a redo gives the same outcome as the first apply.
        ctx.Undo.Push(new LambdaUndo(TenLenh,
            undo: () => { foreach (var (bc, cu) in truoc) KhoiDongKho.HoanDatGiaTri(bc, cu); ctx.Redraw(); },
            redo: () => { foreach (var m in doi) KhoiDongKho.DatGiaTri(m.def, m.bc, m.p, m.moi); ctx.Redraw(); }));

        string dong = boQua > 0 ? $" Bỏ qua {boQua}." : "";
        // If all references ended up with one stored value (for example after limiting), that
        // value is reported; if they differ, the message shows the value as entered.
        var cac = doi.Select(m => m.moi).Distinct().ToList();
        ctx.Msg($"{TenLenh}: '{ten}' = {(cac.Count == 1 ? cac[0] : giaTriMoi)} trên {doi.Count} bản chèn.{dong}");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
