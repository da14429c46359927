using System.Globalization;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Thuộc tính cơ điện — gom các trường sửa được của ống, tuyến dây, thiết bị điện, thiết bị vệ
/// sinh, ống gió và máng cáp thành các dòng của một bảng thuộc tính.
///
/// <para>Mỗi trường có một <b>khoá dịch</b> và một <b>nhãn tiếng Việt dự phòng</b>. Không có
/// một dòng hình học nào ở đây: việc ghi đi qua các thuộc tính và thao tác có sẵn của đối tượng.</para>
/// </summary>
public static class ThuocTinhCoDien
{
    /// <summary>
    /// Khoá dịch của ô khi các đối tượng đang chọn cho nhiều giá trị khác nhau.
    /// <b>Không phải là giá trị, là vắng</b>.
    /// </summary>
    public const string KhoaKhacNhau = "Prop_Varies";

    /// <summary>Nhãn tiếng Việt dự phòng cho <see cref="KhoaKhacNhau"/>.</summary>
    public const string KhacNhauViet = "*Khác nhau*";

    /// <summary>Khoá dịch của dòng tiêu đề nhóm.</summary>
    public const string KhoaTieuDe = "PropMep_Section";

    /// <summary>
    /// Name of the undo step pushed by an edit.
    /// </summary>
    public const string TenHoanTac = "Thuộc tính cơ điện";

    // ======================== LỖI ========================
    // Lời báo cho người dùng khi giá trị gõ vào không dùng được; giá trị cũ được giữ.

    internal const string LoiKhongPhaiSo = "Thuộc tính: phải gõ một con số — giữ giá trị cũ.";

    internal const string LoiPhaiDuong = "Thuộc tính: số phải lớn hơn 0 — giữ giá trị cũ.";

    internal const string LoiKhongAm = "Thuộc tính: số không được âm — giữ giá trị cũ.";

    internal const string LoiSoEvrofen = "Thuộc tính: phải gõ số nguyên từ 1 trở lên — giữ giá trị cũ.";

    internal const string LoiTrong = "Thuộc tính: ô này không được để trống — giữ giá trị cũ.";

    internal const string LoiLuaChon = "Thuộc tính: không có lựa chọn này — giữ giá trị cũ.";

    internal const string LoiDinhChan = "Thuộc tính: đỉnh ống đứng phải cao hơn chân ống — giữ giá trị cũ.";

    /// <summary>
    /// Dòng tiết diện khi tuyến dây <b>chưa</b> gán mạch: nói ra thay vì bỏ qua lặng lẽ, để người
    /// dùng biết là cần gán mạch trước.
    /// </summary>
    internal const string LoiChuaCoMach = "Thuộc tính: tuyến dây chưa thuộc mạch nào nên chưa có tiết diện để đổi — gán mạch trước.";

    /// <summary>Khoá dịch của lựa chọn "chưa gán" trong danh sách mạch — chọn nó là <b>xoá</b> mạch của tuyến.</summary>
    public const string KhoaChuaGanMach = "PropMep_NoCircuit";

    /// <summary>Đối tượng này có thuộc tính cơ điện sửa được không.</summary>
    public static bool LaCoDien(Entity e) => e is AecElectricalDevice or AecWireRun or AecPipeRun
        or AecPlumbingFixture or AecDuctRun or AecCableTray;

    /// <summary>
    /// Các dòng cho một lựa chọn.
    ///
    /// <para>Giá trị của dòng là giá trị chung của mọi đối tượng đang chọn; khi chúng khác nhau
    /// thì giá trị là <c>null</c> — ô để trống chứ không đẩy về giá trị của một đối tượng nào.</para>
    /// </summary>
    public static IReadOnlyList<DongCoDien> CacDong(ProjectDocument doc, IReadOnlyList<Entity> sel)
    {
        // A mixed selection that holds even one non-building-services object gives no rows at all,
        // rather than a partial table.
        if (sel.Count == 0 || !sel.All(LaCoDien)) return Array.Empty<DongCoDien>();

        // Each object's fields are keyed by code; a code repeated within one object would make
        // ToDictionary throw, so codes must stay unique per type.
        var cac = sel.Select(e => TruongCua(e).ToDictionary(t => t.Ma)).ToList();
        var ket = new List<DongCoDien>();

        // Trường lấy từ cái thứ nhất, canh theo nó; bỏ qua trường mà đối tượng nào đó không có.
        foreach (var t in TruongCua(sel[0]))
        {
            // Only fields that every selected object has are kept; for example a riser and a plain
            // pipe share no invert rows, because their codes differ.
            if (!cac.All(d => d.ContainsKey(t.Ma))) continue;

            // Values are compared as displayed text, so 1.0001 and 1.0002 both read "1" and count
            // as equal.
            var doc0 = cac.Select((d, i) => d[t.Ma].Doc(doc, sel[i])).Distinct(StringComparer.Ordinal).ToList();
            var ls = t.CacLuaChon?.Invoke(doc) ?? Array.Empty<LuaChonCoDien>();
            // A null value means the objects differ; the cell is left blank instead of showing one
            // object's value.
            ket.Add(new DongCoDien(t, doc0.Count == 1 ? doc0[0] : null, ls));
        }
        return ket;
    }

