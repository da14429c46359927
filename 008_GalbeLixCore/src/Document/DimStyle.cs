namespace GalbeLix.Core.Document;

/// <summary>
/// Kiểu dáng kích thước dùng chung, tra theo tên. Giữ các thông số hình học, định dạng số đo,
/// màu, nét và lớp của kích thước.
/// </summary>
public sealed class DimStyleDefinition
{
    public string Name { get; set; } = "";
    // ----- KÍCH CỠ -----
    /// <summary>Chiều cao chữ (mm).</summary>
    public double TextHeightMm { get; set; } = 250;
    /// <summary>Cỡ mũi tên (mm).</summary>
    public double ArrowSizeMm { get; set; } = 100;
    /// <summary>Khoảng hở giữa điểm đo và đầu đường gióng (mm).</summary>
    public double ExtLineOffsetMm { get; set; } = 62.5;
    /// <summary>Đoạn đường gióng vượt quá dòng kích thước (mm).</summary>
    public double ExtLineExtendMm { get; set; } = 125;
    /// <summary>Khoảng cách giữa chữ và dòng kích thước (mm).</summary>
    public double TextGapMm { get; set; } = 62.5;
    // ----- ĐỊNH DẠNG (bảng Diện mạo) -----
    /// <summary>Kéo dài dòng kích thước ngoài đường gióng: units of length tại tỉ lệ chú thích 1.</summary>
    public double DimLineExtendMm { get; set; }
    /// <summary>Định hướng văn bản phía TRONG đường gióng (AutoCAD DIMTIH).</summary>
    public DimTextOrientation TextOrientation { get; set; }
    /// <summary>Định hướng văn bản phía NGOÀI đường gióng (DIMTOH).</summary>
    public DimTextOrientation TextOrientationOutside { get; set; }
    /// <summary>Vị trí ngang của văn bản theo chiều dọc dòng kích thước (DIMJUST).</summary>
    public DimTextHorizontalPlacement TextHorizontalPlacement { get; set; }
    // ----- DỊCH CHUYỂN VĂN BẢN -----
    /// <summary>Cách di chuyển văn bản.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public DimTextMoveMode TextMoveMode { get; set; }
    // ----- KIỂU MŨI TÊN VÀ ĐƯỜNG GIÓNG -----
    /// <summary>Kiểu mũi tên ở HAI đầu dòng kích thước.</summary>
    public DimArrowheadKind ArrowheadKind { get; set; }
    /// <summary>Kích thước tick (đơn vị mm tại tỉ lệ 1) — khi kiểu = kiểu đánh dấu. 0 = dùng cỡ mũi tên.</summary>
    public double TickSizeMm { get; set; }

