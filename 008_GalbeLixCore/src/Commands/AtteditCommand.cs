/*
 * Edits attributes of inserted blocks from the command line, as a step machine: `_buoc` records
 * what input is awaited next, and OnText, OnEnter and OnPoint each branch on it. The user first
 * chooses per-item or bulk mode, then gives three wildcard filters (block name, tag, value) and
 * picks objects. Pressing Enter turns the selection into a list of (insert, attribute definition)
 * pairs. In per-item mode each pair gets a menu for value, position, height, angle, layer or
 * colour; in bulk mode a single find-and-replace runs over every pair. Edits go into one undo
 * group that opens at the first change and closes when the run finishes or is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>-ATTEDIT</c> — sửa thuộc tính của block <b>đã chèn</b>, ngay trên bản vẽ, câm lặng.
/// </summary>
public sealed class AtteditCommand : CadCommandBase
{
    public override string Name => "-ATTEDIT";
    public override bool ChonQuaImpliedSelect => true;

    /// <summary>
    /// The default answer is N, so Enter or empty text at the menu moves on to the next attribute.
    /// </summary>
    private const string NhacMenu = "Tuỳ chọn [V=giá trị/P=vị trí/H=cao chữ/A=góc/S=kiểu chữ/L=lớp/C=màu/N=tiếp] <N>:";

    /// <summary>
    /// Each value names what the next piece of input is waited for; the three handlers branch on
    /// it.
    /// </summary>
    private enum Buoc
    {
        HoiTungCai,
        HoiChiDangHien,
        LocKhoi,
        LocThe,
        LocGiaTri,
        Chon,
        Menu,
        KieuSuaGiaTri,
        GiaTriMoi,
        ChuoiCanDoi,
        ChuoiThayVao,
        ViTri,
        CaoChu,
        Goc,
        Lop,
        Mau,
        HangLoatCanDoi,
        HangLoatThayVao
    }

    /// <summary>
    /// The current step; every prompt change sets it together with Prompt.
    /// </summary>
    private Buoc _buoc;
    /// <summary>
    /// True gives the per-attribute menu; false sends the run to the bulk replace after selection.
    /// </summary>
    private bool _tungCai = true;
    /// <summary>
    /// Wildcard patterns, set to "*" when the answer is empty or Enter, and turned into predicates
    /// by MauTen.TaoBoLoc only when the selection is closed.
    /// </summary>
    private string _mauKhoi = "*";
    private string _mauThe = "*";
    private string _mauGiaTri = "*";
    /// <summary>
    /// First corner of a pending selection box, or null when no box has been started.
    /// </summary>
    private Vec2? _boxStart;

    /// <summary>
    /// One entry per matching tag, so one insert appears once for each of its matching attributes;
    /// `_i` indexes this list in per-item mode.
    /// </summary>
    private readonly List<(CadBlockReference Br, CadAttributeDef Def)> _ds = new();
    private int _i;
    /// <summary>
    /// The search text, kept between the "change" prompt and the "replace with" prompt of both the
    /// per-item and the bulk replace.
    /// </summary>
    private string _chuoiCanDoi = "";

    /// <summary>Nhóm undo đang mở cho lượt gọi này.</summary>
    private bool _nhomMo;

    /// <summary>
    /// Resets every field and input flag to its starting value, so nothing from an earlier run
    /// carries over.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _buoc = Buoc.HoiTungCai;
        _tungCai = true;
        _mauKhoi = _mauThe = _mauGiaTri = "*";
        _boxStart = null;
        _ds.Clear();
        _i = 0;
        _nhomMo = false;
        _chuoiCanDoi = "";
        ExpectsFreeText = false;
        ExpectsNumericText = false;
        RubberBandFrom = null;
        Prompt = "Sửa từng thuộc tính? [Y=có/N=không] <Y>:";
        ctx.Msg("-ATTEDIT — sửa thuộc tính trên bản chèn.");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // The raw text is kept for attribute values and search strings, where spaces matter; the
        // trimmed copy is used for keywords, filters and numbers.
        string t = text ?? "";
        string v = t.Trim();

        switch (_buoc)
        {
            case Buoc.HoiTungCai:
                switch (v.ToUpperInvariant())
                {
                    // Empty text counts as the default Y, the same as Enter.
                    case "" or "Y" or "YES":
                        _tungCai = true;
                        return HoiLocKhoi();
                    case "N" or "NO":
                        _tungCai = false;
                        _buoc = Buoc.HoiChiDangHien;
                        Prompt = "Chỉ sửa thuộc tính đang hiện trên màn hình? [Y=có/N=không] <Y>:";
                        return CommandResult.Continue;
                    default:
                        ctx.Msg("-ATTEDIT: trả lời Y hoặc N.");
                        return CommandResult.Continue;
                }

            case Buoc.HoiChiDangHien:
                // The answer is only checked: Y and N both lead to the same filter prompts, and no
                // flag is stored.
                if (v.ToUpperInvariant() is not ("" or "Y" or "YES" or "N" or "NO"))
                {
                    ctx.Msg("-ATTEDIT: trả lời Y hoặc N.");
                    return CommandResult.Continue;
                }
                return HoiLocKhoi();

            case Buoc.LocKhoi:
                // An empty filter means "*", matching everything.
                _mauKhoi = v.Length == 0 ? "*" : v;
                return HoiLocThe();

            case Buoc.LocThe:
                _mauThe = v.Length == 0 ? "*" : v;
                return HoiLocGiaTri();

            case Buoc.LocGiaTri:
                _mauGiaTri = v.Length == 0 ? "*" : v;
                return HoiChon();

            case Buoc.Chon:
                // Văn bản trong lúc đợi chọn: bỏ qua, không hỏi lại.
                ctx.Msg("-ATTEDIT: bấm vào bản chèn, gõ ALL / L / P, hoặc Enter khi chọn xong.");
                return CommandResult.Continue;

            case Buoc.Menu:
                return MenuChon(v, ctx);

            case Buoc.KieuSuaGiaTri:
                switch (v.ToUpperInvariant())
                {
                    case "" or "R" or "REPLACE":
                        return HoiGiaTriMoi();
                    case "C" or "CHANGE":
                        _buoc = Buoc.ChuoiCanDoi;
                        ExpectsFreeText = true;
                        Prompt = "Chuỗi cần đổi:";
                        return CommandResult.Continue;
                    default:
                        ctx.Msg("-ATTEDIT: C (đổi một phần) hoặc R (thay cả).");
                        return CommandResult.Continue;
                }

            case Buoc.GiaTriMoi:
                return DatGiaTri(t, ctx);               // giữ khoảng trắng — đó là giá trị

            case Buoc.ChuoiCanDoi:
                // The search text is stored untrimmed, so leading or trailing spaces take part in
                // the match.
                _chuoiCanDoi = t;
                _buoc = Buoc.ChuoiThayVao;
                ExpectsFreeText = true;
                Prompt = "Chuỗi thay vào:";
                return CommandResult.Continue;

            case Buoc.ChuoiThayVao:
                return DoiMotPhan(t, ctx);

            case Buoc.ViTri:
                // Văn bản lúc đợi điểm: không hỏi lại.
                ctx.Msg("-ATTEDIT: chỉ một điểm cho vị trí mới.");
                return CommandResult.Continue;

            case Buoc.CaoChu:
                // Anything that fails TryParsePositive or is not finite leaves the step at CaoChu,
                // so the user can retype.
                if (!NumberInput.TryParsePositive(v, out double cao) || !double.IsFinite(cao))
                {
                    ctx.Msg("-ATTEDIT: cao chữ phải là số dương.");
                    return CommandResult.Continue;
                }
                // The lambda captures the parsed height; DatGhiDe writes it only into this
                // insert's override for the tag.
                return DatGhiDe(ctx, gd => gd.Height = cao, "cao chữ " + So(cao));

            case Buoc.Goc:
                if (!NumberInput.TryParse(v, out double goc) || !double.IsFinite(goc))
                {
                    ctx.Msg("-ATTEDIT: góc phải là số (độ).");
                    return CommandResult.Continue;
                }
                // Any finite number of degrees is stored as typed, with no wrapping into a range.
                return DatGhiDe(ctx, gd => gd.RotationDeg = goc, "góc " + So(goc) + "°");

            case Buoc.Lop:
                return DatLop(v, ctx);

            case Buoc.Mau:
                return DatMau(v, ctx);

            case Buoc.HangLoatCanDoi:
                _chuoiCanDoi = t;
                _buoc = Buoc.HangLoatThayVao;
                ExpectsFreeText = true;
                Prompt = "Chuỗi thay vào:";
                return CommandResult.Continue;

            case Buoc.HangLoatThayVao:
                return DoiHangLoat(t, ctx);

            default:
                return CommandResult.Continue;
        }
    }

    private CommandResult HoiLocKhoi()
    {
        _buoc = Buoc.LocKhoi;
        ExpectsFreeText = true;
        Prompt = "Lọc theo tên khối <*>:";
        return CommandResult.Continue;
    }

    private CommandResult HoiLocThe()
    {
        _buoc = Buoc.LocThe;
        ExpectsFreeText = true;
        Prompt = "Lọc theo thẻ <*>:";
        return CommandResult.Continue;
    }

    private CommandResult HoiLocGiaTri()
    {
        _buoc = Buoc.LocGiaTri;
        ExpectsFreeText = true;
        Prompt = "Lọc theo giá trị <*>:";
        return CommandResult.Continue;
    }

    private CommandResult HoiChon()
    {
        _buoc = Buoc.Chon;
        ExpectsFreeText = false;
        _boxStart = null;
        Prompt = "Chọn đối tượng (thuộc tính cần sửa):";
        return CommandResult.Continue;
    }

    // ------------------------------------------------------------------ input

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_buoc)
        {
            // At each question, Enter takes the default shown in angle brackets.
            case Buoc.HoiTungCai:
                _tungCai = true;
                return HoiLocKhoi();

            case Buoc.HoiChiDangHien:
                return HoiLocKhoi();

            case Buoc.LocKhoi:
                _mauKhoi = "*";
                return HoiLocThe();

            case Buoc.LocThe:
                _mauThe = "*";
                return HoiLocGiaTri();

            case Buoc.LocGiaTri:
                _mauGiaTri = "*";
                return HoiChon();

            // Enter at the selection step closes the selection and builds the attribute list.
            case Buoc.Chon:
                return ChotTapChon(ctx);

            case Buoc.Menu:
                // Enter = N (bấm tiếp) — theo menu, <rỗng> ở đây là "N".
                return SangCaiKe(ctx);

            case Buoc.KieuSuaGiaTri:
                return HoiGiaTriMoi();

            case Buoc.GiaTriMoi:
                // Enter here stores an empty value, which then takes precedence over the
                // definition default.
                return DatGiaTri("", ctx);

            case Buoc.ChuoiCanDoi:
                ctx.Msg("-ATTEDIT: cần chuỗi cần đổi.");
                return CommandResult.Continue;

            case Buoc.ChuoiThayVao:
                // Enter removes the search text, e.g. value "A-12", search "-" gives "A12".
                return DoiMotPhan("", ctx);

            case Buoc.ViTri:
                ctx.Msg("-ATTEDIT: chỉ một điểm cho vị trí mới, hoặc Esc.");
                return CommandResult.Continue;

            case Buoc.CaoChu:
            case Buoc.Goc:
            case Buoc.Lop:
            // Enter keeps the current value and returns to the menu with no undo step recorded.
            case Buoc.Mau:
                // Enter = giữ nguyên giá trị.
                return VeMenu(ctx);

            case Buoc.HangLoatCanDoi:
                ctx.Msg("-ATTEDIT: cần chuỗi cần đổi.");
                return CommandResult.Continue;

            case Buoc.HangLoatThayVao:
                return DoiHangLoat("", ctx);

            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.Chon:
                // With a box already started, the second click completes it through ImpliedSelect.
                if (_boxStart.HasValue)
                    return ImpliedSelect.OnPoint(ctx, point, ref _boxStart, p => RubberBandFrom = p);

                // A single click that hits nothing starts a selection box instead.
                var hit = SelectionService.PickEntity(ctx.Document, point, ImpliedSelect.PickTol(ctx),
                    ctx.Settings, false, false, false);
                if (hit is null)
                    return ImpliedSelect.OnPoint(ctx, point, ref _boxStart, p => RubberBandFrom = p);

                // In deselect mode the hit is unselected; the message reports the selection total
                // after the change.
                bool tru = ctx.Commands?.DangBoChon == true;
                hit.IsSelected = !tru;
                int tong = ctx.Document.SelectedEntities().Count();
                ctx.Msg(tru ? $"1 found, 1 removed, {tong} total"
                     : tong <= 1 ? "1 found"
                     : $"1 found, {tong} total");
                ctx.Redraw();
                return CommandResult.Continue;

            case Buoc.ViTri:
                // The picked point is converted into the block's own coordinates before it is
                // stored as the position override; the message shows the picked point.
                var (br, _) = _ds[_i];
                Vec2 local = br.VeHeToaDoKhoi(point);
                return DatGhiDe(ctx, gd => gd.Position = local, $"vị trí ({So(point.X)},{So(point.Y)})");

            default:
                return CommandResult.Continue;
        }
    }

    // ------------------------------------------------------------------ tập chọn

    private CommandResult ChotTapChon(CommandContext ctx)
    {
        // The three predicates are built once per run, from whatever patterns were entered.
        var locKhoi = MauTen.TaoBoLoc(_mauKhoi);
        var locThe = MauTen.TaoBoLoc(_mauThe);
        var locGiaTri = MauTen.TaoBoLoc(_mauGiaTri);

        _ds.Clear();
        // Only block references are taken; an insert whose block name has no definition in Blocks
        // is skipped.
        foreach (var br in ctx.Document.SelectedEntities().OfType<CadBlockReference>().ToList())
        {
            if (!locKhoi(br.BlockName)) continue;
            if (!ctx.Document.Blocks.TryGetValue(br.BlockName, out BlockDefinition? def)) continue;

            foreach (var a in AttsyncCommand.CollectAttdefs(def))
            {
                // Attributes with a blank tag or marked Constant are skipped, so they never reach
                // the menu.
                if (string.IsNullOrWhiteSpace(a.Tag) || a.Constant) continue;
                if (!locThe(a.Tag)) continue;
                // The value filter tests the current value, where the insert's own value wins over
                // the definition default.
                if (!locGiaTri(GiaTriCua(br, a))) continue;
                _ds.Add((br, a));
            }
        }

        // The selection is cleared once the list is built, so the chosen objects stop being
        // highlighted.
        ctx.Document.ClearSelection();
        RubberBandFrom = null;
        ctx.Redraw();
        ctx.Msg($"{_ds.Count} thuộc tính đã chọn.");

        // With no matches the command ends here, before any undo group is opened.
        if (_ds.Count == 0) return CommandResult.Completed;

        // Đổi hàng loạt chuỗi: một nhóm undo cho cả tập.
        if (!_tungCai)
        {
            _buoc = Buoc.HangLoatCanDoi;
            ExpectsFreeText = true;
            Prompt = "Chuỗi cần đổi:";
            return CommandResult.Continue;
        }

        _i = 0;
        return VeMenu(ctx);
    }

    /// <summary>Giá trị hiện tại của một thuộc tính trên một bản chèn (ghi đè thắng).</summary>
    private static string GiaTriCua(CadBlockReference br, CadAttributeDef a)
        => br.AttributeValues.TryGetValue(a.Tag, out string? v) ? v : a.DefaultValue;

    // ------------------------------------------------------------------ từng cái

    private CommandResult VeMenu(CommandContext ctx)
    {
        // Sub-steps set the input flags, so returning to the menu resets them first.
        _buoc = Buoc.Menu;
        ExpectsFreeText = false;
        ExpectsNumericText = false;
        RubberBandFrom = null;

        var (br, def) = _ds[_i];
        // The counter is 1-based: with `_i` = 0 of 3 pairs it shows "1/3".
        ctx.Msg($"Thuộc tính {_i + 1}/{_ds.Count}: {br.BlockName}.{def.Tag} = \"{GiaTriCua(br, def)}\"");
        Prompt = NhacMenu;
        return CommandResult.Continue;
    }

    private CommandResult MenuChon(string t, CommandContext ctx)
    {
        var (br, def) = _ds[_i];

        // The caller passes trimmed text, so " v " still selects V.
        switch (t.ToUpperInvariant())
        {
            case "NEXT" or "N" or "":
                return SangCaiKe(ctx);

            case "VALUE" or "V":
                _buoc = Buoc.KieuSuaGiaTri;
                Prompt = "Kiểu sửa giá trị [C=đổi một phần/R=thay cả] <R>:";
                return CommandResult.Continue;

            case "POSITION" or "P":
                _buoc = Buoc.ViTri;
                Prompt = "Chỉ vị trí mới cho thuộc tính:";
                return CommandResult.Continue;

            case "HEIGHT" or "H":
                _buoc = Buoc.CaoChu;
                ExpectsNumericText = true;
                // The default shown is the effective height after this insert's override, not the
                // definition's own value.
                Prompt = $"Cao chữ mới <{So(br.ThuocTinhTheoBanChen(def).Height)}>:";
                return CommandResult.Continue;

            case "ANGLE" or "A":
                _buoc = Buoc.Goc;
                ExpectsNumericText = true;
                Prompt = $"Góc mới <{So(br.ThuocTinhTheoBanChen(def).RotationDeg)}>:";
                return CommandResult.Continue;

            case "STYLE" or "S":
                // This option only prints a message; the step stays at Menu.
                ctx.Msg("-ATTEDIT: kiểu chữ riêng cho từng thuộc tính chưa làm — thuộc tính dùng kiểu chữ của định nghĩa khối.");
                return CommandResult.Continue;

            case "LAYER" or "L":
                _buoc = Buoc.Lop;
                ExpectsFreeText = true;
                // If the insert's layer id matches no layer, "0" is shown as the current name.
                string layerHienTai = ctx.Document.Layers.FirstOrDefault(l => l.Id == br.LayerId)?.Name ?? "0";
                Prompt = $"Lớp mới cho bản chèn <{layerHienTai}>:";
                return CommandResult.Continue;

            case "COLOR" or "COLOUR" or "C":
                _buoc = Buoc.Mau;
                ExpectsFreeText = true;
                Prompt = $"Màu mới cho bản chèn (ACI 1–255 hoặc tên) <{AciColor.Describe(br.ColorIndex)}>:";
                return CommandResult.Continue;

            default:
                ctx.Msg("-ATTEDIT: chỉ nhận V, P, H, A, S, L, C, N — hoặc Enter = N.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Moves to the next pair, or closes the undo group and ends the command after the last one;
    /// with 3 pairs, `_i` going from 2 to 3 ends it.
    /// </summary>
    private CommandResult SangCaiKe(CommandContext ctx)
    {
        _i++;
        if (_i < _ds.Count) return VeMenu(ctx);

        ChotNhom(ctx);
        ctx.Msg("-ATTEDIT: xong.");
        return CommandResult.Completed;
    }

    // ------------------------------------------------------------------ V

    private CommandResult HoiGiaTriMoi()
    {
        _buoc = Buoc.GiaTriMoi;
        ExpectsFreeText = true;
        Prompt = "Giá trị mới:";
        return CommandResult.Continue;
    }

    private CommandResult DatGiaTri(string giaTri, CommandContext ctx)
    {
        var (br, def) = _ds[_i];
        // The whole value for the tag is replaced in the insert's own value map.
        SuaBanChen(ctx, br, () => br.AttributeValues[def.Tag] = giaTri);
        ctx.Msg($"-ATTEDIT: {def.Tag} = \"{giaTri}\"");
        return VeMenu(ctx);
    }

    private CommandResult DoiMotPhan(string thayVao, CommandContext ctx)
    {
        var (br, def) = _ds[_i];
        string cu = GiaTriCua(br, def);
        // An empty search leaves the value unchanged; otherwise every ordinal, case-sensitive
        // occurrence is replaced, e.g. "AB-AB" with "AB" to "C" gives "C-C".
        string moi = _chuoiCanDoi.Length == 0
            ? cu
            : cu.Replace(_chuoiCanDoi, thayVao, StringComparison.Ordinal);

        // An unchanged value is reported and no undo step is recorded.
        if (moi == cu) ctx.Msg($"-ATTEDIT: không thấy \"{_chuoiCanDoi}\" trong \"{cu}\" — giữ nguyên.");
        else { SuaBanChen(ctx, br, () => br.AttributeValues[def.Tag] = moi); ctx.Msg($"-ATTEDIT: {def.Tag} = \"{moi}\""); }

        return VeMenu(ctx);
    }

    /// <summary>Đổi cùng một chuỗi ở mọi thuộc tính đã chọn — một bước undo duy nhất.</summary>
    private CommandResult DoiHangLoat(string thayVao, CommandContext ctx)
    {
        // Only changed values are written and counted; the group is always closed and the command
        // ends, e.g. 2 of 5 values containing the search give "2/5".
        int dem = 0;
        foreach (var (br, def) in _ds)
        {
            string cu = GiaTriCua(br, def);
            string moi = _chuoiCanDoi.Length == 0 ? cu : cu.Replace(_chuoiCanDoi, thayVao, StringComparison.Ordinal);
            if (moi == cu) continue;
            SuaBanChen(ctx, br, () => br.AttributeValues[def.Tag] = moi);
            dem++;
        }
        ChotNhom(ctx);
        ctx.Msg($"-ATTEDIT: đã đổi {dem}/{_ds.Count} thuộc tính.");
        return CommandResult.Completed;
    }

    // ------------------------------------------------------------------ A / H / P

    /// <summary>
    /// Ghi đè của riêng bản này, chứ không đụng vào dòng trong khối.
    /// </summary>
    private CommandResult DatGhiDe(CommandContext ctx, Action<AttributeOverride> dat, string moTa)
    {
        // The override for this tag is created on first use and then only the one chosen property
        // is set on it.
        var (br, def) = _ds[_i];
        SuaBanChen(ctx, br, () =>
        {
            if (!br.AttributeOverrides.TryGetValue(def.Tag, out var gd))
            {
                gd = new AttributeOverride();
                br.AttributeOverrides[def.Tag] = gd;
            }
            dat(gd);
        });
        ctx.Msg($"-ATTEDIT: {def.Tag} — {moTa} (riêng bản chèn này).");
        return VeMenu(ctx);
    }

    private CommandResult DatLop(string ten, CommandContext ctx)
    {
        var (br, _) = _ds[_i];
        // Layer names are matched case-insensitively; an unknown name keeps the step at Lop, so
        // the user can retype.
        var lop = ctx.Document.Layers.FirstOrDefault(l =>
            string.Equals(l.Name, ten, StringComparison.OrdinalIgnoreCase));
        if (lop is null)
        {
            ctx.Msg("-ATTEDIT: không có lớp '" + ten + "'.");
            return CommandResult.Continue;
        }
        // An undo step is pushed only when the layer actually changes; undo and redo each set the
        // id and redraw.
        Guid cu = br.LayerId, moi = lop.Id;
        if (cu != moi)
        {
            MoNhom(ctx);
            br.LayerId = moi;
            ctx.Undo.Push(new LambdaUndo("-ATTEDIT", () => { br.LayerId = cu; ctx.Redraw(); },
                                                     () => { br.LayerId = moi; ctx.Redraw(); }));
            ctx.Redraw();
        }
        ctx.Msg("-ATTEDIT: bản chèn sang lớp '" + lop.Name + "' (áp cho cả bản chèn, không riêng thuộc tính).");
        return VeMenu(ctx);
    }

    private CommandResult DatMau(string t, CommandContext ctx)
    {
        var (br, _) = _ds[_i];
        // On a parse failure the parser's message is shown if there is one, and the step stays at
        // Mau.
        if (!AciColor.TryParse(t, out int mau, out string? loi))
        {
            ctx.Msg("-ATTEDIT: " + (loi ?? "màu không hợp lệ."));
            return CommandResult.Continue;
        }
        // The colour index is set on the whole insert, not on the single attribute.
        SuaBanChen(ctx, br, () => br.ColorIndex = mau);
        ctx.Msg("-ATTEDIT: bản chèn màu " + AciColor.Describe(mau) + " (áp cho cả bản chèn, không riêng thuộc tính).");
        return VeMenu(ctx);
    }

    // ------------------------------------------------------------------ undo

    /// <summary>Sửa một bản chèn trong nhóm undo đang mở và ghi lại bước undo.</summary>
    private void SuaBanChen(CommandContext ctx, CadBlockReference br, Action sua)
    {
        // The group is opened before the snapshot, so this undo step lands inside it; clones taken
        // before and after the edit form the undo pair.
        MoNhom(ctx);
        var truoc = br.CloneEntity();
        sua();
        var sau = br.CloneEntity();
        ctx.PushGeometryUndo(br, truoc, sau, "-ATTEDIT");
        ctx.Redraw();
    }

    private void MoNhom(CommandContext ctx)
    {
        // The `_nhomMo` flag makes this a no-op after the first call, so each run opens at most
        // one group.
        if (_nhomMo) return;
        ctx.Undo.BeginGroup();
        _nhomMo = true;
    }

    private void ChotNhom(CommandContext ctx)
    {
        // The flag is cleared before EndGroup, and a second call does nothing.
        if (!_nhomMo) return;
        _nhomMo = false;
        ctx.Undo.EndGroup("-ATTEDIT");
    }

    public override void OnCancel(CommandContext ctx)
    {
        // Cancelling closes the group, so edits made so far stay as one undo step; then the
        // selection is cleared.
        ChotNhom(ctx);
        ctx.Document.ClearSelection();
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Formats with up to four decimals in invariant culture, e.g. 2.5 → "2.5", 1.23456 → "1.2346",
    /// 3.0 → "3".
    /// </summary>
    private static string So(double v) => v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
}