    /// <summary>
    /// Áp một dòng — đọc và soát giá trị cho mọi đối tượng trước rồi mới ghi, để lỗi ở một đối
    /// tượng không để lại một lựa chọn ghi dở.
    ///
    /// <para><b>Vật kèm của trường</b> (mạch của tuyến dây) được gom trước khi ghi và đi vào cùng
    /// mốc hoàn tác.</para>
    /// </summary>
    public static KetQuaSuaCoDien Sua(CommandContext ctx, IReadOnlyList<Entity> sel, string ma, string chu)
    {
        // Looks the field up through the rows the table shows, so a field that some selected
        // object lacks cannot be edited here and gives a no-change result.
        var can = CacDong(ctx.Document, sel).FirstOrDefault(d => d.Truong.Ma == ma);
        if (can is null) return new KetQuaSuaCoDien(false, null);

        // The value is parsed once against the row's choice list and reused for every selected
        // object.
        var phan = can.Truong.Phan(chu ?? "", can.LuaChon);
        if (phan.Loi is { } loiPhan) return TuChoi(ctx, loiPhan);

        // Each object builds its own field list, because the same code can hold different read and
        // write delegates per type, as with "DuongKinh" for pipes and round ducts.
        var ts = sel.Select(e => TruongCua(e).First(t => t.Ma == ma)).ToList();
        // Every object is checked before any write, so one failing check rejects the whole edit
        // and nothing is half-written.
        for (int i = 0; i < sel.Count; i++)
        {
            // phan.GiaTri can be null for a blank optional number; the only check shown that uses
            // the value belongs to fields that do not allow blanks.
            var loi = ts[i].Soat?.Invoke(ctx.Document, sel[i], phan.GiaTri!);
            if (loi is not null) return TuChoi(ctx, loi);
        }

        // Starts with the selection and adds attached objects without duplicates; two wire runs on
        // the same circuit add that circuit once, so it is snapshotted and restored once.
        var vat = new List<Entity>(sel);
        for (int i = 0; i < sel.Count; i++)
        {
            var ke = ts[i].VatKem?.Invoke(ctx, sel[i]);
            if (ke is null) continue;
            foreach (var e in ke) if (!vat.Contains(e)) vat.Add(e);
        }

        // The "before" snapshots are taken after the attached objects are gathered and before any
        // write, so undo also restores a circuit whose conductor size was changed through a wire
        // run.
        var truoc = vat.Select(e => e.CloneEntity()).ToList();
        for (int i = 0; i < sel.Count; i++) ts[i].Ghi(ctx, sel[i], phan.GiaTri!);

        bool doi = false;
        // Compares every object in vat, not only the selection, so a write that only changes an
        // attached circuit still counts as a change; stops at the first difference.
        for (int i = 0; i < vat.Count && !doi; i++) doi = !GiongNhau(ctx.Document, truoc[i], vat[i]);
        // Returns without pushing an undo step when nothing differs, so a retyped equal value
        // leaves no empty entry in the undo history.
        if (!doi) return new KetQuaSuaCoDien(false, null);

        // The "after" snapshots are taken only once a change is known, so redo restores exactly
        // what the write produced, including circuits pulled in as attached objects.
        var sau = vat.Select(e => e.CloneEntity()).ToList();
        var docTl = ctx.Document;
        // Undo and redo copy whole snapshots back onto the live objects in the same order as vat,
        // so truoc, sau and vat must stay index-aligned; both also drop the spatial index and
        // redraw because a changed size or invert can move an object's extent.
        ctx.Undo.Push(new LambdaUndo(TenHoanTac,
            () => { for (int i = 0; i < vat.Count; i++) EntityGeometry.CopyGeom(truoc[i], vat[i]); docTl.InvalidateSpatialIndex(); ctx.Redraw(); },
            () => { for (int i = 0; i < vat.Count; i++) EntityGeometry.CopyGeom(sau[i], vat[i]); docTl.InvalidateSpatialIndex(); ctx.Redraw(); }));
        docTl.InvalidateSpatialIndex();

        // Counts circuits in vat, which are there only when an attached object was gathered, so
        // the message says the edit went to the circuits and every run on them follows.
        int soMach = vat.Count(e => e is AecElectricalCircuit);
        ctx.Msg(soMach > 0
            ? $"Thuộc tính cơ điện: đã đổi tiết diện của {soMach} mạch — mọi tuyến của mạch đi theo."
            : $"Thuộc tính cơ điện: đã đổi {sel.Count} đối tượng.");
        ctx.Redraw();
        return new KetQuaSuaCoDien(true, null);
    }

