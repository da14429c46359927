using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Geometry;

/// <summary>
/// Chữ của kích thước: số đo định dạng theo kiểu kích thước (kèm R / Ø / ⌒, chữ ghi đè có &lt;&gt;),
/// nhãn kiểm định, và hình học của chữ kích thước thẳng: điểm đặt và góc, hộp chữ, nền lót,
/// đường dẫn tới chữ đã dời, đoạn đường kích thước chừa chỗ cho chữ nằm giữa.
/// </summary>
public static class DimInspectGeometry
{
    /// <summary>Bề rộng ước của nhãn ở cao chữ <paramref name="height"/> (đo bằng <see cref="TextMetrics"/>).</summary>
    public static double BeRongChuUoc(string? text, double height) => TextMetrics.DoBeRong(text ?? "", "", height);

    /// <summary>Số đo định dạng, kèm tiền tố R / Ø (không áp chữ ghi đè).</summary>
    public static string MeasurementText(CadDimension dim, DimStyleLibrary? styles)
    {
        var kieu = DimStyleLibrary.KieuCua(styles, dim);
        if (dim.IsAngular) return Goc(kieu, dim.Measurement);
        if (dim.IsOrdinate) return OrdinateText(dim, styles);
        if (dim.IsArcLength) return kieu.FormatMeasurement(dim.Measurement);
        if (dim.IsRadius) return "R" + kieu.FormatMeasurement(Vec2.Distance(dim.Start, dim.End));
        if (dim.IsDiameter) return "Ø" + kieu.FormatMeasurement(Vec2.Distance(dim.Start, dim.End));
        var (a, b) = dim.DimLineEndpoints();
        return kieu.FormatMeasurement(Vec2.Distance(a, b));
    }

    /// <summary>
    /// Nhãn hiện: chữ ghi đè (mỗi &lt;&gt; thay bằng số đo) nếu có, không thì số đo; kích thước cung có ký hiệu ⌒
    /// đứng trước khi <paramref name="dimArcsym"/> = 0.
    /// </summary>
    public static string LabelText(CadDimension dim, DimStyleLibrary? styles, int dimArcsym = 0)
    {
        string so = dim.IsArcLength ? ArcLengthText(dim, styles, dimArcsym) : MeasurementText(dim, styles);
        if (string.IsNullOrEmpty(dim.TextOverride)) return so;
        return dim.TextOverride.Contains("<>", StringComparison.Ordinal)
            ? dim.TextOverride.Replace("<>", so, StringComparison.Ordinal)
            : dim.TextOverride;
    }

    /// <summary>Nhãn kèm nhãn kiểm định (khi bật) đứng trước.</summary>
    public static string DisplayText(CadDimension dim, DimStyleLibrary? styles)
    {
        var nhan = LabelText(dim, styles);
        return dim.InspectEnabled && !string.IsNullOrWhiteSpace(dim.InspectLabel) ? dim.InspectLabel.Trim() + " " + nhan : nhan;
    }

    /// <summary>Toạ độ X hoặc Y so với gốc đo, giá trị tuyệt đối.</summary>
    public static string OrdinateText(CadDimension dim, DimStyleLibrary? styles)
        => DimStyleLibrary.KieuCua(styles, dim).FormatMeasurement(Math.Abs(dim.Measurement));

    /// <summary>Chiều dài cung; DIMARCSYM 0 đặt ⌒ trước số, 1 (⌒ vẽ phía trên) và 2 không kèm.</summary>
    public static string ArcLengthText(CadDimension dim, DimStyleLibrary? styles, int dimArcsym)
    {
        var so = DimStyleLibrary.KieuCua(styles, dim).FormatMeasurement(dim.Measurement);
        return dimArcsym == 0 ? CadDimension.ArcSymbol + so : so;
    }

    private static string Goc(DimStyleDefinition kieu, double doDo)
    {
        int dec = Math.Clamp(kieu.EffectiveAngularDecimalPlaces(), 0, 8);
        string Bo(string s) => kieu.EffectiveSuppressAngularTrailingZeros() && s.Contains('.') ? s.TrimEnd('0').TrimEnd('.') : s;
        string Ghi(double v) => Bo(Math.Round(v, dec, MidpointRounding.AwayFromZero).ToString("F" + dec, CultureInfo.InvariantCulture))
            .Replace(".", kieu.DecimalSeparator.ToString(), StringComparison.Ordinal);
        switch (kieu.AngularUnit)
        {
            case DimAngularUnit.Radians:
                return Ghi(doDo * Math.PI / 180.0) + "r";
            case DimAngularUnit.DegreesMinutesSeconds:
            {
                double giay = Math.Round(Math.Abs(doDo) * 3600);
                int d = (int)(giay / 3600), m = (int)(giay % 3600 / 60), s = (int)(giay % 60);
                return $"{(doDo < 0 ? "-" : "")}{d}°{m}'{s}\"";
            }
            default:
                return Ghi(doDo) + "°";
        }
    }

