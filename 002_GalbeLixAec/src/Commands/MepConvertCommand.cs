/*
 * Converts selected block-reference symbols into AecElectricalDevice and AecPlumbingFixture
 * entities. Start or OnEnter runs PhanLoai, which sorts each selected entity into one of three
 * places: a skip counter with a name set, the direct conversion list _chuyen, or a per-block-name
 * question queued in _hoi. HoiTiep then shows one queued block name at a time, and TraLoi turns
 * the typed letter into a device kind or a skip. When the queue is empty, LamXong builds the new
 * entities, swaps them for the old references and pushes one undo step, and BaoBoQua reports what
 * was skipped. All counters, name sets and the pending question are instance fields shared by
 * these steps.
 */
using GalbeLix.Aec.Catalog;
using GalbeLix.Aec.Entities;
using GalbeLix.Core;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Aec.Commands;

/// MEPCONVERT — chuyển ký hiệu điện / cấp thoát nước thành thiết bị cơ điện.
///
/// Người dùng chọn các bản chèn ký hiệu rồi chạy lệnh này. Ký hiệu thư viện nhận ra được
/// loại thì chuyển ngay; ký hiệu hạ tầng, điện nhẹ, khối lồng, mảng, ký hiệu trên lớp khoá
/// và bản chèn có giá trị riêng thì bỏ qua và báo; ký hiệu chưa rõ loại thì hỏi từng khối,
/// hiện tên khối cho người dùng trả lời. Hoàn tác: một bước trả lại ký hiệu cũ, bỏ thiết
/// bị mới.
public sealed class MepConvertCommand : CadCommandBase
{
    public override string Name => "MEPCONVERT";

    public override bool NhaTapChonSauKhiXong => true;

    /// Nguồn thư viện ký hiệu dùng để nhận diện; mặc định là `ArchitectureContent.Current`,
    /// thay được khi cần nguồn khác.
    public static Func<ArchitectureCatalog> ThuVien { get; set; } = () => ArchitectureContent.Current;