    private static KetQuaSuaCoDien TuChoi(CommandContext ctx, string loi)
    {
        ctx.Msg(loi);
        return new KetQuaSuaCoDien(false, loi);
    }

    /// <summary>
    /// So hai bản của một đối tượng bằng màu, kiểu nét, mọi trường mà lớp đó khai báo và tên kiểu.
    /// Mạch điện thì so tiết diện.
    /// </summary>
    private static bool GiongNhau(ProjectDocument doc, Entity a, Entity b)
    {
        // Colour and linetype are compared because changing the pipe system can restyle the pipe.
        if (a.ColorIndex != b.ColorIndex || !string.Equals(a.LinetypeName, b.LinetypeName, StringComparison.Ordinal))
            return false;

        // Mạch điện chỉ được sửa tiết diện ở đây.
        if (a is AecElectricalCircuit ca && b is AecElectricalCircuit cb) return ca.ConductorSizeMm2.Equals(cb.ConductorSizeMm2);

        var ta = TruongCua(a).ToList();
        var tb = TruongCua(b).ToList();
        // A riser and a plain pipe give field lists of different length, so a change of field set
        // counts as a difference.
        if (ta.Count != tb.Count) return false;
        for (int i = 0; i < ta.Count; i++)
            if (!string.Equals(ta[i].Doc(doc, a), tb[i].Doc(doc, b), StringComparison.Ordinal)) return false;

        // Style names are compared because a pipe's diameter or material edit can rename an
        // auto-built style.
        return StyleName(a) == StyleName(b);
    }

    private static string? StyleName(Entity e) => e switch
    {
        AecPipeRun p => p.StyleName,
        AecElectricalDevice d => d.StyleName,
        AecPlumbingFixture f => f.StyleName,
        AecWireRun w => w.StyleName,
        AecDuctRun d => d.StyleName,
        _ => null,
    };

    // ======================== trường ========================

    /// <summary>Số.</summary>
    private static TruongCoDien TruongSo<T>(string ma, string khoa, string nhan, RangBuoc rb,
        Func<T, double> doc, Action<T, double> ghi,
        Func<T, double, string?>? soat = null) where T : Entity =>
        new()
        {
            Ma = ma, KhoaNhan = khoa, NhanViet = nhan, Kieu = KieuTruongCoDien.SoThuc,
            Doc = (_, e) => So(doc((T)e)),
            Phan = (c, _) => PhanSo(c, rb, false),
            Soat = soat is null ? null : (doc0, e, v) => soat((T)e, (double)v),
            Ghi = (_, e, v) => ghi((T)e, (double)v),
        };

    /// <summary>Số có thể <b>để trống</b>.</summary>
    private static TruongCoDien TruongSoTrong<T>(string ma, string khoa, string nhan, RangBuoc rb,
        Func<T, double?> doc, Action<T, double?> ghi) where T : Entity =>
        new()
        {
            Ma = ma, KhoaNhan = khoa, NhanViet = nhan, Kieu = KieuTruongCoDien.SoThuc, ChoTrong = true,
            Doc = (_, e) => So(doc((T)e)),
            Phan = (c, _) => PhanSo(c, rb, true),
            Ghi = (_, e, v) => ghi((T)e, (double?)v),
        };

    /// <summary>Số nguyên dương — số ruột, số lượng.</summary>
    private static TruongCoDien TruongEvrofen<T>(string ma, string khoa, string nhan,
        Func<T, int> doc, Action<T, int> ghi) where T : Entity =>
        new()
        {
            Ma = ma, KhoaNhan = khoa, NhanViet = nhan, Kieu = KieuTruongCoDien.SoEvrofen,
            Doc = (_, e) => doc((T)e).ToString(CultureInfo.InvariantCulture),
            Phan = (c, _) => PhanSoEvrofen(c),
            Ghi = (_, e, v) => ghi((T)e, (int)v),
        };

    /// <summary>Chuỗi tự do.</summary>
    private static TruongCoDien TruongChu<T>(string ma, string khoa, string nhan,
        Func<T, string?> doc, Action<T, string> ghi) where T : Entity =>
        new()
        {
            Ma = ma, KhoaNhan = khoa, NhanViet = nhan, Kieu = KieuTruongCoDien.KyTu,
            Doc = (_, e) => doc((T)e) ?? "",
            Phan = (c, _) => (c.Trim(), null),
            Ghi = (_, e, v) => ghi((T)e, (string)v),
        };

    /// <summary>Lựa chọn — giá trị là tên khoá của enum, <b>không phải chữ tiếng Việt</b>.</summary>
    private static TruongCoDien TruongEnum<T, TE>(string ma, string khoa, string nhan,
        IReadOnlyList<LuaChonCoDien> ds, Func<T, TE> doc, Action<CommandContext, T, TE> ghi)
        where T : Entity where TE : struct, Enum =>
        new()
        {
            Ma = ma, KhoaNhan = khoa, NhanViet = nhan, Kieu = KieuTruongCoDien.LuaChon,
            Doc = (_, e) => doc((T)e).ToString(),
            Phan = PhanLuaChon,
            CacLuaChon = _ => ds,
            Ghi = (ctx, e, v) => ghi(ctx, (T)e, Enum.Parse<TE>((string)v)),
        };