    /// <summary>Cỡ tick hiệu lực: nếu 0 thì dùng cỡ mũi tên (bỏ trống theo nghĩa AutoCAD).</summary>
    public double EffectiveTickSizeMm()
        => TickSizeMm > 0 ? TickSizeMm : ArrowSizeMm;
    /// <summary>Nền văn bản: 0 = off (trong suốt, mặc định), 1 = background color, 2 = drawing background.</summary>
    public int TextFillMode { get; set; }
    /// <summary>Màu nền khi <see cref="TextFillMode"/> = 1 (AutoCAD color index 1..255; 0 = by-layer).</summary>
    public int TextFillColorIndex { get; set; }
    // ----- ĐƠN VỊ -----
    public string UnitSuffix { get; set; } = "";
    /// <summary>
    /// This is a step in mm, applied after MeasurementScale and before unit conversion. Zero or
    /// negative disables rounding.
    /// </summary>
    public double RoundingMm { get; set; }
    /// <summary>Khuôn mẫu văn bản — chứa &lt;&gt; cho kết quả. Rỗng = chỉ giá trị.</summary>
    public string MeasurementTextTemplate { get; set; } = "";
    /// <summary>
    /// This scales annotation sizes through Scaled, not the measured value. Zero or negative counts
    /// as 1.
    /// </summary>
    public double OverallScale { get; set; } = 1.0;
    /// <summary>
    /// This multiplies the measured value only, not annotation sizes. Zero counts as 1.
    /// </summary>
    public double MeasurementScale { get; set; } = 1.0;
    /// <summary>Đơn vị chiều dài hiển thị (mm / cm / m) — đặt đơn vị trong "Mm" không đổi.</summary>
    public DimLinearUnit LinearUnit { get; set; }
    /// <summary>Số thập phân hiển thị.</summary>
    public int DecimalPlaces { get; set; }
    /// <summary>Dấu phân cách phần nguyên và phần thập phân ("." hoặc ",").</summary>
    public char DecimalSeparator { get; set; } = '.';
    /// <summary>Phân cách nhóm ngàn.</summary>
    public DimThousandsSeparator ThousandsSeparator { get; set; }
    /// <summary>Bỏ số 0 đứng đầu phần nhỏ hơn 1.</summary>
    public bool SuppressLeadingZero { get; set; }
    /// <summary>Bỏ các số 0 cuối phần thập phân.</summary>
    public bool SuppressTrailingZeros { get; set; }
    /// <summary>Thập phân cho góc. -1 = dùng <see cref="DecimalPlaces"/>.</summary>
    public int AngularDecimalPlaces { get; set; } = -1;
    /// <summary>Đơn vị hiển thị số đo góc.</summary>
    public DimAngularUnit AngularUnit { get; set; }
    /// <summary>Số 0 cuối phần thập phân ở số đo góc (Đơn vị góc, <see cref="DimAngularZeroSuppression"/>).</summary>
    public DimAngularZeroSuppression SuppressAngularTrailingZeros { get; set; }

    /// <summary>Thập phân hiệu lực cho góc (-1 thì lấy <see cref="DecimalPlaces"/>).</summary>
    public int EffectiveAngularDecimalPlaces() => AngularDecimalPlaces < 0 ? DecimalPlaces : AngularDecimalPlaces;

    /// <summary>Bỏ số 0 cuối ĐỘC LẬP ở góc (<see cref="SuppressAngularTrailingZeros"/> ≠ Theo kích thước dài);
    /// không thì theo <see cref="SuppressTrailingZeros"/>.</summary>
    public bool EffectiveSuppressAngularTrailingZeros() => SuppressAngularTrailingZeros switch
    {
        DimAngularZeroSuppression.Keep => false,
        DimAngularZeroSuppression.Suppress => true,
        _ => SuppressTrailingZeros
    };

    // Màu AutoCAD: 0 = by-block, 256 = by-layer, còn lại là mục bảng 1-255
    public int DimLineColor { get; set; }
    public int ExtLineColor { get; set; }
    public int TextColor { get; set; }

    // ----- NÉT VÀ LỚP -----
    /// <summary>Độ dày nét dòng kích thước.</summary>
    public int DimLineWeight { get; set; } = -2;
    /// <summary>Độ dày nét đường gióng.</summary>
    public int ExtLineWeight { get; set; } = -2;
    /// <summary>Tên lớp cho dòng kích thước.</summary>
    public string DimLineLayer { get; set; } = "";
    /// <summary>Tên lớp cho đường gióng.</summary>
    public string ExtLineLayer { get; set; } = "";
    /// <summary>Tên lớp cho văn bản.</summary>
    public string TextLayer { get; set; } = "";

    /// <summary>Hệ số chuyển mm sang đơn vị hiển thị.</summary>
    public double UnitFactor() => LinearUnit switch
    {
        DimLinearUnit.Centimeter => 0.1,
        DimLinearUnit.Meter => 1.0 / 1000.0,
        _ => 1.0
    };

    /// <summary>Ký hiệu hiển thị cho đơn vị.</summary>
    public string UnitSymbol() => LinearUnit switch
    {
        DimLinearUnit.Centimeter => "cm",
        DimLinearUnit.Meter => "m",
        _ => "mm"
    };
    /// <summary>
    /// A zero or negative OverallScale counts as 1. Example: TextHeightMm 250 at scale 2 gives 500.
    /// </summary>
    public double Scaled(double valueMm) => valueMm * (OverallScale > 0 ? OverallScale : 1.0);