    public override void Start(CommandContext ctx)
    {
        ctx.Msg("MEPCONVERT");

        // The selection includes locked layers so that locked symbols can be counted and reported.
        // A false result means no question is pending, so the active command is released straight
        // away.
        if (ctx.Document.SelectedEntitiesIncludingLocked().Any())
        {
            if (!PhanLoai(ctx))
                ctx.Commands?.ReleaseActive();
        }
        else
        {
            // With nothing selected, the command waits for a selection. The next Enter reaches
            // OnEnter with _daChon still false and runs the classification.
            ExpectsSelection = true;
            Prompt = CauChon;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Before classification, Enter ends the selection and returns Continue only when questions
        // are queued. After classification, a plain Enter answers the current question with the
        // default B, which skips that block.
        if (!_daChon)
            return PhanLoai(ctx) ? CommandResult.Continue : CommandResult.Completed;
        return TraLoi(ctx, "B");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input is treated as empty text.
        var chu = (text ?? "").Trim();
        // During selection, typed text is ignored; only empty text acts like Enter.
        if (!_daChon) return chu.Length == 0 ? OnEnter(ctx) : CommandResult.Continue;
        return TraLoi(ctx, chu.Length == 0 ? "B" : chu);
    }

    public override void OnCancel(CommandContext ctx)
    {
        // The document is only written in LamXong, after the last answer, so cancelling during the
        // questions leaves it unchanged.
        ctx.Msg("MEPCONVERT: đã hủy — bản vẽ không đổi.");
        base.OnCancel(ctx);
    }

    // --- nhận diện -----------------------------------------------------------
    private bool PhanLoai(CommandContext ctx)
    {
        // _daChon is set first so that all later Enter and text input goes to TraLoi, even when
        // the selection turns out to be empty.
        _daChon = true;
        ExpectsSelection = false;
        var doc = ctx.Document;
        var chon = doc.SelectedEntitiesIncludingLocked().ToList();
        if (chon.Count == 0)
        {
            ctx.Msg("MEPCONVERT: chưa chọn ký hiệu nào — chọn bản chèn ký hiệu điện / cấp " +
                    "thoát nước rồi Enter.");
            return false;
        }

        var thuVien = ThuVien();
        // daTra caches the library lookup per block name, ignoring case, so each distinct name is
        // looked up once. coLongCache is shared by every nested-content check in this run.
        // noiNhomHoi groups references that share a name under one question.
        var daTra = new Dictionary<string, NhanDienKyHieu>(StringComparer.OrdinalIgnoreCase);
        var coLongCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var noiNhomHoi = new Dictionary<string, CauHoi>(StringComparer.OrdinalIgnoreCase);

        NhanDienKyHieu Tra(string ten)
        {
            if (!daTra.TryGetValue(ten, out var d))
                daTra[ten] = d = CauNoiKyHieuCoDien.NhanDien(thuVien, ten);
            return d;
        }

        foreach (var thucThe in chon)
        {
            switch (thucThe)
            {
                // Entities that already implement IHinhTuKhoi are only counted, so running the
                // command again creates no duplicates.
                case IHinhTuKhoi _:
                    _soDaLaThietBi++;
                    break;

                // An array is counted only when one of its source entities holds a recognised
                // symbol. Other arrays are ignored without a message.
                case CadArray mang:
                    if (mang.SourceEntities?.Any(
                        v => ChuaCoDien(doc, v, Tra, coLongCache, 0)) == true)
                        _soMang++;
                    break;

                case CadBlockReference br:
                {
                    var ten = br.BlockName ?? "";
                    var nd = Tra(ten);

                    // The checks run in a fixed order: unknown discipline, locked layer,
                    // infrastructure, low-voltage, own values, unclear kind, then convert. Each
                    // reference lands in exactly one bucket, so a locked infrastructure symbol is
                    // reported only as locked.
                    if (nd.BoMon == BoMonKyHieu.KhongRo)
                    {
                        // The name match has already failed, so chiBenTrong skips it and only the
                        // block definition is searched. A block that wraps recognised symbols is
                        // reported as nested rather than unrecognised.
                        if (ChuaCoDien(doc, br, Tra, coLongCache, 0, chiBenTrong: true))
                        {
                            _soLong++;
                            _tenLong.Add(ten);
                            break;
                        }

                        _soKhongCoDien++;
                        _tenKhongCoDien.Add(DemKhoi.TenGop(doc, ten));
                    }
                    else if (doc.IsOnLockedLayer(br))
                        _soKhoa++;
                    else if (nd.LyDo == LyDoKhongChuyen.HaTang)
                    {
                        _soHaTang++;
                        _tenHaTang.Add(ten);
                    }
                    else if (nd.LyDo == LyDoKhongChuyen.DienNhe)
                    {
                        _soDienNhe++;
                        _tenDienNhe.Add(ten);
                    }
                    else if (CoGiaTriRieng(doc, br))
                    {
                        _soRieng++;
                        _tenRieng.Add(ten);
                    }
                    else if (nd.LyDo == LyDoKhongChuyen.ChuaRoLoai)
                    {
                        // The first reference with a given name creates and enqueues the question,
                        // and later references only join its list. For example, three references
                        // to one block produce a single question that reports 3 references.
                        if (!noiNhomHoi.TryGetValue(ten, out var hoi))
                        {
                            noiNhomHoi[ten] = hoi = new CauHoi(ten, nd.BoMon, nd, new List<CadBlockReference>());
                            _hoi.Enqueue(hoi);
                        }
                        hoi.BanChen.Add(br);
                    }
                    else
                        _chuyen.Add((br, nd));

                    break;
                }

                default:
                    break;
            }
        }

        // With questions pending, the command stays active and true is returned. Otherwise
        // conversion runs now and false tells the caller the command is finished.
        if (_hoi.Count > 0)
        {
            HoiTiep(ctx);
            return true;
        }

        LamXong(ctx);
        return false;
    }

    /// Bản chèn có giá trị thuộc tính riêng hay là khối động — chuyển là mất phần riêng đó.
    private static bool CoGiaTriRieng(ProjectDocument doc, CadBlockReference br)
    {
        // Any attribute value, attribute override or parameter value counts as its own value.
        // Failing that, the block definition's dynamic flag decides, and a missing definition
        // gives false.
        if (br.AttributeValues.Count > 0 || br.AttributeOverrides.Count > 0
            || br.ParameterValues.Count > 0)
            return true;
        return doc.Blocks.TryGetValue(br.BlockName ?? "", out var khoi) && khoi.LaKhoiDong;
    }

    /// Khối (lồng sâu tới 16 mức) có chứa ký hiệu cơ điện không — nếu có thì không chuyển
    /// thẳng được, báo để mở khối (BEDIT) hoặc phá khối (EXPLODE).
    /// `chiBenTrong` bỏ qua việc so khớp chính bản chèn này, chỉ xét bên trong khối.
    /// `nho` nhớ kết quả theo tên khối để không duyệt lại cùng một khối.
    private static bool ChuaCoDien(ProjectDocument doc, Entity e,
        Func<string, NhanDienKyHieu> tra, Dictionary<string, bool> nho, int sau, bool chiBenTrong = false)
    {
        // Depths 0 through 16 are examined; anything deeper is treated as holding no symbol.
        if (sau > 16) return false;
        switch (e)
        {
            case CadBlockReference kh:
            {
                var ten = kh.BlockName ?? "";
                // An inner reference whose own name is recognised counts at once. This check comes
                // before the cache, so it also applies to names already cached.
                if (!chiBenTrong && tra(ten).BoMon != BoMonKyHieu.KhongRo) return true;
                if (nho.TryGetValue(ten, out var da)) return da;
                // Storing false before recursing stops cycles. A block that contains itself finds
                // false in the cache instead of recursing to the depth limit, and the real result
                // overwrites it afterwards.
                nho[ten] = false;
                // A reference to a block with no definition contains nothing.
                var chua = doc.Blocks.TryGetValue(ten, out var d) &&
                    d.Entities.Any(v => ChuaCoDien(doc, v, tra, nho, sau + 1));
                nho[ten] = chua;
                return chua;
            }
            case CadArray m:
                // Arrays are not cached; a null source list gives false.
                return m.SourceEntities is { } v && v.Any(
                    c => ChuaCoDien(doc, c, tra, nho, sau + 1));
            default:
                return false;
        }
    }

    private void HoiTiep(CommandContext ctx)
    {
        // The next question becomes _dangHoi. Electrical questions get the electrical letter
        // prompt, and any other discipline gets the plumbing prompt.
        _dangHoi = _hoi.Dequeue();
        var soBanChen = _dangHoi.BanChen.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (_dangHoi.BoMon == BoMonKyHieu.Dien)
        {
            ctx.Msg($"Khối \"{_dangHoi.Ten}\" ({soBanChen} bản chèn) thuộc nhóm điện nhưng thư viện không nói là thiết bị gì.");
            Prompt = CauLoaiDien;
        }
        else
        {
            ctx.Msg($"Khối \"{_dangHoi.Ten}\" ({soBanChen} bản chèn) thuộc nhóm cấp thoát nước nhưng thư viện không nói là thiết bị gì.");
            Prompt = CauLoaiNuoc;
        }
    }

    private CommandResult TraLoi(CommandContext ctx, string chu)
    {
        // When no question is pending, input is ignored.
        if (_dangHoi is null) return CommandResult.Continue;
        // Letters are uppercased with the invariant culture, so "o" and "O" give the same answer.
        var ky = chu.ToUpperInvariant();
        NhanDienKyHieu? nd = null;
        var boQua = ky == "B";
        if (!boQua)
        {
            if (_dangHoi.BoMon == BoMonKyHieu.Dien)
            {
                // Letters are read against the current question's discipline. "X" means Other here
                // but WaterCloset for plumbing, and "M" means AirConditioner here but
                // WashingMachine there.
                ElectricalDeviceKind? loai = ky switch
                {
                    "O" => ElectricalDeviceKind.Outlet,
                    "C" => ElectricalDeviceKind.Switch,
                    "D" => ElectricalDeviceKind.Light,
                    "Q" => ElectricalDeviceKind.Fan,
                    "M" => ElectricalDeviceKind.AirConditioner,
                    "X" => ElectricalDeviceKind.Other,
                    _ => null,
                };
                if (loai is not null)
                    nd = _dangHoi.NhanDien with { LoaiDien = loai, LyDo = LyDoKhongChuyen.Khong };
            }
            else
            {
                PlumbingFixtureKind? loai = ky switch
                {
                    "L" => PlumbingFixtureKind.Lavatory,
                    "X" => PlumbingFixtureKind.WaterCloset,
                    "T" => PlumbingFixtureKind.Urinal,
                    "P" => PlumbingFixtureKind.FloorDrain,
                    "R" => PlumbingFixtureKind.RoofDrain,
                    "M" => PlumbingFixtureKind.WashingMachine,
                    "K" => PlumbingFixtureKind.Other,
                    _ => null,
                };
                if (loai is not null)
                    nd = _dangHoi.NhanDien with { LoaiNuoc = loai, LyDo = LyDoKhongChuyen.Khong };
            }
            // An unknown letter keeps the same question pending, because nothing is dequeued and
            // the prompt is unchanged.
            if (nd is null)
            {
                ctx.Msg("MEPCONVERT: không nhận \"" + chu + "\" ở bước này. Xem lại các chữ tắt trong ngoặc vuông.");
                return CommandResult.Continue;
            }
        }

        if (boQua)
        {
            // A skip adds every reference of that block to the count, but the name is added only
            // once.
            _soBoQua += _dangHoi.BanChen.Count;
            _tenBoQua.Add(_dangHoi.Ten);
        }
        else
            foreach (var br in _dangHoi.BanChen)
                _chuyen.Add((br, nd!));

        if (_hoi.Count > 0)
        {
            HoiTiep(ctx);
            return CommandResult.Continue;
        }
        // Clearing the pending question makes any further input a no-op.
        _dangHoi = null;
        LamXong(ctx);
        return CommandResult.Completed;
    }

    // --- làm thật + báo -------------------------------------------------------
    private void LamXong(CommandContext ctx)
    {
        var doc = ctx.Document;
        var cu = new List<Entity>();
        var moi = new List<Entity>();
        var soDien = 0;
        var soNuoc = 0;

        foreach (var (br, nd) in _chuyen)
        {
            // An entry whose kind does not match its discipline yields null. It is left in the
            // drawing and is neither converted nor counted.
            Entity? moiE = nd.BoMon == BoMonKyHieu.Dien && nd.LoaiDien is { } ld
                ? TaoThietBiDien(doc, br, ld, nd)
                : nd.BoMon == BoMonKyHieu.Nuoc && nd.LoaiNuoc is { } ln
                    ? TaoThietBiVeSinh(doc, br, ln, nd)
                    : null;
            if (moiE is null) continue;
            cu.Add(br);
            moi.Add(moiE);
            // Only the two creators above produce entities, so anything that is not electrical is
            // a plumbing fixture.
            if (moiE is AecElectricalDevice) soDien++; else soNuoc++;
        }

        if (moi.Count > 0)
        {
            // The construct is captured before any edit, so undo and redo act on that same
            // construct later.
            var construct = doc.ActiveConstruct;
            // The value returned here is kept so that its Undo can run in the undo handler after
            // the old references are restored.
            var boCu = doc.RemoveEntities(cu);
            foreach (var e in moi) doc.AddEntity(e);

            // An undo step is pushed only when there is an active construct. Without one, the
            // change is applied but not recorded.
            if (construct is not null)
                ctx.Undo.Push(new LambdaUndo("MEPCONVERT",
                    undo: () =>
                    {
                        // The undo handler removes the new entities, restores the old references,
                        // undoes the removal record and redraws. The redo handler swaps the two
                        // lists back.
                        doc.RemoveEntitiesIn(construct, moi, datTayCam: false);
                        doc.RestoreEntities(construct, cu);
                        boCu.Undo();
                        ctx.Redraw();
                    },
                    redo: () =>
                    {
                        doc.RemoveEntitiesIn(construct, cu, datTayCam: false);
                        doc.RestoreEntities(construct, moi);
                        ctx.Redraw();
                    }));

            // Counts are formatted with the invariant culture.
            ctx.Msg(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "MEPCONVERT: đã chuyển {0} ký hiệu thành thiết bị ({1} thiết bị điện, {2} " +
                "thiết bị vệ sinh) — một bước hoàn tác.", moi.Count, soDien, soNuoc));
        }
        else
            ctx.Msg("MEPCONVERT: không có ký hiệu nào chuyển được.");

        // Skip reasons are reported whether or not anything was converted.
        BaoBoQua(ctx);

        if (moi.Count > 0)
            ctx.Msg("Gán mạch bằng ELECASSIGN, đấu ống bằng PLUMBASSIGN; sửa công suất, " +
                    "cao độ trong bảng Thuộc tính (mục Cơ điện).");
        ctx.Redraw();
    }

