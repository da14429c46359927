using System.Globalization;
using System.Text;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// BOQ — bảng khối lượng bóc từ bản vẽ.<para/>
///
/// Lý do sống ở đây, không ở <c>Aec.Documents</c>: bóc từ chính các đối tượng bản vẽ (tường trừ lỗ mở,
/// thép đai theo cấu kiện chủ…), mà những luật đó đã nhốt sẵn trong
/// Entities. Đặt BOQ ở Aec là nối vào bộ nhớ đó; đẩy xuống Core thì Core phải phụ thuộc Aec — mà Aec mới
/// là lớp trên. <br/>
/// Có chiều vào (<see cref="Bang"/> đọc tài liệu) nhưng không có chiều ra (chưa sửa toạ độ nào, không <c>Dirty</c>)
/// — tài liệu vẫn sạch sau khi bóc, nên lưu/undo không bị chạm.
/// </summary>
public static class BocKhoiLuong
{
    public const string CapChiTiet = "CHITIET";
    public const string CapTongHangMuc = "TONGHANGMUC";
    public const string CapTong = "TONG";
    public const string CapCanhBao = "CANHBAO";

    /// <summary>
    /// Tên hạng mục — chuỗi đi thẳng vào cột <c>HangMuc</c> của <see cref="Csv"/>; đổi tên là đổi đầu ra.
    /// </summary>
    public const string HangMucMong = "Móng";
    public const string HangMucCot = "Cột";
    public const string HangMucDam = "Dầm";
    public const string HangMucSan = "Sàn";
    public const string HangMucDienTichSan = "Diện tích sàn";
    public const string HangMucTuong = "Khối xây tường";
    public const string HangMucDienTichTuong = "Diện tích tường";
    public const string HangMucThang = "Bê tông thang";
    public const string HangMucDienTichThang = "Diện tích thang";
    public const string HangMucMai = "Bê tông mái";
    public const string HangMucDienTichMai = "Diện tích mái";
    public const string HangMucTran = "Trần";
    public const string HangMucRam = "Ram dốc";
    public const string HangMucLanCan = "Lan can";
    public const string HangMucVachKinh = "Vách kính";
    public const string HangMucMetDaiLanCan = "Mét dài lan can";
    public const string HangMucMetDaiDoVach = "Mét dài đố vách kính";
    public const string HangMucMetDaiMepMai = "Mét dài mép mái";
    public const string HangMucThepDoc = "Thép chịu lực";
    public const string HangMucThepDai = "Thép đai";
    public const string HangMucThietBi = "Thiết bị điện";
    public const string HangMucMach = "Mạch điện";
    public const string HangMucDay = "Dây dẫn";
    public const string HangMucOng = "Ống luồn dây";
    public const string HangMucOngCapLanh = "Ống cấp nước lạnh";
    public const string HangMucOngCapNong = "Ống cấp nước nóng";
    public const string HangMucOngThoat = "Ống thoát nước";
    public const string HangMucOngThongHoi = "Ống thông hơi";
    public const string HangMucOngThoatXi = "Ống thoát xí";
    public const string HangMucOngThoatRua = "Ống thoát rửa";
    public const string HangMucOngThoatMua = "Ống thoát nước mưa";
    public const string HangMucChauRua = "Chậu rửa";
    public const string HangMucXiBet = "Xí bệt";
    public const string HangMucTieuNam = "Tiểu nam";
    public const string HangMucPheuThuSan = "Phễu thu sàn";
    public const string HangMucPheuThuMai = "Phễu thu mái";
    public const string HangMucMayGiat = "Máy giặt";
    public const string HangMucThietBiVeSinhKhac = "Thiết bị vệ sinh khác";

    /// <summary>Hạng mục <b>máng cáp</b> — tên theo loại máng (<see cref="AecCableTray.TenLoai"/>).</summary>
    public static string HangMucMangCap(CableTrayKind loai) => AecCableTray.TenLoai(loai);

    /// <summary>Hạng mục đếm <b>co máng cáp</b> — tách khỏi máng để bóc ra bao nhiêu co.</summary>
    public static string HangMucCoMangCap(CableTrayKind loai) => AecCableTray.TenLoai(loai) + " — co";

    /// <summary>Hạng mục đếm <b>tê máng cáp</b> — cùng lý do với co.</summary>
    public static string HangMucTeMangCap(CableTrayKind loai) => AecCableTray.TenLoai(loai) + " — tê";