    private static LuaChonCoDien LC<TE>(TE giaTri, string? khoa, string nhan) where TE : struct, Enum =>
        new(giaTri.ToString(), khoa, nhan);

    /// <summary>
    /// Các danh sách lựa chọn (xem <see cref="MoiKhoaNhan"/>). Khoá <c>null</c> là nhãn không dịch.
    /// </summary>
    private static readonly IReadOnlyList<LuaChonCoDien> DsHeOng = new[]
    {
        LC(PipeSystem.ColdSupply, "PropMep_Sys_ColdSupply", "Cấp nước lạnh"),
        LC(PipeSystem.HotSupply, "PropMep_Sys_HotSupply", "Cấp nước nóng"),
        LC(PipeSystem.Drain, "PropMep_Sys_Drain", "Thoát chung"),
        LC(PipeSystem.SoilDrain, "PropMep_Sys_SoilDrain", "Thoát xí"),
        LC(PipeSystem.WasteDrain, "PropMep_Sys_WasteDrain", "Thoát rửa"),
        LC(PipeSystem.StormDrain, "PropMep_Sys_StormDrain", "Thoát mưa"),
        LC(PipeSystem.Vent, "PropMep_Sys_Vent", "Thông hơi"),
    };
    private static readonly IReadOnlyList<LuaChonCoDien> DsVatLieu = new[]
    {
        LC(PipeMaterial.Ppr, null, "PP-R"),
        LC(PipeMaterial.Upvc, null, "uPVC"),
        LC(PipeMaterial.Hdpe, null, "HDPE"),
        LC(PipeMaterial.CastIron, "PropMep_Mat_CastIron", "Gang"),
        LC(PipeMaterial.GalvanisedSteel, "PropMep_Mat_Galvanised", "Thép tráng kẽm"),
        LC(PipeMaterial.Other, "PropMep_Mat_Other", "Khác"),
    };
    private static readonly IReadOnlyList<LuaChonCoDien> DsLoaiThietBiDien = new[]
    {
        LC(ElectricalDeviceKind.Outlet, "PropMep_Dev_Outlet", "Ổ cắm"),
        LC(ElectricalDeviceKind.Switch, "PropMep_Dev_Switch", "Công tắc"),
        LC(ElectricalDeviceKind.Light, "PropMep_Dev_Light", "Đèn"),
        LC(ElectricalDeviceKind.Fan, "PropMep_Dev_Fan", "Quạt"),
        LC(ElectricalDeviceKind.AirConditioner, "PropMep_Dev_AirConditioner", "Điều hoà"),
        LC(ElectricalDeviceKind.Other, "PropMep_Dev_Other", "Thiết bị khác"),
    };
    private static readonly IReadOnlyList<LuaChonCoDien> DsLoaiThietBiVeSinh = new[]
    {
        LC(PlumbingFixtureKind.Lavatory, "PropMep_Fix_Lavatory", "Chậu rửa"),
        LC(PlumbingFixtureKind.WaterCloset, "PropMep_Fix_WaterCloset", "Xí bệt"),
        LC(PlumbingFixtureKind.Urinal, "PropMep_Fix_Urinal", "Tiểu nam"),
        LC(PlumbingFixtureKind.FloorDrain, "PropMep_Fix_FloorDrain", "Phễu thu sàn"),
        LC(PlumbingFixtureKind.WashingMachine, "PropMep_Fix_WashingMachine", "Máy giặt"),
        LC(PlumbingFixtureKind.RoofDrain, "PropMep_Fix_RoofDrain", "Phễu thu mái"),
        LC(PlumbingFixtureKind.Other, "PropMep_Fix_Other", "Thiết bị vệ sinh khác"),
    };
    private static readonly IReadOnlyList<LuaChonCoDien> DsLoaiMang = new[]
    {
        LC(CableTrayKind.Trunking, "PropMep_Tray_Trunking", "Máng cáp"),
        LC(CableTrayKind.Perforated, "PropMep_Tray_Perforated", "Khay cáp đục lỗ"),
        LC(CableTrayKind.Ladder, "PropMep_Tray_Ladder", "Thang cáp"),
        LC(CableTrayKind.WireMesh, "PropMep_Tray_WireMesh", "Máng lưới"),
    };
    private static readonly IReadOnlyList<LuaChonCoDien> DsHoanThien = new[]
    {
        LC(CableTrayFinish.Unspecified, "PropMep_Fin_Unspecified", "Chưa khai"),
        LC(CableTrayFinish.PreGalvanized, "PropMep_Fin_PreGalvanized", "Tôn mạ kẽm"),
        LC(CableTrayFinish.HotDipGalvanized, "PropMep_Fin_HotDip", "Mạ kẽm nhúng nóng"),
        LC(CableTrayFinish.PowderCoated, "PropMep_Fin_PowderCoated", "Sơn tĩnh điện"),
        LC(CableTrayFinish.StainlessSteel, "PropMep_Fin_Stainless", "Inox"),
    };