    /// <summary>
    /// Điểm đặt (giữa chân chữ) và góc (độ) của chữ kích thước thẳng: giữa đường kích thước (hoặc tại chỗ đã dời),
    /// xoay theo đường kích thước cho dễ đọc; trên / dưới / giữa đường theo kiểu, cách một khoảng hở.
    /// </summary>
    public static (Vec2 At, double GocDeg) BoTriChuThang(CadDimension dim, DimStyleLibrary? styles, double heightMm, string label)
    {
        var (a, b) = dim.DimLineEndpoints();
        var huong = (b - a).Normalized();
        if (huong.Length < 1e-12) huong = new Vec2(1, 0);
        // Giữ chữ đọc được: hướng chữ trong (−90°, 90°].
        if (huong.X < -1e-12 || (Math.Abs(huong.X) <= 1e-12 && huong.Y < 0)) huong = -huong;
        var len = huong.Perp();
        var kieu = DimStyleLibrary.KieuCua(styles, dim);
        var tam = dim.EffectiveTextPosition();
        double hoChu = Math.Max(0, kieu.ScaledTextGapMm());
        var at = kieu.TextVerticalPlacement switch
        {
            DimTextVerticalPlacement.Centered => tam - len * (heightMm / 2),
            DimTextVerticalPlacement.Below => tam - len * (hoChu + heightMm),
            _ => tam + len * hoChu,
        };
        return (at, huong.Angle * 180.0 / Math.PI);
    }

    /// <summary>Bốn góc hộp chữ kích thước thẳng (chân trái, chân phải, đỉnh phải, đỉnh trái).</summary>
    public static Vec2[] HopChuThang(CadDimension dim, DimStyleLibrary? styles, double heightMm, string label)
    {
        var (at, goc) = BoTriChuThang(dim, styles, heightMm, label);
        var phai = new Vec2(1, 0).Rotate(goc * Math.PI / 180.0);
        var len = phai.Perp();
        double nuaRong = BeRongChuUoc(label, heightMm) / 2;
        var trai = at - phai * nuaRong;
        return new[] { trai, at + phai * nuaRong, at + phai * nuaRong + len * heightMm, trai + len * heightMm };
    }

    /// <summary>Khung bao nền lót chữ (nhỏ nhất, lớn nhất) khi kiểu bật nền chữ; null nếu không.</summary>
    public static (Vec2, Vec2)? NenLotChu(CadDimension dim, DimStyleLibrary? styles, int dimArcsym, Vec2 tam, double heightMm, double gocDeg)
    {
        var kieu = DimStyleLibrary.KieuCua(styles, dim);
        if (kieu.TextFillMode == 0) return null;
        double ho = Math.Max(0, kieu.ScaledTextGapMm()) / 2;
        double nuaRong = BeRongChuUoc(LabelText(dim, styles, dimArcsym), heightMm) / 2 + ho;
        double nuaCao = heightMm / 2 + ho;
        var phai = new Vec2(1, 0).Rotate(gocDeg * Math.PI / 180.0) * nuaRong;
        var len = new Vec2(0, 1).Rotate(gocDeg * Math.PI / 180.0) * nuaCao;
        var g = new[] { tam - phai - len, tam + phai - len, tam + phai + len, tam - phai + len };
        return (new Vec2(g.Min(p => p.X), g.Min(p => p.Y)), new Vec2(g.Max(p => p.X), g.Max(p => p.Y)));
    }

    /// <summary>Đường dẫn từ giữa đường kích thước tới chữ đã dời, khi kiểu dời chữ "kèm đường dẫn".</summary>
    public static IEnumerable<(Vec2, Vec2)> DoanDuongDanChu(CadDimension dim, DimStyleLibrary? styles)
    {
        if (!dim.IsLinear || dim.TextPosition is not { } chu) yield break;
        if (DimStyleLibrary.KieuCua(styles, dim).TextMoveMode != DimTextMoveMode.LeaderAdded) yield break;
        var (a, b) = dim.DimLineEndpoints();
        var giua = (a + b) / 2;
        if (CadLine.PointToSegmentDistance(chu, a, b) > 1e-6) yield return (giua, chu);
    }

    /// <summary>Các đoạn đường kích thước, chừa chỗ cho chữ khi chữ nằm giữa đường (không dời đi).</summary>
    public static IEnumerable<(Vec2, Vec2)> TruHoQuanhChu(CadDimension dim, DimStyleLibrary? styles,
        IEnumerable<(Vec2 A, Vec2 B)> doan)
    {
        var kieu = DimStyleLibrary.KieuCua(styles, dim);
        if (!dim.IsLinear || kieu.TextVerticalPlacement != DimTextVerticalPlacement.Centered)
        {
            foreach (var d in doan) yield return d;
            yield break;
        }
        double cao = dim.EffectiveTextHeightMm(styles);
        double nua = BeRongChuUoc(LabelText(dim, styles), cao) / 2 + Math.Max(0, kieu.ScaledTextGapMm());
        var tam = dim.EffectiveTextPosition();
        foreach (var (a, b) in doan)
        {
            var v = b - a;
            double dai = v.Length;
            if (dai < 1e-12) { yield return (a, b); continue; }
            var u = v / dai;
            double t = (tam - a).Dot(u);
            // Chữ không nằm trên đoạn này thì giữ nguyên đoạn.
            if (Math.Abs((tam - a).Cross(u)) > cao || t + nua <= 0 || t - nua >= dai) { yield return (a, b); continue; }
            if (t - nua > 0) yield return (a, a + u * (t - nua));
            if (t + nua < dai) yield return (a + u * (t + nua), b);
        }
    }

    /// <summary>Khung kiểm định quanh chữ đặt tại <paramref name="textAt"/> (góc trên trái, góc dưới phải).</summary>
    public static (Vec2 TopLeft, Vec2 BottomRight) TextFrame(Vec2 textAt, string text, double textHeightMm)
    {
        double pad = textHeightMm * 0.25;
        double nua = BeRongChuUoc(text, textHeightMm) / 2 + pad;
        return (new Vec2(textAt.X - nua, textAt.Y + textHeightMm + pad), new Vec2(textAt.X + nua, textAt.Y - pad));
    }
}