    private void BaoBoQua(CommandContext ctx)
    {
        // At most six names are listed. Eight names, for example, print the first six followed by
        // ", …". The name sets are sorted and deduplicated, while the counts are per reference.
        string Ke(IEnumerable<string> ten)
        {
            var danh = ten.ToList();
            return danh.Count > 6
                ? string.Join(", ", danh.Take(6)) + ", …"
                : string.Join(", ", danh);
        }

        if (_soKhongCoDien > 0)
            ctx.Msg($"Bỏ qua {_soKhongCoDien} bản chèn không thuộc nhóm điện / cấp thoát " +
                    $"nước của thư viện: {Ke(_tenKhongCoDien)}.");
        if (_soHaTang > 0)
            ctx.Msg($"Bỏ qua {_soHaTang} ký hiệu không phải thiết bị (tủ, aptomat, van, " +
                    $"ống, bể…): {Ke(_tenHaTang)}.");
        if (_soDienNhe > 0)
            ctx.Msg($"Bỏ qua {_soDienNhe} ký hiệu điện nhẹ — chưa có đối tượng mang dữ " +
                    $"liệu cho điện nhẹ: {Ke(_tenDienNhe)}.");
        if (_soDaLaThietBi > 0)
            ctx.Msg($"Bỏ qua {_soDaLaThietBi} vật đã là thiết bị cơ điện (chạy lại không " +
                    "nhân đôi).");
        if (_soLong > 0)
            ctx.Msg($"Bỏ qua {_soLong} khối chứa ký hiệu cơ điện lồng bên trong " +
                    $"({Ke(_tenLong)}) — mở khối (BEDIT) hoặc phá khối (EXPLODE) rồi chuyển.");
        if (_soMang > 0)
            ctx.Msg($"Bỏ qua {_soMang} mảng chứa ký hiệu cơ điện — phá mảng (EXPLODE) rồi " +
                    "chuyển.");
        if (_soKhoa > 0)
            ctx.Msg($"Bỏ qua {_soKhoa} ký hiệu nằm trên lớp khoá.");
        if (_soRieng > 0)
            ctx.Msg($"Bỏ qua {_soRieng} bản chèn khối động hoặc có thuộc tính riêng — " +
                    $"chuyển sẽ mất giá trị riêng của bản chèn: {Ke(_tenRieng)}.");
        if (_soBoQua > 0)
            ctx.Msg($"Bỏ qua {_soBoQua} ký hiệu chưa rõ loại: {Ke(_tenBoQua)}.");
    }