    public double ScaledTextHeightMm() => Scaled(TextHeightMm);
    public double ScaledArrowSizeMm() => Scaled(ArrowSizeMm);
    public double ScaledExtLineOffsetMm() => Scaled(ExtLineOffsetMm);
    public double ScaledExtLineExtendMm() => Scaled(ExtLineExtendMm);
    public double ScaledDimLineExtendMm() => Scaled(DimLineExtendMm);
    public double ScaledTextGapMm() => Scaled(TextGapMm);
    public double ScaledTickSizeMm() => Scaled(EffectiveTickSizeMm());
    /// <summary>Góc nghiêng của tick (độ).</summary>
    public double TickAngleDeg { get; set; } = 45.0;

    // ----- HÀM TIỆN ÍCH ĐỊNH DẠNG -----
    public DimTextVerticalPlacement TextVerticalPlacement { get; set; } = DimTextVerticalPlacement.Above;

    /// <summary>Làm tròn giá trị đo (mm) theo <see cref="RoundingMm"/>. 0 = không làm
    /// tròn.</summary>
    public double RoundMeasurement(double valueMm)
        => RoundingMm > 0 ? Math.Round(valueMm / RoundingMm, MidpointRounding.AwayFromZero) * RoundingMm
                          : valueMm;

    /// <summary>Định dạng giá trị đo (mm) theo toàn bộ bộ phân tách: đơn vị, thập phân,
    /// 1000, số 0, dấu tách. Áp dụng <see cref="MeasurementScale"/> và <see cref="RoundingMm"/> trước.</summary>
    public string FormatMeasurement(double valueMm)
    {
        // Only zero falls back to 1. A negative scale is kept and flips the sign of the result.
        var mscale = MeasurementScale != 0 ? MeasurementScale : 1.0;
        // The value is scaled first, then rounded in millimetres, then converted to the display
        // unit, so RoundingMm always works in mm. Example: 1234.4 mm with RoundingMm 5 becomes
        // 1235, shown as 1.235 in metres.
        double v = RoundMeasurement(valueMm * mscale) * UnitFactor();
        // Decimal places are limited to 0..8 whatever value is stored.
        int dec = Math.Clamp(DecimalPlaces, 0, 8);
        bool group = ThousandsSeparator != DimThousandsSeparator.None;
        // Rounding away from zero before formatting makes midpoints follow that rule. It also
        // means the zero test below sees the value that is actually shown.
        v = Math.Round(v, dec, MidpointRounding.AwayFromZero);
        // Group size [0] turns grouping off. Pattern 1 puts a plain leading minus, which the zero
        // and leading-zero checks below look for.
        var fmt = new System.Globalization.NumberFormatInfo
        {
            NumberDecimalDigits = dec,
            NumberDecimalSeparator = DecimalSeparator.ToString(),
            NumberGroupSeparator = GroupSeparatorText(),
            NumberGroupSizes = group ? [3] : [0],
            NumberNegativePattern = 1,
        };
        var s = v.ToString("N", fmt);
        // Bỏ dấu trừ khi giá trị hiển thị bằng 0.
        if (Math.Abs(v) < Math.Pow(10, -dec) / 2 && s.StartsWith('-')) s = s[1..];
        // Bỏ số 0 cuối khi tùy chọn bật. Bỏ số 0 đứng đầu khi tùy chọn bật.
        s = TrimTrailingFraction(s, dec);
        if (!string.IsNullOrEmpty(UnitSuffix)) s += UnitSuffix;
        if (string.IsNullOrEmpty(MeasurementTextTemplate)) return s;
        // A template without "<>" replaces the value entirely. Otherwise every "<>" receives the
        // formatted value.
        if (!MeasurementTextTemplate.Contains("<>", StringComparison.Ordinal)) return MeasurementTextTemplate;
        return MeasurementTextTemplate.Replace("<>", s, StringComparison.Ordinal);
    }