    private static IEnumerable<string> HangMucMangCapTheoThuTu()
    {
        foreach (var k in Enum.GetValues<CableTrayKind>())
        {
            yield return HangMucMangCap(k);
            yield return HangMucCoMangCap(k);
            yield return HangMucTeMangCap(k);
        }
    }
    /// <summary>
    /// Group label for elements that have no value for the chosen grouping.
    /// </summary>
    public const string NhomKhongApDung = "(không áp dụng)";

    public const string NhomChuaKhaiMac = "(chưa khai mác)";
    public const string NhomKhongRoTang = "(không rõ tầng)";
    /// <summary>Nhóm ở <see cref="Bang"/>: thang <b>chưa</b> khai chiều dày bản thang.</summary>
    public const string NhomChuaKhaiBanThang = "(chưa khai chiều dày bản thang)";

    /// <summary>Thứ tự dòng trong bảng — theo đúng thứ tự soạn thảo BOQ thủ công, không theo abc.</summary>
    private static readonly string[] ThuTuHangMuc =
    [
        HangMucMong, HangMucCot, HangMucDam, HangMucSan, HangMucDienTichSan,
        HangMucTuong, HangMucDienTichTuong, HangMucThang, HangMucDienTichThang,
        HangMucMai, HangMucDienTichMai, HangMucMetDaiMepMai, HangMucTran,
        HangMucRam, HangMucLanCan, HangMucMetDaiLanCan, HangMucVachKinh, HangMucMetDaiDoVach,
        HangMucThepDoc, HangMucThepDai,
        HangMucThietBi, HangMucMach, HangMucDay, HangMucOng,
        ..HangMucMangCapTheoThuTu(),
        HangMucOngCapLanh, HangMucOngCapNong, HangMucOngThoat, HangMucOngThoatXi,
        HangMucOngThoatRua, HangMucOngThoatMua, HangMucOngThongHoi,
        HangMucChauRua, HangMucXiBet, HangMucTieuNam, HangMucPheuThuSan,
        HangMucPheuThuMai, HangMucMayGiat, HangMucThietBiVeSinhKhac,
    ];

    /// <summary>Tiêu đề cột CSV của một cột khối lượng.</summary>
    public static string TieuDe(CotKhoiLuong cot) => cot switch
    {
        CotKhoiLuong.BeTongM3 => "BeTong_m3",
        CotKhoiLuong.KhoiXayM3 => "KhoiXay_m3",
        CotKhoiLuong.ThepKg => "Thep_kg",
        CotKhoiLuong.DienTichM2 => "DienTich_m2",
        CotKhoiLuong.ChieuDaiM => "ChieuDai_m",
        CotKhoiLuong.DayM => "Day_m",
        CotKhoiLuong.OngM => "Ong_m",
        CotKhoiLuong.ThietBiCai => "ThietBi_cai",
        CotKhoiLuong.MachLo => "Mach_lo",
        CotKhoiLuong.OngNuocM => "OngNuoc_m",
        CotKhoiLuong.ThietBiVeSinhCai => "ThietBiVS_cai",
        CotKhoiLuong.MangCapM => "MangCap_m",
        CotKhoiLuong.PhuKienMangCapCai => "PhuKienMangCap_cai",
        _ => throw new ArgumentOutOfRangeException(nameof(cot), cot, "Cột khối lượng chưa có tên."),
    };

    /// <summary>Số chữ số thập phân khi làm tròn một cột: khối/diện tích 3, chiều dài/khối lượng thép 2, đếm cái 0.</summary>
    public static int SoChuSo(CotKhoiLuong cot) => cot switch
    {
        CotKhoiLuong.BeTongM3 or CotKhoiLuong.KhoiXayM3 or CotKhoiLuong.DienTichM2 => 3,
        CotKhoiLuong.ThepKg or CotKhoiLuong.ChieuDaiM or CotKhoiLuong.DayM or CotKhoiLuong.OngM
            or CotKhoiLuong.OngNuocM or CotKhoiLuong.MangCapM => 2,
        _ => 0,
    };

    /// <summary>
    /// Any value other than the three named ones, including DuongKinhThep, is labelled as a bar
    /// diameter.
    /// </summary>
    public static string TenGop(KieuGopKhoiLuong gop) => gop switch
    {
        KieuGopKhoiLuong.Tang => "tầng",
        KieuGopKhoiLuong.MacBeTong => "mác bê tông",
        KieuGopKhoiLuong.TietDien => "tiết diện",
        _ => "đường kính thép",
    };