    /// Hộp khối trong toạ độ khối: (minX, minY, maxX, maxY).
    private static (double, double, double, double)? HopKhoi(ProjectDocument doc, string ten)
    {
        // The result is the union of the bounds of the definition's entities, in block
        // coordinates. A missing block, or one with no bounded entity, gives null.
        if (!doc.Blocks.TryGetValue(ten, out var khoi)) return null;
        double? x0 = null, y0 = null, x1 = null, y1 = null;
        foreach (var v in khoi.Entities)
            if (v.TryGetBounds(out var lt, out var rb))
            {
                // The first bounded entity seeds each extreme through the null coalescing.
                x0 = Math.Min(x0 ?? lt.X, lt.X);
                y0 = Math.Min(y0 ?? lt.Y, lt.Y);
                x1 = Math.Max(x1 ?? rb.X, rb.X);
                y1 = Math.Max(y1 ?? rb.Y, rb.Y);
            }
        return x0 is { } a && y0 is { } b && x1 is { } c && y1 is { } d
            ? (a, b, c, d)
            : null;
    }

    private static AecElectricalDevice TaoThietBiDien(ProjectDocument doc,
        CadBlockReference br, ElectricalDeviceKind loai, NhanDienKyHieu nd)
    {
        var tb = new AecElectricalDevice();
        tb.ApplyKindDefaults(loai);
        // A phase count of zero or less becomes 1.
        tb.Phases = Math.Max(1, nd.SoPha);
        if (!string.IsNullOrWhiteSpace(nd.TenThuVien)) tb.StyleName = nd.TenThuVien;
        br.ChepThuocTinhChungSang(tb);
        tb.Position = br.Insertion;
        tb.KhoiKyHieu = br.BlockName;
        // Radians are converted to degrees, so π/2 becomes 90.
        tb.GocKyHieuDeg = br.RotationRad * 180.0 / Math.PI;
        tb.TiLeKyHieu = br.Scale;
        tb.KyHieuSoiGuong = br.SoiGuong;
        if (HopKhoi(doc, br.BlockName) is var (ox0, oy0, ox1, oy1))
        {
            // The size is twice the largest distance from the block origin to an edge of its box.
            // For a box (-3, -2, 5, 4) and scale 2, that is 5 × 2 × 2 = 20. A zero or non-finite
            // size keeps the kind defaults.
            var kich = Math.Max(Math.Max(Math.Abs(ox0), Math.Abs(ox1)),
                Math.Max(Math.Abs(oy0), Math.Abs(oy1)));
            if (kich > 0 && double.IsFinite(kich))
                tb.SymbolSizeMm = 2 * kich * Math.Abs(br.Scale);
        }
        return tb;
    }