    /// <summary>
    /// At most three decimals with invariant culture, so 12.34567 shows as "12.346" and 5.0 as "5".
    /// </summary>
    internal static string So(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    private static string So(double? v) => v is { } s ? So(s) : "";

    // ======================== parse ========================

    private enum RangBuoc { BatKy, KhongAm, Duong }

    /// <returns>(giá trị, lỗi). Đúng một trong hai là <c>null</c>.</returns>
    private static (object? GiaTri, string? Loi) PhanSo(string chu, RangBuoc rb, bool choTrong)
    {
        string t = chu.Trim();
        if (t.Length == 0) return choTrong ? (null, null) : (null, LoiTrong);
        // Infinity and NaN are rejected even if they parse, so no non-finite size is written.
        if (!NumberInput.TryParse(t, out double v) || !double.IsFinite(v)) return (null, LoiKhongPhaiSo);
        switch (rb)
        {
            // Zero passes for non-negative fields, which lets 0 mean off for label spacing.
            case RangBuoc.KhongAm when v < 0: return (null, LoiKhongAm);
            case RangBuoc.Duong when v <= 0: return (null, LoiPhaiDuong);
        }
        return (v, null);
    }

    private static (object? GiaTri, string? Loi) PhanSoEvrofen(string chu)
    {
        string t = chu.Trim();
        if (t.Length == 0) return (null, LoiTrong);
        // An input that parses as a number but not as an integer, such as "2.5", gets the
        // whole-number message instead of the not-a-number one.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
            return NumberInput.TryParse(t, out _) ? (null, LoiSoEvrofen) : (null, LoiKhongPhaiSo);
        if (v < 1) return (null, LoiSoEvrofen);
        return (v, null);
    }

    private static (object? GiaTri, string? Loi) PhanLuaChon(string chu, IReadOnlyList<LuaChonCoDien> ds)
    {
        string t = chu.Trim();
        // Matches the stored enum key first, then the Vietnamese label, both ignoring case; the
        // empty "not assigned" circuit entry matches blank input.
        var dung = ds.FirstOrDefault(x => string.Equals(x.GiaTri, t, StringComparison.OrdinalIgnoreCase))
                ?? ds.FirstOrDefault(x => string.Equals(x.NhanViet, t, StringComparison.OrdinalIgnoreCase));
        return dung is not null ? (dung.GiaTri, null) : (null, LoiLuaChon);
    }
    #region khoá dịch

    /// <summary>
    /// Lists every translation key this table can show, for checking translations; sample objects
    /// cover the riser and round-duct branches, whose fields differ.
    /// </summary>
    public static IEnumerable<string> MoiKhoaNhan()
    {
        yield return KhoaKhacNhau;
        yield return KhoaTieuDe;
        yield return KhoaChuaGanMach;

        var mau = new Entity[]
        {
            new AecPipeRun(),
            new AecPipeRun { IsRiser = true },
            new AecWireRun(),
            new AecElectricalDevice(),
            new AecPlumbingFixture(),
            new AecDuctRun(),
            new AecDuctRun { Shape = DuctShape.Round },
            new AecCableTray(),
        };
        var danhSach = new[] { DsHeOng, DsVatLieu, DsLoaiThietBiDien, DsLoaiThietBiVeSinh, DsLoaiMang, DsHoanThien };

        // Distinct removes keys shared by several types, such as the name and kind keys; choices
        // with null keys are dropped because their labels are not translated.
        foreach (var khoa in mau.SelectMany(TruongCua).Select(t => t.KhoaNhan)
            .Concat(danhSach.SelectMany(d => d).Select(l => l.KhoaNhan).OfType<string>()).Distinct())
            yield return khoa;
    }

    #endregion khoá dịch

    #region dựng trường

    // ===== dùng chung =====

    /// <summary>Trường tên/nhãn, dùng chung một cột cho mọi loại đối tượng.</summary>
    private static TruongCoDien TenTuyen<T>(Func<T, string?> doc, Action<T, string> ghi) where T : Entity =>
        TruongChu("Ten", "PropMep_Name", "Tên", doc, ghi);

    /// <summary>Cao độ đáy ở đầu tuyến; để trống là không khai.</summary>
    private static TruongCoDien DayDau<T>(Func<T, double?> doc, Action<T, double?> ghi) where T : Entity =>
        TruongSoTrong<T>("DayDau", "PropMep_StartInvert", "Đáy đầu (mm)", RangBuoc.BatKy, doc, ghi);

    /// <summary>Cao độ đáy ở cuối tuyến; để trống là không khai.</summary>
    private static TruongCoDien DayCuoi<T>(Func<T, double?> doc, Action<T, double?> ghi) where T : Entity =>
        TruongSoTrong<T>("DayCuoi", "PropMep_EndInvert", "Đáy cuối (mm)", RangBuoc.BatKy, doc, ghi);

    /// <summary>Khoảng lặp nhãn dọc tuyến; 0 là tắt.</summary>
    private static TruongCoDien KhoangNhan<T>(Func<T, double?> doc, Action<T, double?> ghi) where T : Entity =>
        TruongSoTrong("KhoangNhan", "PropMep_LabelSpacing", "Lặp nhãn (mm, 0 = tắt)", RangBuoc.KhongAm, doc, ghi);

    internal static IEnumerable<TruongCoDien> TruongCua(Entity e)
    {
        switch (e)
        {
            case AecPipeRun p:
                yield return TenTuyen<AecPipeRun>(x => x.Name, (x, v) => x.Name = v);
                yield return TruongEnum<AecPipeRun, PipeSystem>("HeOng", "PropMep_PipeSystem", "Hệ ống",
                    DsHeOng, x => x.SystemKind, DoiHeOng);
                yield return TruongSo<AecPipeRun>("DuongKinh", "PropMep_Diameter", "Đường kính (mm)", RangBuoc.Duong,
                    x => x.DiameterMm, (x, v) => DoiCoOng(x, v, x.Material));
                yield return TruongEnum<AecPipeRun, PipeMaterial>("VatLieu", "PropMep_Material", "Vật liệu", DsVatLieu,
                    x => x.Material,
                    (_, x, v) => DoiCoOng(x, x.DiameterMm, v));
                if (p.IsRiser)
                {
                    // The riser top is kept in the start invert and the bottom in the end invert;
                    // an unset invert reads as 0 here.
                    yield return TruongSo<AecPipeRun>("DinhOng", "PropMep_RiserTop", "Đỉnh ống (mm)", RangBuoc.BatKy,
                        x => x.DeclaredStartInvertMm ?? 0, (x, v) => x.DeclaredStartInvertMm = v,
                        (x, v) => v > (x.DeclaredEndInvertMm ?? double.NegativeInfinity) ? null : LoiDinhChan);
                    yield return TruongSo<AecPipeRun>("ChanOng", "PropMep_RiserBottom", "Chân ống (mm)", RangBuoc.BatKy,
                        x => x.DeclaredEndInvertMm ?? 0, (x, v) => x.DeclaredEndInvertMm = v,
                        (x, v) => (x.DeclaredStartInvertMm ?? double.PositiveInfinity) > v ? null : LoiDinhChan);
                }
                else
                {
                    yield return DayDau<AecPipeRun>(x => x.DeclaredStartInvertMm, (x, v) => x.DeclaredStartInvertMm = v);
                    yield return DayCuoi<AecPipeRun>(x => x.DeclaredEndInvertMm, (x, v) => x.DeclaredEndInvertMm = v);
                    yield return KhoangNhan<AecPipeRun>(x => x.LabelSpacingMm, (x, v) => x.LabelSpacingMm = v);
                }
                break;

            case AecWireRun:
                yield return new TruongCoDien
                {
                    Ma = "Mach", KhoaNhan = "PropMep_Circuit", NhanViet = "Mạch",
                    Kieu = KieuTruongCoDien.LuaChon,
                    Doc = (_, x) => ((AecWireRun)x).CircuitId == Guid.Empty ? "" : ((AecWireRun)x).CircuitId.ToString(),
                    Phan = PhanLuaChon,
                    CacLuaChon = DsMach,
                    Ghi = (_, x, v) => ((AecWireRun)x).CircuitId = string.IsNullOrEmpty((string)v) ? Guid.Empty : Guid.Parse((string)v),
                };
                yield return TruongEvrofen<AecWireRun>("SoRuot", "PropMep_ConductorCount", "Số ruột",
                    x => x.ConductorCount, (x, v) => x.ConductorCount = v);
                // Tiết diện là của MẠCH, không của tuyến — sửa ở đây là sửa mạch, và mạch đi vào
                // cùng một mốc hoàn tác với tuyến.
                yield return new TruongCoDien
                {
                    Ma = "TietDien", KhoaNhan = "PropMep_ConductorSize", NhanViet = "Tiết diện (mm²)",
                    Kieu = KieuTruongCoDien.SoThuc,
                    Doc = (doc, x) => MachCua(doc, x) is { } m ? So(m.ConductorSizeMm2) : "",
                    Phan = (c, _) => PhanSo(c, RangBuoc.Duong, false),
                    Soat = (doc, x, _) => MachCua(doc, x) is not null ? null : LoiChuaCoMach,
                    VatKem = (ctx, x) => MachCua(ctx.Document, x) is { } m
                        ? new[] { (Entity)m } : Array.Empty<Entity>(),
                    Ghi = (ctx, x, v) => { if (MachCua(ctx.Document, x) is { } m) m.ConductorSizeMm2 = (double)v; },
                };
                yield return TruongSo<AecWireRun>("OngLuon", "PropMep_Conduit", "Ống luồn (mm)", RangBuoc.KhongAm,
                    x => x.ConduitDiameterMm, (x, v) => x.ConduitDiameterMm = v);
                yield return DayDau<AecWireRun>(x => x.DeclaredStartInvertMm, (x, v) => x.DeclaredStartInvertMm = v);
                yield return DayCuoi<AecWireRun>(x => x.DeclaredEndInvertMm, (x, v) => x.DeclaredEndInvertMm = v);
                yield return KhoangNhan<AecWireRun>(x => x.LabelSpacingMm, (x, v) => x.LabelSpacingMm = v);
                break;

            case AecElectricalDevice:
                yield return TenTuyen<AecElectricalDevice>(x => x.Tag, (x, v) => x.Tag = v);
                // Mặc định của loại chỉ áp khi loại thực sự đổi.
                yield return TruongEnum<AecElectricalDevice, ElectricalDeviceKind>("LoaiThietBiDien", "PropMep_Kind",
                    "Loại", DsLoaiThietBiDien, x => x.Kind,
                    (_, x, v) => { if (x.Kind != v) x.ApplyKindDefaults(v); });
                yield return TruongSo<AecElectricalDevice>("CongSuat", "PropMep_PowerW", "Công suất (W)", RangBuoc.KhongAm,
                    x => x.PowerW, (x, v) => x.PowerW = v);
                yield return TruongEvrofen<AecElectricalDevice>("SoLuong", "PropMep_Quantity", "Số lượng",
                    x => x.Quantity, (x, v) => x.Quantity = v);
                yield return TruongSo<AecElectricalDevice>("CaoDoLap", "PropMep_MountHeight", "Cao độ lắp (mm)", RangBuoc.KhongAm,
                    x => x.MountHeightMm, (x, v) => x.MountHeightMm = v);
                break;

            case AecPlumbingFixture:
                yield return TenTuyen<AecPlumbingFixture>(x => x.Tag, (x, v) => x.Tag = v);
                yield return TruongEnum<AecPlumbingFixture, PlumbingFixtureKind>("LoaiThietBiVeSinh", "PropMep_Kind",
                    "Loại", DsLoaiThietBiVeSinh, x => x.Kind,
                    (_, x, v) => { if (x.Kind != v) x.ApplyKindDefaults(v); });
                yield return TruongSo<AecPlumbingFixture>("ChoCap", "PropMep_SupplyStub", "Chờ cấp (mm)", RangBuoc.KhongAm,
                    x => x.SupplyDiameterMm, (x, v) => x.SupplyDiameterMm = v);
                yield return TruongSo<AecPlumbingFixture>("ChoThoat", "PropMep_DrainStub", "Chờ thoát (mm)", RangBuoc.Duong,
                    x => x.DrainDiameterMm, (x, v) => x.DrainDiameterMm = v);
                yield return TruongEvrofen<AecPlumbingFixture>("SoLuong", "PropMep_Quantity", "Số lượng",
                    x => x.Quantity, (x, v) => x.Quantity = v);
                yield return TruongSo<AecPlumbingFixture>("CaoDoLap", "PropMep_MountHeight", "Cao độ lắp (mm)", RangBuoc.KhongAm,
                    x => x.MountHeightMm, (x, v) => x.MountHeightMm = v);
                break;

            case AecDuctRun d:
                yield return TenTuyen<AecDuctRun>(x => x.Tag, (x, v) => x.Tag = v);
                if (d.Shape == DuctShape.Round)
                    yield return TruongSo<AecDuctRun>("DuongKinh", "PropMep_Diameter", "Đường kính (mm)", RangBuoc.Duong,
                        x => x.DiameterMm, (x, v) => x.DiameterMm = v);
                else
                {
                    yield return TruongSo<AecDuctRun>("Rong", "PropMep_Width", "Rộng (mm)", RangBuoc.Duong,
                        x => x.WidthMm, (x, v) => x.WidthMm = v);
                    yield return TruongSo<AecDuctRun>("Cao", "PropMep_Height", "Cao (mm)", RangBuoc.Duong,
                        x => x.HeightMm, (x, v) => x.HeightMm = v);
                }
                yield return DayDau<AecDuctRun>(x => x.DeclaredStartInvertMm, (x, v) => x.DeclaredStartInvertMm = v);
                yield return DayCuoi<AecDuctRun>(x => x.DeclaredEndInvertMm, (x, v) => x.DeclaredEndInvertMm = v);
                break;

            case AecCableTray:
                yield return TenTuyen<AecCableTray>(x => x.Tag, (x, v) => x.Tag = v);
                yield return TruongEnum<AecCableTray, CableTrayKind>("LoaiMang", "PropMep_Kind", "Loại",
                    DsLoaiMang, x => x.Kind, (_, x, v) => x.Kind = v);
                yield return TruongSo<AecCableTray>("Rong", "PropMep_Width", "Rộng (mm)", RangBuoc.Duong,
                    x => x.WidthMm, (x, v) => x.WidthMm = v);
                yield return TruongSo<AecCableTray>("Cao", "PropMep_Height", "Cao (mm)", RangBuoc.Duong,
                    x => x.HeightMm, (x, v) => x.HeightMm = v);
                yield return TruongEnum<AecCableTray, CableTrayFinish>("HoanThien", "PropMep_Finish", "Hoàn thiện",
                    DsHoanThien, x => x.Finish, (_, x, v) => x.Finish = v);
                yield return DayDau<AecCableTray>(x => x.DeclaredStartInvertMm, (x, v) => x.DeclaredStartInvertMm = v);
                yield return DayCuoi<AecCableTray>(x => x.DeclaredEndInvertMm, (x, v) => x.DeclaredEndInvertMm = v);
                yield return KhoangNhan<AecCableTray>(x => x.LabelSpacingMm, (x, v) => x.LabelSpacingMm = v);
                break;
        }
    }

    // ===== từng lớp =====

    /// <summary>
    /// Mạch đang nuôi tuyến dây, <b>bằng cách tra</b> trong bản vẽ. Trả về <c>null</c> khi đối
    /// tượng không phải tuyến dây, tuyến chưa gán mạch, hoặc mạch không còn.
    /// </summary>
    private static AecElectricalCircuit? MachCua(ProjectDocument doc, Entity e) =>
        e is AecWireRun w && w.CircuitId != Guid.Empty
            ? doc.ActiveEntities.OfType<AecElectricalCircuit>().FirstOrDefault(m => m.Id == w.CircuitId)
            : null;

    /// <summary>
    /// Danh sách mạch. Giá trị là <c>Id</c>, không phải <c>PlanLabel</c>: nhiều mạch có thể cùng
    /// nhãn, nên Id là khoá an toàn để gán và tra lại; nhãn trùng được thêm "(2)", "(3)"…
    /// </summary>
    private static IReadOnlyList<LuaChonCoDien> DsMach(ProjectDocument doc)
    {
        var ds = new List<LuaChonCoDien> { new("", KhoaChuaGanMach, "(chưa gán)") };
        var dem = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var m in doc.ActiveEntities.OfType<AecElectricalCircuit>())
        {
            var nhan = m.PlanLabel;
            // Counts labels in drawing order: the first "L1" stays "L1", the second becomes "L1
            // (2)", the third "L1 (3)".
            dem[nhan] = dem.GetValueOrDefault(nhan) + 1;
            ds.Add(new(m.Id.ToString(), null, dem[nhan] == 1 ? nhan : $"{nhan} ({dem[nhan]})"));
        }
        return ds;
    }

