using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>
/// M6.7 — nguồn dữ liệu cho các hộp thả màu/kiểu nét/độ dày trên Ribbon: áp giá trị
/// cho đối tượng được chọn hoặc, khi không có selection, cho nét vẽ sau; kèm danh sách
/// hiển thị và chữ chú thích nhanh. Tính thuần, không WPF.
/// </summary>
public static class ThuocTinhRibbon
{
    /// <summary>Màu có TÊN (AutoCAD ACI) trong hộp thả màu.</summary>
    private static readonly (string Ten, int Aci)[] MauCoTen =
    {
        ("ByLayer", 256),
        ("ByBlock", 0),
        ("Red", 1), ("Yellow", 2), ("Green", 3), ("Cyan", 4),
        ("Blue", 5), ("Magenta", 6), ("White", 7),
    };

    /// <summary>Độ dày nét chuẩn AutoCAD (mm) cho hộp thả “Lineweight”.</summary>
    private static readonly double[] BeDayChuan = { 0.09, 0.13, 0.18, 0.25, 0.35, 0.50, 0.70, 1.00 };

    /// <summary>Độ dày nét lớn nhất được nhận (mm).</summary>
    private const double BeDayToiDa = 2.11;

    /// <summary>
    /// Màu RGB xem trước cho ô màu trên Ribbon: ByLayer dùng màu lớp, ByBlock hiện trắng,
    /// số ACI hợp lệ tra bảng màu ACI, còn lại xám.
    /// </summary>
    public static (byte R, byte G, byte B) MauXemTruoc(string? ten, (byte, byte, byte) mauLop)
    {
        string ns = (ten ?? "").Trim();
        if (ns.Length == 0)
        {
            // An empty or blank name previews as grey, like an unknown value.
            return (128, 128, 128);
        }

        if (ns.Equals("ByLayer", StringComparison.OrdinalIgnoreCase))
        {
            return mauLop;
        }

        if (ns.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
        {
            return (255, 255, 255);
        }

        // Only ACI 1–255 have a palette colour; anything unparsable or outside that range previews
        // as grey.
        if (!AciColor.TryParse(ns, out int aciXem, out _) || aciXem is < 1 or > 255)
        {
            return (128, 128, 128);
        }

        return AciPalette.Rgb(aciXem);
    }

    /// <summary>Màu RGB của layer: Truecolor nếu có, không thì theo ACI.</summary>
    public static (byte R, byte G, byte B) MauCuaLop(Layer? lop)
    {
        if (lop == null)
        {
            // With no layer the preview falls back to white, the colour of ACI 7.
            return (255, 255, 255); // ACI 7.
        }

        if (lop.TrueColorRgb is int rgb)
        {
            // TrueColorRgb packs red in bits 16–23, green in 8–15 and blue in 0–7, e.g. 0xFF8000
            // gives (255, 128, 0).
            return ((byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF));
        }

        return AciPalette.Rgb(lop.ColorIndex);
    }

    /// <summary>Tên hiển thị của mục ACI — dùng chung cho hộp thả và dòng lệnh.</summary>
    public static string TenMau(int aci) =>
        MauCoTen.FirstOrDefault(m => m.Aci == aci).Ten ?? aci.ToString(CultureInfo.InvariantCulture);

    /// <summary>Chữ hiển thị của độ dày (mm) — 0 là ByLayer.</summary>
    public static string TenBeDay(double mm) =>
        mm <= 0 ? "ByLayer" : mm.ToString("0.00", CultureInfo.InvariantCulture) + " mm";

    /// <summary>
    /// Danh sách màu: các tên quen + giá trị đang có (nếu chưa nằm trong danh sách thì
    /// THÊM vào — hộp thả phải phản ánh đúng trạng thái).
    /// </summary>
    public static IReadOnlyList<string> DanhSachMau(string? giaTriDangCo)
    {
        var ds = MauCoTen.Select(m => m.Ten).ToList();
        // The current value is appended when missing so the drop-down can display a selection that
        // holds an unnamed colour; the comparison ignores case to avoid a duplicate "bylayer".
        if (!string.IsNullOrEmpty(giaTriDangCo) && !ds.Contains(giaTriDangCo, StringComparer.OrdinalIgnoreCase))
        {
            ds.Add(giaTriDangCo);
        }

        return ds;
    }

    /// <summary>Danh sách độ dày cho hộp thả.</summary>
    public static IReadOnlyList<string> DanhSachBeDay() =>
        ["ByLayer", .. BeDayChuan.Select(TenBeDay)];

    /// <summary>
    /// Áp màu: có selection thì đổi cho các đối tượng được chọn; không selection thì
    /// đổi MÀU HIỆN HÀNH cho nét vẽ sau. Giá trị không parse được ⇒ không đổi gì, chỉ báo.
    /// </summary>
    public static bool ApMau(CommandContext ctx, string giaTri)
    {
        if (giaTri == null || !AciColor.TryParse(giaTri, out int aci, out _))
        {
            ctx.Msg("Màu: giá trị không hợp lệ.");
            return false;
        }

        var chon = ctx.Document.SelectedEntities().ToList();
        if (chon.Count == 0)
        {
            ctx.Settings.CurrentColorIndex = aci;
            ctx.Msg("Màu cho nét vẽ sau: " + TenMau(aci));
            return true;
        }

        // Only entities whose colour actually differs are passed on, and nothing is called when
        // all already match.
        var doi = chon.Where(e => e.ColorIndex != aci).ToList();
        if (doi.Count > 0)
        {
            ColorCommand.AssignToEntities(ctx, doi, aci);
        }

        return true;
    }

    /// <summary>
    /// Áp kiểu nét: có selection thì đổi cho đối tượng được chọn
    /// (<see cref="KieuNetTuDanhSach.DoiChoDoiTuong"/>); không selection thì đổi KIỂU
    /// HIỆN HÀNH cho nét vẽ sau (<c>CELTYPE</c>, và kiểu hiện hành của tài liệu khi là
    /// kiểu thường). Tên lạ ⇒ báo, không đổi gì.
    /// </summary>
    public static bool ApKieuNet(CommandContext ctx, string giaTri)
    {
        var doc = ctx.Document;
        if (!KieuNetTuDanhSach.ChuanHoa(doc, giaTri, true, out var ten, out var loi))
        {
            ctx.Msg(loi);
            return false;
        }

        var sel = doc.SelectedEntities().ToList();
        if (sel.Count > 0)
        {
            KieuNetTuDanhSach.DoiChoDoiTuong(ctx, sel, ten);
            return true;
        }

        // Hiện hành cho nét vẽ SAU.
        if (LinetypeLibrary.LaByLayer(ten))
        {
            ctx.Settings.CeLtype = "BYLAYER";
        }
        else if (ten.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Settings.CeLtype = "BYBLOCK";
        }
        else
        {
            ctx.Settings.CeLtype = ten;
            doc.Linetypes.SetCurrent(ten);
        }

        ctx.Msg("Kiểu nét cho nét vẽ sau: " + ten);
        return true;
    }

    /// <summary>
    /// Áp độ dày: nhận ByLayer hoặc số mm trong (0, 2.11], còn lại ⇒ báo, không đổi.
    /// Có selection thì đổi cho đối tượng; không selection thì đổi ĐỘ DÀY HIỆN HÀNH cho
    /// nét vẽ sau.
    /// </summary>
    public static bool ApBeDay(CommandContext ctx, string giaTri)
    {
        if (!DocBeDay(giaTri, out double mm))
        {
            ctx.Msg("Độ dày nét: giá trị không hợp lệ — chọn ByLayer hoặc số mm từ 0 tới " + BeDayToiDa.ToString(CultureInfo.InvariantCulture) + ".");
            return false;
        }

        var chon = ctx.Document.SelectedEntities().ToList();
        if (chon.Count == 0)
        {
            ctx.Settings.CurrentLineweight = mm;
            ctx.Msg("Độ dày nét cho nét vẽ sau: " + TenBeDay(mm));
            return true;
        }

        // A 1e-9 tolerance keeps float noise from counting a lineweight as changed.
        var doi = chon.Where(e => Math.Abs(e.LineweightMm - mm) > 1e-9).ToList();
        if (doi.Count > 0)
        {
            LweightCommand.AssignToEntities(ctx, doi, mm);
        }

        return true;
    }

    /// <summary>Phân giải giá trị hộp thả độ dày: ByLayer ⇒ 0, chữ mm (có thể kèm “mm”)
    /// ⇒ số, ngoài miền ⇒ false.</summary>
    private static bool DocBeDay(string? giaTri, out double mm)
    {
        mm = 0;
        string ns = (giaTri ?? "").Trim();
        if (ns.Length == 0)
        {
            return false;
        }

        if (LinetypeLibrary.LaByLayer(ns))
        {
            return true;
        }

        if (ns.EndsWith("mm", StringComparison.OrdinalIgnoreCase))
        {
            // A trailing "mm" is removed so the drop-down's own labels such as "0.25 mm" parse
            // back to 0.25.
            ns = ns[..^2].Trim();
        }

        // AllowDecimalPoint rejects signs, thousands separators and exponents; zero is refused
        // because 0 is reserved for ByLayer, and values above 2.11 fail.
        return double.TryParse(ns, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out mm)
            && mm is > 0 and <= BeDayToiDa;
    }

    /// <summary>
    /// M6.7 — tên loại HIỂN THỊ của entity: bỏ tiền tố “Cad”/“Aec” khỏi loại entity.
    /// </summary>
    internal static string TenLoaiHienThi(Entity e)
    {
        string tp = e.EntityType;
        foreach (var dongDai in new[] { "Cad", "Aec" })
        {
            // The length check keeps a type named exactly "Cad" or "Aec" from becoming empty;
            // "CadLine" shows as "Line".
            if (tp.StartsWith(dongDai, StringComparison.Ordinal) && tp.Length > dongDai.Length)
            {
                return tp[dongDai.Length..];
            }
        }

        return tp;
    }

    /// <summary>
    /// Chữ chú thích nhanh cho tập chọn: loại (hoặc số đối tượng), layer, màu, kiểu nét;
    /// khi chọn đúng 1 đối tượng thì kèm các dòng hình học.
    /// </summary>
    public static string ChuThuocTinhNhanh(CommandContext ctx, IReadOnlyList<Entity> sel)
    {
        var (mau, kieu, beDay) = GiaTriHienThi(ctx, sel);
        var layer = ChonLopTuDanhSach.LopChungCuaTapChon(ctx.Document, sel)
                    ?? (sel.Count == 1 ? "0" : "*VARIES*");
        string loai = sel.Count == 1
            ? TenLoaiHienThi(sel[0])
            : sel.Count + " selected";
        string chu = $"{loai}\nLayer: {layer}\nColor: {mau ?? "*VARIES*"}"
                     + $"\nLinetype: {kieu ?? "*VARIES*"}";
        // Hình học của đối tượng duy nhất được chọn.
        if (sel.Count == 1)
        {
            foreach (var d in ThuocTinhHinhHoc.CacDong(sel[0], ctx.Document.DimStyles))
            {
                chu += "\n" + d.Nhan + ": " + d.GiaTri;
            }
        }

        return chu;
    }

    /// <summary>Giá trị hiển thị (Color, Linetype, Lineweight); null khi tập chọn có
    /// giá trị khác nhau. Tập chọn rỗng ⇒ giá trị hiện hành cho nét vẽ sau.</summary>
    public static (string? Mau, string? Kieu, string? BeDay) GiaTriHienThi(CommandContext ctx, IReadOnlyList<Entity> sel)
    {
        if (sel.Count == 0)
        {
            var s = ctx.Settings;
            string csk = (s.CeLtype ?? "").Trim();
            // An empty CELTYPE is treated as ByLayer, and upper-case BYBLOCK is shown as "ByBlock"
            // to match the drop-down list.
            string ktLoai = csk.Length == 0 || LinetypeLibrary.LaByLayer(csk)
                ? "ByLayer"
                : csk.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase)
                    ? "ByBlock"
                    : csk;
            return (TenMau(s.CurrentColorIndex), ktLoai, TenBeDay(s.CurrentLineweight));
        }

        // Colour is named only when every entity shares one ACI index; otherwise null, shown as
        // "*VARIES*".
        string? mau = sel.Select(e => e.ColorIndex).Distinct().Count() == 1
            ? TenMau(sel[0].ColorIndex)
            : null;
        string? kieu = KieuNetTuDanhSach.KieuNetChung(sel);
        // Lineweights are compared to the first entity within 1e-9; any larger difference gives
        // null.
        string? beDay = sel.All(e => Math.Abs(e.LineweightMm - sel[0].LineweightMm) < 1e-9)
            ? TenBeDay(sel[0].LineweightMm)
            : null;
        return (mau, kieu, beDay);
    }
}