    private static AecPlumbingFixture TaoThietBiVeSinh(ProjectDocument doc,
        CadBlockReference br, PlumbingFixtureKind loai, NhanDienKyHieu nd)
    {
        var tb = new AecPlumbingFixture();
        tb.ApplyKindDefaults(loai);
        if (!string.IsNullOrWhiteSpace(nd.TenThuVien)) tb.StyleName = nd.TenThuVien;
        br.ChepThuocTinhChungSang(tb);
        tb.Position = br.Insertion;
        tb.KhoiKyHieu = br.BlockName;
        // Rotation is stored in RotationDeg here, while electrical devices store it in the symbol
        // angle field.
        tb.RotationDeg = br.RotationRad * 180.0 / Math.PI;
        tb.TiLeKyHieu = br.Scale;
        tb.KyHieuSoiGuong = br.SoiGuong;
        if (HopKhoi(doc, br.BlockName) is var (ox0, oy0, ox1, oy1))
        {
            var tyLe = Math.Abs(br.Scale);
            // Width and depth are taken separately. For a box (-3, -2, 5, 4) at scale 1, width is
            // 10 and depth is 8, and each is kept only if positive and finite.
            var rong = 2 * Math.Max(Math.Abs(ox0), Math.Abs(ox1)) * tyLe;
            var sau = 2 * Math.Max(Math.Abs(oy0), Math.Abs(oy1)) * tyLe;
            if (rong > 0 && double.IsFinite(rong)) tb.WidthMm = rong;
            if (sau > 0 && double.IsFinite(sau)) tb.DepthMm = sau;
        }
        return tb;
    }

