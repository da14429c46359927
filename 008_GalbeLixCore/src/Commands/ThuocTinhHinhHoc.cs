using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// M6.6 chunk 3 — nội dung palette Properties: các giá trị hình học đọc từ
/// entity. Tính thuần trên model, không WPF. Điểm vào: <see cref="CacDong"/>.
/// Đơn vị: mm cho độ dài, độ cho góc.
/// </summary>
public static class ThuocTinhHinhHoc
{
    /// <summary>Số gọn 4 chữ số thập phân, dấu chấm, không chữ số vô nghĩa.</summary>
    public static string So(double v)
    {
        // NaN and infinities show as "?" so one bad value never prints a locale or infinity symbol
        // in the palette.
        if (!double.IsFinite(v))
        {
            return "?";
        }

        // Invariant culture keeps the dot as decimal separator whatever the UI locale; "0.####"
        // drops trailing zeros, so 2.50000 shows "2.5" and 1/3 shows "0.3333".
        return v.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Các dòng hình học cho entity, theo thứ tự người đọc CAD quen (đường thẳng → góc;
    /// vòng tròn → chu vi, diện tích; xem từng nhánh).
    /// Entity không có hình học riêng trả rỗng.
    /// </summary>
    public static IReadOnlyList<Dong> CacDong(Entity e, DimStyleLibrary? dimStyles = null)
    {
        var cac = new List<Dong>();
        switch (e)
        {
            case CadLine l:
                // Góc trong [0, 360) tính từ +X.
                var phuong = l.End - l.Start;
                cac.Add(new("Length", So(phuong.Length)));
                // Atan2 returns (-180, 180] in degrees; negatives are shifted up, so a line drawn
                // toward -Y reads 270 rather than -90.
                var goc = Math.Atan2(phuong.Y, phuong.X) * 180.0 / Math.PI;
                if (goc < 0.0)
                {
                    goc += 360.0;
                }

                cac.Add(new("Angle", So(goc)));
                break;

            case CadCircle c:
                cac.Add(new("Radius", So(c.Radius)));
                cac.Add(new("Diameter", So(2.0 * c.Radius)));
                cac.Add(new("Circumference", So(2.0 * Math.PI * c.Radius)));
                cac.Add(new("Area", So(Math.PI * c.Radius * c.Radius)));
                break;

            // Arcs whose sweep cannot be resolved match no case and yield no rows.
            case CadArc a when a.TryGetSweep(out _, out var bk, out _, out var quet):
                cac.Add(new("Radius", So(bk)));
                // The sweep is signed by direction; the absolute value makes clockwise and
                // counter-clockwise arcs report the same total angle and length.
                cac.Add(new("Total angle", So(Math.Abs(quet) * 180.0 / Math.PI)));
                // Arc length is |sweep in radians| × radius, e.g. a quarter turn (π/2) at radius
                // 100 gives 157.0796.
                cac.Add(new("Arc length", So(Math.Abs(quet) * bk)));
                break;

            case CadPolyline p:
                cac.Add(new("Length", So(PolylinePathGeometry.ComputeLength(p))));
                // Diện tích chỉ có nghĩa với mạch KÍN. Trị tuyệt đối — hướng vẽ không
                // ảnh hưởng số người đọc cần.
                if (p.IsClosed)
                {
                    cac.Add(new("Area", So(Math.Abs(PolylinePathGeometry.ComputeArea(p)))));
                }

                cac.Add(new("Vertices", p.Vertices.Count.ToString(CultureInfo.InvariantCulture)));
                break;

            case CadEllipse el:
                var bt = el.MajorAxisEnd - el.Center;
                cac.Add(new("Major radius", So(bt.Length)));
                cac.Add(new("Minor radius", So(el.MinorRadius)));
                break;

            case CadText t:
                cac.Add(new("Contents", RutGon(t.Content)));
                cac.Add(new("Height", So(t.Height)));
                cac.Add(new("Rotation", So(t.RotationDeg)));
                break;

            case CadDimension d:
                // Số đo TỰ TÍNH, không gồm “chữ đè” — chữ đè (nếu có) hiện ở dòng dưới.
                var daToadoTu = (CadDimension)d.CloneEntity();
                daToadoTu.TextOverride = null;
                cac.Add(new("Measurement", DimInspectGeometry.LabelText(daToadoTu, dimStyles)));
                if (!string.IsNullOrEmpty(d.TextOverride))
                {
                    cac.Add(new("Text override", RutGon(d.TextOverride)));
                }

                // Chữ in thật theo kiểu kích thước (fallback 250mm).
                cac.Add(new("Text height", So(d.EffectiveTextHeightMm(dimStyles))));
                // A blank style name is shown as "(current)" instead of an empty value.
                cac.Add(new("Dim style", string.IsNullOrWhiteSpace(d.StyleName) ? "(current)" : d.StyleName));
                break;

            case CadBlockReference br:
                cac.Add(new("Block", br.BlockName));
                cac.Add(new("Scale", So(br.Scale)));
                cac.Add(new("Scale Y", So(br.ScaleY)));
                cac.Add(new("Scale Z", So(br.ScaleZ)));
                cac.Add(new("Rotation", So(br.RotationRad * 180.0 / Math.PI)));
                break;
        }

        return cac;
    }

    /// <summary>
    /// Ghi một thuộc tính sửa được từ palette theo khoá: <c>Mut.Kieu</c> (kiểu mũi tên,
    /// <see cref="DimArrowheadKind"/>) và <c>Mut.CoDo</c> (cỡ mũi tên mm, chuỗi số ≥ 0; 0 = theo tỉ lệ) của
    /// <see cref="CadLeader"/>. Khoá lạ hay giá trị sai thì không ghi và trả false.
    /// </summary>
    public static bool Dat(Entity e, string khoa, object? giaTri)
    {
        switch (e, khoa)
        {
            case (CadLeader ld, "Mut.Kieu") when giaTri is DimArrowheadKind kieu:
                ld.ArrowKind = kieu;
                return true;
            case (CadLeader ld, "Mut.CoDo")
                when NumberInput.TryParse(giaTri?.ToString(), out var co) && double.IsFinite(co) && co >= 0:
                ld.ArrowSizeMm = co;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Sửa đối tượng qua <paramref name="doi"/> (khoá <paramref name="khoa"/> là tên thuộc tính palette bị
    /// sửa, vd. <c>CellStyle</c>); trả lại chính đối tượng.
    /// </summary>
    public static T Doi<T>(T e, string khoa, Action<T> doi) where T : Entity
    {
        doi(e);
        return e;
    }

    /// <summary>
    /// M6.6 — nhãn tiếng Việt cho GUI. Chỉ đổi TÊN DÒNG, thứ tự và GIÁ TRỊ giữ nguyên
    /// từ <see cref="CacDong"/>. Nhãn lạ/chưa dịch trả thẳng nhãn gốc.
    /// </summary>
    public static string NhanViet(string nhan)
    {
        // Both "Height" and "Text height" map to the same Vietnamese label, so text and dimension
        // rows read alike.
        return nhan switch
        {
            "Length" => "Chiều dài",
            "Angle" => "Góc",
            "Radius" => "Bán kính",
            "Diameter" => "Đường kính",
            "Circumference" => "Chu vi",
            "Area" => "Diện tích",
            "Total angle" => "Tổng góc",
            "Arc length" => "Chiều dài cung",
            "Vertices" => "Số đỉnh",
            "Major radius" => "Bán trục lớn",
            "Minor radius" => "Bán trục nhỏ",
            "Contents" => "Nội dung",
            "Height" => "Cao chữ",
            "Rotation" => "Góc xoay",
            "Measurement" => "Số đo",
            "Text override" => "Chữ đè",
            "Text height" => "Cao chữ",
            "Dim style" => "Kiểu kích thước",
            "Block" => "Tên khối",
            "Scale" => "Tỉ lệ",
            "Scale Y" => "Tỉ lệ Y",
            "Scale Z" => "Tỉ lệ Z",
            _ => nhan,
        };
    }

    /// <summary>Chữ ngắn cho giá trị dài (câu chữ/nội dung) — xuống dòng đổi khoảng trắng.</summary>
    private static string RutGon(string s)
    {
        // CR is dropped and LF turned into a space, so CRLF text stays on one line without doubled
        // spaces; null reads as empty.
        var s2 = (s ?? "").Replace("\r", "").Replace('\n', ' ');
        // Text over 40 characters is cut to 37 plus "...", so the result never exceeds 40; a
        // 50-character content becomes 37 characters and the ellipsis.
        return s2.Length <= 40 ? s2 : s2[..37] + "...";
    }

    /// <summary>Một dòng palette: nhãn (<see cref="NhanViet"/>) + giá trị.</summary>
    public readonly record struct Dong(string Nhan, string GiaTri);
}
