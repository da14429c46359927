using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Bộ tiêu chuẩn độ dày nét lớp (mm) + lệnh đổi nhanh tại chỗ — tính thuần không phụ thuộc
/// WPF, để test và để ô combo trên form Lớp cùng dùng chung một danh sách giá trị.
/// Mốc 0 = theo thiết bị in; độ dày hiển thị trên màn hình được kẹp giữa
/// <see cref="DayMauNhoNhatPx"/> và <see cref="DayMauLonNhatPx"/>.
/// </summary>
public static class DoDayNetLop
{
    /// <summary>Dung sai so khớp giá trị tại GIAO DIỆN (mm) — dùng cho ô combobox; một giá trị
    /// tự gõ vẫn lưu nguyên, chỉ khi hiển thị mới được coi là một mốc bảng nếu sai lệch dưới
    /// dung sai này.</summary>
    public const double DungSaiMm = 0.0005;

    /// <summary>Độ dày hiển thị nhỏ nhất trên màn hình (px).</summary>
    public const double DayMauNhoNhatPx = 1.0;

    /// <summary>Độ dày hiển thị lớn nhất trên màn hình (px).</summary>
    public const double DayMauLonNhatPx = 7.5;

    /// <summary>
    /// Quick-pick values in mm, kept in ascending order. DanhSach relies on this order when it
    /// inserts mm 0 first.
    /// </summary>
    public static readonly IReadOnlyList<double> BangChuan = new[]
    {
        0.05, 0.09, 0.13, 0.15, 0.18, 0.20, 0.25, 0.30, 0.35, 0.40, 0.50, 0.53,
        0.60, 0.70, 0.80, 0.90, 1.00, 1.06, 1.20, 1.40, 1.58, 2.00, 2.11,
    };

    /// <summary>
    /// Screens out NaN, ±Infinity and negatives before any comparison. A NaN lineweight would
    /// otherwise slip through the tolerance checks.
    /// </summary>
    private static bool HuuHanKhongAm(double mm) => !double.IsNaN(mm) && !double.IsInfinity(mm) && mm >= 0;

    /// <summary>
    /// Danh sách hiển thị của combobox: bảng chuẩn + mốc 0 (mặc định theo thiết bị) + giá trị
    /// HIỆN TẠI của lớp nếu chưa có trong bảng (giữ nguyên giá trị cũ kiểu 0,32 mm đã lưu để
    /// form Lớp hiện đúng giá trị đang có, không tự ép sai). Bảng là DANH SÁCH CHỌN NHANH,
    /// không phải danh sách giới hạn.
    /// </summary>
    public static IReadOnlyList<double> DanhSach(double hienTai)
    {
        // Slot 0 is the device-default 0 mm, so index 0 doubles as the "no match" answer from
        // ViTri.
        var ds = new List<double>(BangChuan.Count + 2) { 0 };
        ds.AddRange(BangChuan);
        // Values within DungSaiMm of a table entry are not added twice. Example: 0.3002 matches
        // 0.30.
        if (HuuHanKhongAm(hienTai) && hienTai > 0
            && !ds.Any(b => Math.Abs(b - hienTai) < DungSaiMm))
        {
            ds.Add(hienTai);
            // Sorting keeps an off-table value such as 0.32 between 0.30 and 0.35, and 0 stays
            // first.
            ds.Sort();
        }

        return ds;
    }

    /// <summary>Vị trí giá trị <paramref name="hienTai"/> trong danh sách gồm mốc 0. Trả về 0 nếu
    /// không khớp mốc nào.</summary>
    public static int ViTri(IReadOnlyList<double> ds, double hienTai)
    {
        if (!HuuHanKhongAm(hienTai) || hienTai <= 0) return 0;
        int viTri = -1;
        double nho = double.MaxValue;
        for (int i = 0; i < ds.Count; i++)
        {
            double d = Math.Abs(ds[i] - hienTai);
            if (d < nho)
            {
                nho = d;
                viTri = i;
            }
        }

        // Only the nearest entry within tolerance counts. Anything farther away maps to the 0
        // (default) slot.
        return nho < DungSaiMm ? viTri : 0;
    }

    /// <summary>Nhãn hiển thị ô combobox: 0 mm (hoặc giá trị không hợp lệ) hiện nhãn mặc định
    /// <paramref name="macDinh"/>.</summary>
    public static string Nhan(double mm, string macDinh)
        => HuuHanKhongAm(mm) && mm > 0 ? $"{mm.ToString("0.00#", CultureInfo.InvariantCulture)} mm" : macDinh;

    /// <summary>Độ dày màn hình (px) = sàn + 3 px mỗi mm, kẹp giữa sàn và trần.</summary>
    public static double DayManHinhPx(double mm)
    {
        if (!HuuHanKhongAm(mm) || mm <= 0) return DayMauNhoNhatPx;
        // Example: 0.50 mm gives 1 + 1.5 = 2.5 px. From about 2.17 mm upward the result reaches
        // the 7.5 px ceiling.
        return Math.Clamp(DayMauNhoNhatPx + mm * 3.0, DayMauNhoNhatPx, DayMauLonNhatPx);
    }

    /// <summary>Đổi độ dày của một lớp + push một undo để Undo/Redo; bỏ qua no-op khi giá trị
    /// không đổi, lưu cũ/mới theo tham chiếu lớp.</summary>
    public static bool DoiChoLop(Layer lop, double mm, UndoStack? undo)
    {
        if (!HuuHanKhongAm(mm)) return false;
        double cu = lop.LineweightMm;
        // An unchanged value returns false without pushing an undo, so the history gets no empty
        // steps.
        if (Math.Abs(cu - mm) < 1e-12) return false;

        lop.LineweightMm = mm;
        // The old and new values are captured now, so undo restores this layer however many later
        // edits happen.
        undo?.Push(new LambdaUndo("Độ dày nét lớp", () => lop.LineweightMm = cu, () => lop.LineweightMm = mm));
        return true;
    }
}