    // --- trạng thái -----------------------------------------------------------
    private readonly List<(CadBlockReference Br, NhanDienKyHieu Nd)> _chuyen = new();
    /// <summary>
    /// Questions are asked first-in, first-out, in the order each block name first appears in the
    /// selection.
    /// </summary>
    private readonly Queue<CauHoi> _hoi = new();
    /// <summary>
    /// The name sets are ordered by DemKhoi.SapTen, which also deduplicates names for the report.
    /// </summary>
    private readonly SortedSet<string> _tenKhongCoDien = new(DemKhoi.SapTen);
    private readonly SortedSet<string> _tenHaTang = new(DemKhoi.SapTen);
    private readonly SortedSet<string> _tenDienNhe = new(DemKhoi.SapTen);
    private readonly SortedSet<string> _tenLong = new(DemKhoi.SapTen);
    private readonly SortedSet<string> _tenRieng = new(DemKhoi.SapTen);
    private readonly SortedSet<string> _tenBoQua = new(DemKhoi.SapTen);
    /// <summary>
    /// Holds the question being answered; it is null before the first question and after the last.
    /// </summary>
    private CauHoi? _dangHoi;
    /// <summary>
    /// Decides whether Enter and text input act as selection or as an answer.
    /// </summary>
    private bool _daChon;
    /// <summary>
    /// Skip counters count references, or arrays in the case of _soMang, not distinct names.
    /// </summary>
    private int _soKhongCoDien, _soHaTang, _soDienNhe, _soDaLaThietBi, _soLong,
        _soMang, _soKhoa, _soRieng, _soBoQua;

    /// <summary>
    /// The prompt texts are public, and the letters shown in brackets match the switch cases in
    /// TraLoi.
    /// </summary>
    public const string CauChon = "Chọn ký hiệu điện / cấp thoát nước cần chuyển thành thiết bị:";
    public const string CauLoaiDien = "Loại thiết bị điện [O=ổ cắm/C=công tắc/D=đèn/Q=quạt/M=điều hoà/X=khác/B=bỏ qua] <B>:";
    public const string CauLoaiNuoc = "Loại thiết bị vệ sinh [L=chậu rửa/X=xí/T=tiểu/P=phễu thu sàn/R=phễu thu mái/M=máy giặt/K=khác/B=bỏ qua] <B>:";

    /// <summary>
    /// One question per block name, carrying the library result and every selected reference that
    /// answer applies to.
    /// </summary>
    private sealed record CauHoi(string Ten, BoMonKyHieu BoMon, NhanDienKyHieu NhanDien,
        List<CadBlockReference> BanChen);
}