    private string TrimTrailingFraction(string text, int decimals)
    {
        // With no decimal places there is no fraction, so neither suppression applies.
        if (decimals <= 0) return text;
        var decimalSeparatorText = DecimalSeparator.ToString();
        // LastIndexOf still finds the decimal separator when the thousands separator is the same
        // character, because with decimals above 0 the fraction always follows the last group.
        // Example: "1.234.50" with both set to "." gives the index before "50".
        var decimalIndex = text.LastIndexOf(decimalSeparatorText, StringComparison.Ordinal);
        if (decimalIndex < 0) return text;

        if (SuppressTrailingZeros)
        {
            // Every trailing '0' can be trimmed here because a decimal separator is known to
            // exist, so those zeros are fraction digits. Example: "12.500" becomes "12.5" and
            // "12.000" becomes "12".
            text = text.TrimEnd('0');
            if (text.EndsWith(decimalSeparatorText, StringComparison.Ordinal))
                text = text[..^decimalSeparatorText.Length];
        }
        // This runs after trailing trimming and keeps the sign. Example: "0.50" becomes ".5" with
        // both options on, and "-0.25" becomes "-.25". "10.5" is left alone.
        if (SuppressLeadingZero)
        {
            bool negative = text.StartsWith('-');
            var body = negative ? text[1..] : text;
            if (body.StartsWith("0" + decimalSeparatorText, StringComparison.Ordinal))
                text = (negative ? "-" : "") + body[1..];
        }
        return text;
    }

    private string GroupSeparatorText() => ThousandsSeparator switch
    {
        DimThousandsSeparator.Comma => ",",
        DimThousandsSeparator.Period => ".",
        DimThousandsSeparator.Space => " ",
        _ => ""
    };

    /// <summary>
    /// Every property is copied by hand. A property added to the class must also be added here, or
    /// clones reset it to its default.
    /// </summary>
    public DimStyleDefinition Clone() => new()
    {
        Name = Name, TextHeightMm = TextHeightMm, ArrowSizeMm = ArrowSizeMm,
        ExtLineOffsetMm = ExtLineOffsetMm, ExtLineExtendMm = ExtLineExtendMm,
        DimLineExtendMm = DimLineExtendMm, TextGapMm = TextGapMm,
        TextVerticalPlacement = TextVerticalPlacement, TextOrientation = TextOrientation,
        TextOrientationOutside = TextOrientationOutside, TextHorizontalPlacement = TextHorizontalPlacement,
        TextMoveMode = TextMoveMode,
        ArrowheadKind = ArrowheadKind, TickSizeMm = TickSizeMm,
        TextFillMode = TextFillMode, TextFillColorIndex = TextFillColorIndex,
        TickAngleDeg = TickAngleDeg,
        LinearUnit = LinearUnit, DecimalPlaces = DecimalPlaces, ThousandsSeparator = ThousandsSeparator,
        SuppressLeadingZero = SuppressLeadingZero, SuppressTrailingZeros = SuppressTrailingZeros,
        DecimalSeparator = DecimalSeparator, AngularDecimalPlaces = AngularDecimalPlaces,
        AngularUnit = AngularUnit, SuppressAngularTrailingZeros = SuppressAngularTrailingZeros,
        UnitSuffix = UnitSuffix, RoundingMm = RoundingMm, MeasurementTextTemplate = MeasurementTextTemplate,
        OverallScale = OverallScale, MeasurementScale = MeasurementScale,
        DimLineColor = DimLineColor, ExtLineColor = ExtLineColor, TextColor = TextColor,
        DimLineWeight = DimLineWeight, ExtLineWeight = ExtLineWeight,
        DimLineLayer = DimLineLayer, ExtLineLayer = ExtLineLayer, TextLayer = TextLayer,
    };
}

/// <summary>
/// Points are in drawing order, and Closed means the last point joins the first. Every producer in
/// this code sets Filled only together with Closed.
/// </summary>
public readonly record struct DimArrowheadShape(
    IReadOnlyList<GalbeLix.Core.Geometry.Vec2> Points,
    bool Closed,
    bool Filled);