    /// <summary>Đọc kiểu gộp từ chữ viết tắt: T, M, TD, DK (không phân biệt hoa thường).</summary>
    public static bool TryDocKieuGop(string text, out KieuGopKhoiLuong gop)
    {
        // Tang is the default, so "T" returns true with no further assignment. On false, gop is
        // still set to Tang.
        gop = KieuGopKhoiLuong.Tang;
        // A null input is treated as empty, and surrounding spaces are ignored. For example " td "
        // reads as TietDien.
        var s = (text ?? "").Trim();
        if (s.Equals("T", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (s.Equals("M", StringComparison.OrdinalIgnoreCase))
        {
            gop = KieuGopKhoiLuong.MacBeTong;
            return true;
        }
        if (s.Equals("TD", StringComparison.OrdinalIgnoreCase))
        {
            gop = KieuGopKhoiLuong.TietDien;
            return true;
        }
        if (s.Equals("DK", StringComparison.OrdinalIgnoreCase))
        {
            gop = KieuGopKhoiLuong.DuongKinhThep;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Bảng khối lượng: mỗi hạng mục một dòng chi tiết cho mỗi nhóm, một dòng tổng hạng mục, rồi dòng cảnh báo
    /// thang chưa khai bản thang (nếu có) và dòng tổng cộng.
    /// </summary>
    public static IReadOnlyList<DongKhoiLuong> Bang(ProjectDocument doc, KieuGopKhoiLuong gop, double drawingDefaultHeightMm = 3000)
    {
        var gom = new Dictionary<(string HangMuc, string Nhom), (CotKhoiLuong Cot, double GiaTri, int SoCauKien)>();
        var tenTang = new Dictionary<Guid, string>();
        var tangTheoId = new Dictionary<Guid, Level>();
        foreach (var tang in doc.Levels)
        {
            tenTang[tang.Id] = tang.Name;
            tangTheoId[tang.Id] = tang;
        }

        var soThangChuaKhai = 0;
        foreach (var nha in doc.Constructs)
        {
            // A construct whose LevelId is not among doc.Levels is grouped as "(không rõ tầng)".
            // tangNha then stays null and falls through to the height defaults.
            var tenTangNha = tenTang.TryGetValue(nha.LevelId, out var ten) ? ten : NhomKhongRoTang;
            tangTheoId.TryGetValue(nha.LevelId, out var tangNha);

            // Only entities that RebarHost can describe go into this map. A stirrup whose host is
            // missing here gets a mass of 0 in DongCua, but it still adds a row and a count.
            var cauKien = new Dictionary<Guid, Entity>();
            foreach (var e in nha.Entities)
            {
                if (RebarHost.TryDescribe(e, out _))
                {
                    cauKien[e.Id] = e;
                }
            }
            // Walls subtract every opening in the construct, not only their own, so this list is
            // shared by every wall of the construct.
            var oMo = nha.Entities.OfType<AecHostedOpening>().ToList();
            var nc = new NgoaiCanh(oMo, tangNha, doc.Levels, drawingDefaultHeightMm);
            var mangCap = nha.Entities.OfType<AecCableTray>().ToList();
            // Fittings are counted once per construct from all its trays together and then looked
            // up by the id of the tray that owns each one. With no trays the lookup stays null and
            // DongMangCap yields only the length row.
            var phuKien = mangCap.Count == 0 ? null : PhuKienMangCapDem.Dem(mangCap).ToLookup(p => p.Chu.Id);

            foreach (var e in nha.Entities)
            {
                // Stairs without a declared waist thickness are counted before grouping so that
                // Bang can add one warning row. They still give their area rows, but DongCua
                // yields no concrete for them.
                if (e is AecStair thang && !thang.DaKhaiBanThang)
                {
                    soThangChuaKhai++;
                }

                if (e is AecCableTray may)
                {
                    foreach (var (hangMuc, nhom, cot, giaTri) in DongMangCap(may, tenTangNha, gop, phuKien))
                    {
                        gom.TryGetValue((hangMuc, nhom), out var cu);
                        // Each tray line adds 1 to the element count of its (item, group) key, so
                        // a tee or elbow row counts one per fitting, while the length row counts
                        // one per tray.
                        gom[(hangMuc, nhom)] = (cot, cu.GiaTri + LanhManh(giaTri), cu.SoCauKien + 1);
                    }
                    continue;
                }

                var nhomCua = NhomCua(e, tenTangNha, gop);
                foreach (var (hangMuc, cot, giaTri) in DongCua(e, cauKien, nc))
                {
                    gom.TryGetValue((hangMuc, nhomCua), out var cu);
                    gom[(hangMuc, nhomCua)] = (cot, cu.GiaTri + LanhManh(giaTri), cu.SoCauKien + 1);
                }
            }
        }

        var dong = new List<DongKhoiLuong>();
        var tongCot = new Dictionary<CotKhoiLuong, double>();
        foreach (var cot in Enum.GetValues<CotKhoiLuong>())
        {
            // Every column is seeded with 0, so the grand total row always fills every CSV cell,
            // even for columns no element used.
            tongCot[cot] = 0;
        }
        var tongSoCauKien = 0;

        // Only items listed in ThuTuHangMuc reach the table. A name produced in DongCua but
        // missing from that list is summed in gom and then silently dropped.
        foreach (var hangMuc in ThuTuHangMuc)
        {
            // Groups are sorted ordinally so the output order does not depend on dictionary order
            // or culture. As a result, names in parentheses such as "(không rõ tầng)" sort before
            // most letters.
            var cacNhom = gom
                .Where(kv => kv.Key.HangMuc == hangMuc)
                .OrderBy(kv => kv.Key.Nhom, StringComparer.Ordinal)
                .ToList();
            if (cacNhom.Count == 0)
            {
                continue;
            }

            // Every group of one item gets the column of its first group. This holds because each
            // item name is always emitted with a single column in DongCua and DongMangCap.
            var cot = cacNhom[0].Value.Cot;
            double cong = 0;
            var soCauKien = 0;
            foreach (var kv in cacNhom)
            {
                // Each detail value is rounded before it is summed, so the item total equals the
                // sum of the printed rows. For example 1.2344 + 1.2344 prints as 1.234 + 1.234 =
                // 2.468, not 2.469. AwayFromZero turns 0.0005 into 0.001.
                var giaTri = Math.Round(kv.Value.GiaTri, SoChuSo(cot), MidpointRounding.AwayFromZero);
                dong.Add(new DongKhoiLuong
                {
                    Cap = CapChiTiet,
                    HangMuc = hangMuc,
                    Nhom = kv.Key.Nhom,
                    SoCauKien = kv.Value.SoCauKien,
                    GiaTri = new Dictionary<CotKhoiLuong, double> { [cot] = giaTri },
                });
                cong += giaTri;
                soCauKien += kv.Value.SoCauKien;
            }

            dong.Add(new DongKhoiLuong
            {
                Cap = CapTongHangMuc,
                HangMuc = hangMuc,
                Nhom = "",
                SoCauKien = soCauKien,
                GiaTri = new Dictionary<CotKhoiLuong, double> { [cot] = cong },
            });
            // The grand total adds together item totals that share a column, so for example all
            // concrete items end up in one BeTong_m3 figure.
            tongCot[cot] += cong;
            tongSoCauKien += soCauKien;
        }

        // The warning row comes after all item rows and before the grand total. It has an empty
        // value map, so every quantity cell is blank in the CSV.
        if (soThangChuaKhai > 0)
        {
            dong.Add(new DongKhoiLuong
            {
                Cap = CapCanhBao,
                HangMuc = HangMucThang,
                Nhom = NhomChuaKhaiBanThang,
                SoCauKien = soThangChuaKhai,
                GiaTri = new Dictionary<CotKhoiLuong, double>(),
            });
        }
        dong.Add(new DongKhoiLuong
        {
            Cap = CapTong,
            HangMuc = "TỔNG CỘNG",
            Nhom = "",
            SoCauKien = tongSoCauKien,
            GiaTri = tongCot,
        });
        return dong;
    }

    /// <summary>Bảng ở dạng CSV: một cột cho mỗi <see cref="CotKhoiLuong"/>, ô trống nơi dòng không có giá trị.</summary>
    public static string Csv(ProjectDocument doc, KieuGopKhoiLuong gop, double drawingDefaultHeightMm = 3000)
    {
        var cacCot = Enum.GetValues<CotKhoiLuong>();
        var sb = new StringBuilder();
        // The header and every row take columns in enum order, so the two always line up. Adding a
        // CotKhoiLuong value needs a matching case in TieuDe, or it throws.
        sb.AppendLine(string.Join(',', new[] { "Cap", "HangMuc", "GopTheo", "Nhom", "SoCauKien" }.Concat(cacCot.Select(TieuDe))));
        // The grouping name is repeated on every row so that a single exported row can be read on
        // its own.
        var tenGop = TenGop(gop);
        foreach (var dong in Bang(doc, gop, drawingDefaultHeightMm))
        {
            var oCsv = new List<string>
            {
                O(dong.Cap), O(dong.HangMuc), O(tenGop), O(dong.Nhom),
                dong.SoCauKien.ToString(CultureInfo.InvariantCulture),
            };
            foreach (var cot in cacCot)
            {
                // A column the row does not carry is written as an empty cell, not 0. Values are
                // printed with the same digit count used for rounding in Bang.
                oCsv.Add(dong.GiaTri.TryGetValue(cot, out var v) ? So(v, SoChuSo(cot)) : "");
            }
            sb.AppendLine(string.Join(',', oCsv));
        }
        return sb.ToString();
    }

    /// <summary><see cref="Csv"/> mã hoá UTF-8 có BOM ở đầu.</summary>
    public static byte[] CsvUtf8Bom(ProjectDocument doc, KieuGopKhoiLuong gop, double drawingDefaultHeightMm = 3000)
    {
        // Passing true makes GetPreamble return the BOM. GetBytes never emits it, so the BOM is
        // copied in front by hand. Spreadsheet tools use it to read the Vietnamese text as UTF-8.
        var utf8 = new UTF8Encoding(true);
        var than = utf8.GetBytes(Csv(doc, gop, drawingDefaultHeightMm));
        var bom = utf8.GetPreamble();
        var ketQua = new byte[bom.Length + than.Length];
        Buffer.BlockCopy(bom, 0, ketQua, 0, bom.Length);
        Buffer.BlockCopy(than, 0, ketQua, bom.Length, than.Length);
        return ketQua;
    }

    /// <summary>Số thép đai mồ côi — cấu kiện chủ không có hoặc không mô tả được hình dạng.</summary>
    public static int SoDaiMoCoi(ProjectDocument doc)
    {
        var so = 0;
        foreach (var nha in doc.Constructs)
        {
            var cauKien = new HashSet<Guid>();
            foreach (var e in nha.Entities)
            {
                if (RebarHost.TryDescribe(e, out _))
                {
                    cauKien.Add(e.Id);
                }
            }
            // The same host test as in Bang is used, so this count equals the stirrups that Bang
            // reports with a mass of 0.
            so += nha.Entities.OfType<AecStirrup>().Count(d => !cauKien.Contains(d.HostMemberId));
        }
        return so;
    }

    /// <summary>
    /// This counts what Bang's warning row counts, but across the whole document without going
    /// through grouping.
    /// </summary>
    public static int SoThangChuaKhaiBanThang(ProjectDocument doc) =>
        doc.Constructs.Sum(nha => nha.Entities.OfType<AecStair>().Count(t => !t.DaKhaiBanThang));

    public static int SoThangCoBeTong(ProjectDocument doc) =>
        doc.Constructs.Sum(nha => nha.Entities.OfType<AecStair>().Count(t => t.DaKhaiBanThang));

    /// <summary>Các dòng khối lượng của một phần tử (trừ máng cáp — xem <see cref="DongMangCap"/>).</summary>
    private static IEnumerable<(string HangMuc, CotKhoiLuong Cot, double GiaTri)> DongCua(
        Entity e, IReadOnlyDictionary<Guid, Entity> cauKien, NgoaiCanh nc)
    {
        switch (e)
        {
            case AecWall tuong:
            {
                var cao = tuong.EffectiveHeightMm(nc.Tang, nc.MacDinhBanVeMm);
                yield return (HangMucTuong, CotKhoiLuong.KhoiXayM3, tuong.BodyVolumeM3(cao, nc.OMo));
                // The area comes back in mm², and dividing by 1e6 gives m². For example 3000 ×
                // 4000 mm = 12 m².
                yield return (HangMucDienTichTuong, CotKhoiLuong.DienTichM2, tuong.NetFaceAreaMm2(cao, nc.OMo) / 1e6);
                break;
            }
            case AecStair thang:
            {
                // The rise falls back, in order, through the stair's level, every level, and the
                // drawing default height.
                var cao = thang.EffectiveRiseMm(nc.Tang, nc.MoiTang, nc.MacDinhBanVeMm);
                yield return (HangMucDienTichThang, CotKhoiLuong.DienTichM2, (thang.TreadAreaMm2 + thang.RiserAreaMm2(cao)) / 1e6);
                if (thang.DaKhaiBanThang)
                {
                    yield return (HangMucThang, CotKhoiLuong.BeTongM3, thang.ConcreteVolumeM3(cao));
                }
                break;
            }
            case AecRoof mai:
                yield return (HangMucMai, CotKhoiLuong.BeTongM3, mai.ConcreteVolumeM3);
                yield return (HangMucDienTichMai, CotKhoiLuong.DienTichM2, mai.SurfaceAreaMm2 / 1e6);
                // Lengths in mm are divided by 1000 to give metres. The railing's RailLengthM is
                // already in metres, so it is not divided.
                yield return (HangMucMetDaiMepMai, CotKhoiLuong.ChieuDaiM, mai.EaveLengthMm / 1000.0);
                break;
            case AecRailing lanCan:
                yield return (HangMucLanCan, CotKhoiLuong.DienTichM2, lanCan.PanelAreaMm2 / 1e6);
                yield return (HangMucMetDaiLanCan, CotKhoiLuong.ChieuDaiM, lanCan.RailLengthM);
                break;
            case AecCurtainWall vach:
                yield return (HangMucVachKinh, CotKhoiLuong.DienTichM2, vach.GlassAreaMm2(nc.ChieuCaoTangMm) / 1e6);
                yield return (HangMucMetDaiDoVach, CotKhoiLuong.ChieuDaiM, vach.MullionLengthMm(nc.ChieuCaoTangMm) / 1000.0);
                break;
            case AecFoundation mong:
                yield return (HangMucMong, CotKhoiLuong.BeTongM3, mong.ConcreteVolumeM3);
                break;
            case AecColumn cot:
                yield return (HangMucCot, CotKhoiLuong.BeTongM3, cot.VolumeM3);
                break;
            case AecBeam dam:
                yield return (HangMucDam, CotKhoiLuong.BeTongM3, dam.VolumeM3);
                break;
            case AecSlab san:
                yield return (HangMucSan, CotKhoiLuong.BeTongM3, san.ConcreteVolumeM3);
                yield return (HangMucDienTichSan, CotKhoiLuong.DienTichM2, san.AreaMm2 / 1e6);
                break;
            case AecCeiling tran:
                yield return (HangMucTran, CotKhoiLuong.DienTichM2, tran.AreaMm2 / 1e6);
                break;
            case AecRamp ram:
                yield return (HangMucRam, CotKhoiLuong.DienTichM2, ram.SurfaceAreaMm2 / 1e6);
                break;
            case AecRebar thep:
                yield return (HangMucThepDoc, CotKhoiLuong.ThepKg, thep.MassKg);
                break;
            case AecStirrup dai:
            {
                cauKien.TryGetValue(dai.HostMemberId, out var chu);
                var khoiLuong = RebarHost.TryDescribe(chu, out var hinh) ? dai.MassKg(hinh) : 0;
                yield return (HangMucThepDai, CotKhoiLuong.ThepKg, khoiLuong);
                break;
            }
            case AecElectricalDevice thietBi:
                // Negative quantities are clamped to 0 so they cannot lower the count.
                yield return (HangMucThietBi, CotKhoiLuong.ThietBiCai, Math.Max(0, thietBi.Quantity));
                break;
            case AecElectricalCircuit:
                // Each circuit is counted as one, whatever it carries.
                yield return (HangMucMach, CotKhoiLuong.MachLo, 1);
                break;
            case AecWireRun day:
                yield return (HangMucDay, CotKhoiLuong.DayM, day.ConductorLengthMm / 1000.0);
                // Conduit length is added only when a conduit diameter is set. Wire length is
                // always added.
                if (day.ConduitDiameterMm > 0)
                {
                    yield return (HangMucOng, CotKhoiLuong.OngM, day.TotalRunLengthMm / 1000.0);
                }
                break;
            case AecPipeRun ong:
                // Pipes use their true length, not the plan length, so sloped runs are not
                // under-counted.
                yield return (HangMucCuaHeOng(ong.SystemKind), CotKhoiLuong.OngNuocM, ong.TrueLengthMm / 1000.0);
                break;
            case AecPlumbingFixture veSinh:
                yield return (HangMucCuaThietBiVeSinh(veSinh.Kind), CotKhoiLuong.ThietBiVeSinhCai, Math.Max(0, veSinh.Quantity));
                break;
        }
    }

    /// <summary>
    /// Các dòng của một máng cáp: chiều dài theo kích cỡ, cộng một dòng cho mỗi co/tê của nó.
    /// </summary>
    /// <remarks>
    /// Tách khỏi <see cref="DongCua"/> vì nhóm ở đây theo kích cỡ máng khi gộp theo tiết diện, theo tầng khi gộp
    /// theo tầng, và không áp dụng cho các kiểu gộp khác.
    /// </remarks>
    private static IEnumerable<(string HangMuc, string Nhom, CotKhoiLuong Cot, double GiaTri)> DongMangCap(
        AecCableTray m, string tang, KieuGopKhoiLuong gop, System.Linq.ILookup<Guid, PhuKienMangCap>? phuKien)
    {
        // The finish label is appended only when it is non-empty, for example "200x50" plus "
        // HDG".
        var kichCo = $"{m.SizeLabel}{(m.FinishLabel.Length > 0 ? " " + m.FinishLabel : "")}";
        yield return (HangMucMangCap(m.Kind), Xep(kichCo), CotKhoiLuong.MangCapM, m.TrueLengthMm / 1000.0);

        if (phuKien is null)
        {
            yield break;
        }

        foreach (var pk in phuKien[m.Id])
        {
            if (pk.LaTe)
            {
                yield return (HangMucTeMangCap(m.Kind), Xep(kichCo), CotKhoiLuong.PhuKienMangCapCai, 1);
            }
            else
            {
                // Elbows are grouped by size and by their angle rounded to whole degrees, so 89.6°
                // and 90.4° share the "· 90°" group. Tees are grouped by size only.
                yield return (HangMucCoMangCap(m.Kind),
                              Xep(kichCo + " · " + Math.Round(pk.GocDo).ToString("0", CultureInfo.InvariantCulture) + "°"),
                              CotKhoiLuong.PhuKienMangCapCai, 1);
            }
        }

        // Trays have no grade or bar diameter, so those groupings fall into "(không áp dụng)".
        // Storey grouping uses the construct's level name.
        string Xep(string theoTietDien) => gop switch
        {
            KieuGopKhoiLuong.Tang => tang,
            KieuGopKhoiLuong.TietDien => theoTietDien,
            _ => NhomKhongApDung,
        };
    }

    /// <summary>Hạng mục ống nước theo <b>hệ</b> ống; hệ khác rơi vào ống thông hơi.</summary>
    private static string HangMucCuaHeOng(PipeSystem he) => he switch
    {
        PipeSystem.ColdSupply => HangMucOngCapLanh,
        PipeSystem.HotSupply => HangMucOngCapNong,
        PipeSystem.Drain => HangMucOngThoat,
        PipeSystem.SoilDrain => HangMucOngThoatXi,
        PipeSystem.WasteDrain => HangMucOngThoatRua,
        PipeSystem.StormDrain => HangMucOngThoatMua,
        _ => HangMucOngThongHoi,
    };

    /// <summary>Mỗi loại thiết bị vệ sinh một hạng mục — gộp chung là đếm lẫn chậu rửa với xí bệt.</summary>
    private static string HangMucCuaThietBiVeSinh(PlumbingFixtureKind loai) => loai switch
    {
        PlumbingFixtureKind.Lavatory => HangMucChauRua,
        PlumbingFixtureKind.WaterCloset => HangMucXiBet,
        PlumbingFixtureKind.Urinal => HangMucTieuNam,
        PlumbingFixtureKind.FloorDrain => HangMucPheuThuSan,
        PlumbingFixtureKind.WashingMachine => HangMucMayGiat,
        PlumbingFixtureKind.RoofDrain => HangMucPheuThuMai,
        _ => HangMucThietBiVeSinhKhac,
    };

    /// <summary>
    /// Grouping applies per element, so one item can mix real groups with "(không áp dụng)" groups.
    /// </summary>
    private static string NhomCua(Entity e, string tang, KieuGopKhoiLuong gop) => gop switch
    {
        KieuGopKhoiLuong.Tang => tang,
        KieuGopKhoiLuong.MacBeTong => MacCua(e),
        KieuGopKhoiLuong.TietDien => TietDienCua(e),
        _ => DuongKinhCua(e),
    };

    private static string MacCua(Entity e) => e switch
    {
        AecFoundation mong => Mac(mong.ConcreteGrade),
        AecColumn cot => Mac(cot.EffectiveConcreteGrade),
        AecBeam dam => Mac(dam.EffectiveConcreteGrade),
        AecRebar thep => Mac(thep.ConcreteGrade),
        AecSlab san => Mac(san.ConcreteGrade),
        AecStirrup dai => Mac(dai.ConcreteGrade),
        AecRoof mai => Mac(mai.ConcreteGrade),
        AecStair thang => Mac(thang.ConcreteGrade),
        _ => NhomKhongApDung,
    };

    /// <summary>
    /// A blank or missing grade is grouped as "(chưa khai mác)". Other text is only trimmed, so
    /// "B20" and "b20" stay in separate groups.
    /// </summary>
    private static string Mac(string? mac) =>
        !string.IsNullOrWhiteSpace(mac) ? mac.Trim() : NhomChuaKhaiMac;

    private static string TietDienCua(Entity e) => e switch
    {
        AecFoundation mong => mong.SizeLabel,
        AecColumn cot => cot.SectionLabel,
        AecBeam dam => dam.SectionLabel,
        AecSlab san => "dày " + So(san.ThicknessMm, 0),
        AecCeiling tran => "dày " + So(tran.ThicknessMm, 0),
        AecRamp ram => "rộng " + So(ram.WidthMm, 0),
        AecWall tuong => "dày " + So(tuong.Thickness, 0),
        AecRoof mai => "dày " + So(mai.ThicknessMm, 0),
        AecRailing lanCan => "dày " + So(lanCan.ThicknessMm, 0),
        AecCurtainWall vach => "bước đố " + So(vach.MullionSpacing, 0),
        AecStair thang => thang.DaKhaiBanThang ? "bản dày " + So(thang.WaistThicknessMm, 0) : NhomChuaKhaiBanThang,
        AecRebar thep => thep.Label,
        AecStirrup dai => dai.Label,
        AecWireRun day => Chuoi(day.StyleName),
        AecPipeRun ong => ong.MaterialLabel + " D" + ong.DiameterMm.ToString("0.#", CultureInfo.InvariantCulture),
        AecPlumbingFixture veSinh => Chuoi(veSinh.StyleName),
        _ => NhomKhongApDung,
    };

    /// <summary>
    /// Grouping by diameter applies only to reinforcement. For example 12.0 prints as "Ø12" and
    /// 12.5 as "Ø12.5", while every other element goes to "(không áp dụng)".
    /// </summary>
    private static string DuongKinhCua(Entity e) =>
        e is AecReinforcement thep
            ? "Ø" + thep.DiameterMm.ToString("0.#", CultureInfo.InvariantCulture)
            : NhomKhongApDung;

    private static string Chuoi(string? s) =>
        !string.IsNullOrWhiteSpace(s) ? s.Trim() : NhomKhongApDung;

    /// <summary>Giá trị không hữu hạn (NaN, vô cực) tính là 0 để không làm hỏng tổng.</summary>
    private static double LanhManh(double v) => double.IsFinite(v) ? v : 0;

    /// <summary>
    /// Formatting uses the invariant culture, so the decimal separator is always "." and a comma
    /// can never break the CSV columns.
    /// </summary>
    private static string So(double v, int soChuSo) =>
        v.ToString("F" + soChuSo.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

    /// <summary>
    /// Text cells go through CsvGhi.O, while numbers are written directly because they never
    /// contain a comma.
    /// </summary>
    private static string O(string value) => GalbeLix.Core.Commands.CsvGhi.O(value);

    /// <summary>
    /// Ngoại cảnh mà một phần tử <b>cần nhưng không chứa</b>: lỗ mở của công trình, tầng của nó, mọi tầng
    /// và chiều cao mặc định của bản vẽ — phải chở cùng mỗi lần qua <see cref="DongCua"/>.<para/>
    ///
    /// <b><see cref="OMo"/> là mọi lỗ mở của công trình</b>, không lọc theo bức tường đang bóc.
    /// </summary>
    private readonly record struct NgoaiCanh(
        IReadOnlyList<AecHostedOpening> OMo,
        Level? Tang,
        IReadOnlyList<Level> MoiTang,
        double MacDinhBanVeMm)
    {
        /// <summary>Chiều cao tầng — xem <see cref="LevelHeights.StoreyHeightMm"/>.</summary>
        public double ChieuCaoTangMm => LevelHeights.StoreyHeightMm(Tang, MacDinhBanVeMm);
    }

}