    /// <summary>Hệ ống — đi qua đường đổi hệ có sẵn.</summary>
    private static void DoiHeOng(CommandContext ctx, AecPipeRun p, PipeSystem moi)
    {
        if (p.SystemKind == moi) return;
        // Màu và nét theo quy ước của hệ mới chỉ khi ống đang đúng quy ước của hệ cũ — màu, nét
        // do người dùng tự đặt thì giữ.
        bool dongQuyTac = p.ColorIndex == QuyTacHeOng.MauMacDinh(p.SystemKind)
            && string.Equals(p.LinetypeName, QuyTacHeOng.KieuNetMacDinh(p.SystemKind), StringComparison.OrdinalIgnoreCase);
        p.SystemKind = moi;
        if (dongQuyTac) PlumbShared.ApMauHe(ctx.Document, p);
    }

    /// <summary>
    /// Đổi đường kính và vật liệu; tên kiểu đổi theo <b>chỉ khi kiểu đang ở dạng tự dựng</b>, còn
    /// tên kiểu người dùng đặt thì giữ.
    /// </summary>
    private static void DoiCoOng(AecPipeRun p, double duongKinh, PipeMaterial vatLieu)
    {
        // Checked before the write, against the old material and diameter, because after the write
        // the auto-built name can no longer be recognised.
        bool tuDung = string.Equals(p.StyleName, TenKieuTuDung(p.Material, p.DiameterMm), StringComparison.Ordinal);
        p.DiameterMm = duongKinh;
        p.Material = vatLieu;
        if (tuDung) p.StyleName = TenKieuTuDung(vatLieu, duongKinh);
    }

    /// <summary>Tên kiểu tự dựng: nhãn vật liệu và đường kính.</summary>
    private static string TenKieuTuDung(PipeMaterial vatLieu, double duongKinh) =>
        $"{new AecPipeRun { Material = vatLieu }.MaterialLabel} D{duongKinh:0}";
    #endregion dựng trường
}
