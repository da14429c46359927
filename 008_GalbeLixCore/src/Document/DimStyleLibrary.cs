using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Document
{
    /// <summary>
    /// DimStyleLibrary — thư viện kiểu kích thước của bản vẽ và giá trị HIỆU LỰC dùng khi tạo kích thước mới.
    ///
    /// <para><b>Ngữ nghĩa hiệu lực (AutoCAD-compatible):</b> kích thước mới lấy kiểu hiện hành (CurrentStyle);
    /// giá trị chỉnh cục bộ (SYSMON) được CỘNG vào như overrides của kích thước đó.</para>
    ///
    /// <para><b>Sửa một kiểu có ảnh hưởng tức thì lên kích thước đã dùng:</b> vì CadDimension.StyleName chỉ GIỮ
    /// TÊN, mỗi kích thước được resolve qua DimStyleLibrary.Resolve khi cần dựng hình — nên đổi kiểu được nhìn
    /// thấy ngay ở lần tái dựng sau.</para>
    /// </summary>
    public sealed class DimStyleLibrary
    {
        // ---------------------------------------------------------------------
        // GIÁ TRỊ MẶC ĐỊNH dùng khi thiếu dữ liệu — nguồn duy nhất.
        // ---------------------------------------------------------------------
        public const double DefaultTextHeightMm = 250.0;
        public const double DefaultArrowSizeMm = 100.0;

        public const string StandardName = "Standard";

        public const double DefaultExtLineOffsetMm = 62.5;
        public const double DefaultExtLineExtendMm = 125.0;
        public const double DefaultDimLineExtendMm  = 0.0;
        public const double DefaultTextGapMm        = 62.5;
        public const double DefaultOverallScale = 1.0;
        public const double DefaultMeasurementScale = 1.0;
        public const double DefaultRoundingMm = 0.0;
        public const double DefaultTickSizeMm  = 0.0;
        public const double DefaultTickAngleDeg = 45.0;
        public const bool   DefaultSuppressLeadingZero = false;
        public const bool DefaultSuppressTrailingZeros = false;
        public const int DefaultDecimalPlaces = 0;
        public const char DefaultDecimalSeparator = '.';
        public const int DefaultAngularDecimalPlaces = -1;
        public const DimAngularUnit DefaultAngularUnit = DimAngularUnit.DecimalDegrees;
        public const DimAngularZeroSuppression DefaultSuppressAngularTrailingZeros = DimAngularZeroSuppression.FollowLinear;
        public const int DefaultColor = 0;
        public const int DefaultLineweight = -2;

        public const DimArrowheadKind DefaultArrowheadKind = DimArrowheadKind.ClosedFilled;
        public const DimTextVerticalPlacement DefaultTextVerticalPlacement = DimTextVerticalPlacement.Above;
        public const DimTextOrientation DefaultTextOrientation = DimTextOrientation.AlignedWithDimLine;
        public const DimTextHorizontalPlacement DefaultTextHorizontalPlacement = DimTextHorizontalPlacement.Centered;
        public const DimTextMoveMode DefaultTextMoveMode = DimTextMoveMode.DimLineFollows;

        public const DimLinearUnit DefaultLinearUnit = DimLinearUnit.Millimeter;
        public const DimThousandsSeparator DefaultThousandsSeparator = DimThousandsSeparator.None;

        /// <summary>Tên kiểu hiện hành.</summary>
        public string CurrentStyleName { get; set; }

        /// <summary>Danh sách kiểu theo tên (không phân biệt hoa thường).</summary>
        public Dictionary<string, DimStyleDefinition> Styles { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        // ---------------------------------------------------------------
        // OVERRIDES CHỈNH CỤC BỘ: giá trị sysvar người dùng vừa chỉnh (SYSMON). Khi áp cho kích thước mới,
        // mọi giá trị trong đây THẮNG giá trị của kiểu hiện hành.
        //
        // Tại sao để ngoài kiểu hiện hành: để người dùng đổi giá trị cục bộ rồi vẫn có thể xoá overrides,
        // hoặc Save As kiểu mới từ giá trị vừa chỉnh.
        // ---------------------------------------------------------------
        private Dictionary<string, string> _pendingOverrides = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Assigning null leaves an empty override set, not a null one; readers can rely on this
        /// property never being null.
        /// </summary>
        public Dictionary<string, string> PendingOverrides
        {
            get => _pendingOverrides;
            set
            {
                // Rebuilt from scratch rather than cleared, so the library never shares the
                // caller's dictionary; keys are trimmed and upper-cased the same way DatDe stores
                // them, so a set of "dimtxt " and "DIMTXT" collapses to one entry with the later
                // value winning.
                _pendingOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (value == null) return;
                foreach (var (k, v) in value)
                    _pendingOverrides[k.Trim().ToUpperInvariant()] = v;
            }
        }
        /// <summary>
        /// True as soon as any key is present, even one ApDungDe would ignore or fail to parse.
        /// </summary>
        public bool HasPendingOverrides => _pendingOverrides.Count > 0;

        /// <summary>Đặt một override sysvar cục bộ.</summary>
        public void DatDe(string sysvar, double giaTri)
            => _pendingOverrides[sysvar.Trim().ToUpperInvariant()] = giaTri.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Huỷ mọi overrides cục bộ.</summary>
        public void BoDe() => _pendingOverrides.Clear();
        /// <summary>
        /// Removes one override using the same key normalisation as DatDe, so " dimasz" removes
        /// "DIMASZ".
        /// </summary>
        public void BoDe(string sysvar) => _pendingOverrides.Remove(sysvar.Trim().ToUpperInvariant());

        /// <summary>
        /// Kiểu dùng THỰC TẾ: kiểu hiện hành với mọi overrides cục bộ CỘNG VÀO. Bản vẽ chưa có kiểu nào vẫn
        /// có kiểu Standard làm nền.
        /// </summary>
        public DimStyleDefinition KieuThucDung()
        {
            // Without overrides the stored style object itself is returned, so callers that mutate
            // the result change the current style; with overrides they get a clone instead.
            if (!HasPendingOverrides)
                return EnsureCurrent();
            var goc = EnsureCurrent();
            return ApDungDe(goc, _pendingOverrides);
        }

        /// <summary>
        /// Áp một tập <c>DIMxxx</c> lên MỘT bản sao của kiểu gốc (không bao giờ sửa chính kiểu). Khoá là tên
        /// sysvar kiểu AutoCAD; khoá lạ bị bỏ qua. Giá trị không phân tích được hoặc ngoài miền thì giữ giá trị
        /// của kiểu.
        /// </summary>
        public static DimStyleDefinition ApDungDe(
            DimStyleDefinition goc, IReadOnlyDictionary<string, string> de)
        {
            // An empty set returns the original instance, not a copy, so the "never modifies the
            // style" promise holds only as long as callers don't mutate the result.
            if (de.Count == 0) return goc;
            var ban = goc.Clone();
            foreach (var (khoa, giaTri) in de)
            {
                // Every value must parse as an invariant-culture number; a non-numeric value skips
                // the key entirely instead of resetting the field.
                if (!double.TryParse(giaTri, System.Globalization.NumberStyles.Float,
                                     System.Globalization.CultureInfo.InvariantCulture, out double v))
                    continue;
                // Keys are normalised again here because per-dimension StyleOverrides reach this
                // method without passing through the PendingOverrides setter.
                switch (khoa.Trim().ToUpperInvariant())
                {
                    case "DIMSCALE": ban.OverallScale      = v; break;
                    case "DIMTXT":   ban.TextHeightMm      = v; break;
                    case "DIMASZ":   ban.ArrowSizeMm       = v; break;
                    case "DIMEXO":   ban.ExtLineOffsetMm   = v; break;
                    case "DIMEXE":   ban.ExtLineExtendMm   = v; break;
                    case "DIMDLE":   ban.DimLineExtendMm   = v; break;
                    case "DIMGAP":   ban.TextGapMm         = v; break;
                    // Rounded then clamped to 0..8, so 2.6 gives 3 and 12 gives 8; unlike the
                    // other numeric keys, an out-of-range value is clamped rather than kept as the
                    // style's value.
                    case "DIMDEC":   ban.DecimalPlaces     = Math.Clamp((int)Math.Round(v), 0, 8); break;
                    case "DIMLFAC":  ban.MeasurementScale  = v; break;
                    case "DIMRND":   ban.RoundingMm        = v; break;
                    case "DIMTSZ":   ban.TickSizeMm        = v; break;
                    // Accepts -0.5..4.5 and rounds to the nearest integer 0..4 before casting;
                    // values outside this band leave the style's placement unchanged. Math.Round
                    // uses banker's rounding, so 2.5 becomes 2.
                    case "DIMJUST": if (v >= -0.5 && v <= 4.5)
                        ban.TextHorizontalPlacement = (DimTextHorizontalPlacement)(int)Math.Round(v); break;
                    // Same rule with 0..2: for example 1.4 rounds to 1, while 3 is ignored.
                    case "DIMTMOVE": if (v >= -0.5 && v <= 2.5)
                        ban.TextMoveMode = (DimTextMoveMode)(int)Math.Round(v); break;
                    // Boolean-style flag: values in -0.5..1.5 count as on when at least 0.5, so
                    // 0.7 means horizontal; anything outside that band is ignored.
                    case "DIMTIH":
                        if (v >= -0.5 && v <= 1.5)
                            ban.TextOrientation = v >= 0.5
                                ? DimTextOrientation.HorizontalAlways
                                : DimTextOrientation.AlignedWithDimLine;
                        break;
                    // Same rule as DIMTIH, but applied to the orientation of text placed outside
                    // the extension lines.
                    case "DIMTOH":
                        if (v >= -0.5 && v <= 1.5)
                            ban.TextOrientationOutside = v >= 0.5
                                ? DimTextOrientation.HorizontalAlways
                                : DimTextOrientation.AlignedWithDimLine;
                        break;
                }
            }
            return ban;
        }

        /// <summary>Kiểu hiệu lực của một kích thước: kiểu theo tên của nó, cộng overrides riêng của kích thước
        /// (nếu có). Thư viện null → <see cref="DimStyleDefinition"/> mặc định.</summary>
        public static DimStyleDefinition KieuCua(DimStyleLibrary? dimStyles, CadDimension dim)
        {
            // An unknown or empty style name falls back to the current style, not to Standard, so
            // a dimension whose style was lost renders with whichever style is current.
            var nen = Resolve(dimStyles, dim.StyleName);
            return dim.HasStyleOverrides ? ApDungDe(nen, dim.StyleOverrides) : nen;
        }

        public static DimStyleDefinition Resolve(DimStyleLibrary? dimStyles, string styleName)
        {
            // With no library at all, a fresh default definition is returned on each call, so
            // edits to it go nowhere.
            if (dimStyles == null) return new DimStyleDefinition();
            if (!string.IsNullOrEmpty(styleName)
                && dimStyles.Styles.TryGetValue(styleName, out var def))
                return def;
            // This has a side effect: it may create Standard or reassign CurrentStyleName.
            return dimStyles.EnsureCurrent();
        }


        /// <summary>Kiểu HIỆN HÀNH (CurrentStyle) — ngữ nghĩa AutoCAD: kích thước mới sẽ dùng kiểu này.
        /// Đọc thuần, không tạo mới (null khi không có kiểu tên đó).</summary>
        public DimStyleDefinition? CurrentStyle
            => CurrentStyleName != null && Styles.TryGetValue(CurrentStyleName, out var s) ? s : null;

        /// <summary>Đảm bảo có ít nhất một kiểu và tên kiểu hiện hành hợp lệ.</summary>
        public void EnsureStandard()
        {
            // An empty library gets Standard, which also becomes current, so EnsureCurrent always
            // has something to return.
            if (Styles.Count == 0)
            {
                Styles[StandardName] = new DimStyleDefinition { Name = StandardName };
                CurrentStyleName = StandardName;
                return;
            }
            // A missing or stale current name is replaced by the alphabetically first style,
            // case-insensitively; for example, with styles "b" and "A" the current style becomes
            // "A".
            if (string.IsNullOrEmpty(CurrentStyleName) || !Styles.ContainsKey(CurrentStyleName))
                CurrentStyleName = Styles.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).First();
        }

        /// <summary>Lưu chiều cao chữ và cỡ mũi tên vào kiểu có tên (tạo mới nếu chưa có).</summary>
        public void Save(string name, double textHeightMm, double arrowSizeMm)
        {
            // An existing style keeps all its other fields; only these two values change.
            if (Styles.TryGetValue(name, out var existing))
            {
                existing.TextHeightMm = textHeightMm;
                existing.ArrowSizeMm = arrowSizeMm;
            }
            else
                Styles[name] = new DimStyleDefinition { Name = name, TextHeightMm = textHeightMm, ArrowSizeMm = arrowSizeMm };
        }

        /// <summary>Lưu bản sao của kiểu, thay kiểu cùng tên.</summary>
        public void Save(DimStyleDefinition style)
        {
            // Stored as a copy, so later edits to the caller's object don't reach the library; the
            // key is the clone's Name, so a style with a null Name would throw here.
            var clone = style.Clone();
            Styles[clone.Name] = clone;
        }

        /// <summary>Save As: lưu GIÁ TRỊ HIỆU LỰC ĐANG DÙNG thành kiểu tên mới + đặt làm hiện hành.</summary>
        public DimStyleDefinition SaveCurrentAs(string name)
        {
            // KieuThucDung also calls this; the explicit call here keeps CurrentStyle valid before
            // cloning.
            EnsureStandard();
            // Cloned even when KieuThucDung returns the stored style, so the new style never
            // aliases the old one.
            var clone = KieuThucDung().Clone();
            clone.Name = name;
            Styles[name] = clone;
            CurrentStyleName = name;
            // The overrides are now baked into the new style, so they are cleared to avoid
            // applying them twice.
            BoDe();
            return clone;
        }

        /// <summary>Đặt làm hiện hành (xoá overrides cục bộ).</summary>
        public bool SetCurrent(string name)
        {
            if (!Styles.ContainsKey(name)) { return false; }
            CurrentStyleName = name;
            // Changing the current style drops local overrides, since they were tweaks made
            // against the previous style.
            BoDe();
            return true;
        }

        /// <summary>Kiểu hiện hành, bảo đảm luôn tồn tại.</summary>
        public DimStyleDefinition EnsureCurrent()
        {
            EnsureStandard();
            // After EnsureStandard, Styles is non-empty and CurrentStyleName is a valid key, so
            // this is never null.
            return CurrentStyle!;   // EnsureStandard vua bao dam ton tai phan tu
        }

        /// <summary>Sửa trực tiếp kiểu hiện hành.</summary>
        public DimStyleDefinition ModifyCurrent(Action<DimStyleDefinition> change)
        {
            var style = EnsureCurrent();
            // Mutates the stored style in place; every dimension resolving to it by name picks up
            // the change on its next rebuild.
            change(style);
            return style;
        }

        /// <summary>Sysvar TEXT HEIGHT hieu luc (DIMTXT).</summary>
        public double GetEffectiveTextHeightMm(double fallbackMm = DefaultTextHeightMm)
            => GetEffective(s => s.TextHeightMm, fallbackMm);

        /// <summary>Sysvar ARROW SIZE hieu luc (DIMASZ).</summary>
        public double GetEffectiveArrowSizeMm(double fallbackMm = DefaultArrowSizeMm)
            => GetEffective(s => s.ArrowSizeMm, fallbackMm);

        /// <summary>Đọc bất kỳ trường nào theo ngữ nghĩa hiệu lực (kiểu hiện hành + overrides cục bộ).
        /// Mọi getter dưới đây đi qua đây nên thứ tự ưu tiên không thể lệch giữa chúng.</summary>
        public T GetEffective<T>(Func<DimStyleDefinition, T> pick, T fallback)
        {
            EnsureStandard();
            // After EnsureStandard, CurrentStyle is always non-null, so in practice the fallback
            // is unreachable here.
            return CurrentStyle == null ? fallback : pick(KieuThucDung());
        }

        public double GetEffectiveExtLineOffsetMm(double fallbackMm = DefaultExtLineOffsetMm)
            => GetEffective(s => s.ExtLineOffsetMm, fallbackMm);
        public double GetEffectiveExtLineExtendMm(double fallbackMm = DefaultExtLineExtendMm)
            => GetEffective(s => s.ExtLineExtendMm, fallbackMm);
        public double GetEffectiveDimLineExtendMm(double fallbackMm = DefaultDimLineExtendMm)
            => GetEffective(s => s.DimLineExtendMm, fallbackMm);
        public double GetEffectiveTextGapMm(double fallbackMm = DefaultTextGapMm)
            => GetEffective(s => s.TextGapMm, fallbackMm);
        public DimTextVerticalPlacement GetEffectiveTextVerticalPlacement(DimTextVerticalPlacement fallback = DefaultTextVerticalPlacement)
            => GetEffective(s => s.TextVerticalPlacement, fallback);
        public DimTextOrientation GetEffectiveTextOrientation(DimTextOrientation fallback = DefaultTextOrientation)
            => GetEffective(s => s.TextOrientation, fallback);
        public DimArrowheadKind GetEffectiveArrowheadKind(DimArrowheadKind fallback = DefaultArrowheadKind)
            => GetEffective(s => s.ArrowheadKind, fallback);
        public DimLinearUnit GetEffectiveLinearUnit(DimLinearUnit fallback = DefaultLinearUnit)
            => GetEffective(s => s.LinearUnit, fallback);
        public int GetEffectiveDecimalPlaces(int fallback = DefaultDecimalPlaces)
            => GetEffective(s => s.DecimalPlaces, fallback);
        public DimThousandsSeparator GetEffectiveThousandsSeparator(DimThousandsSeparator fallback = DefaultThousandsSeparator)
            => GetEffective(s => s.ThousandsSeparator, fallback);
        public char GetEffectiveDecimalSeparator(char fallback = DefaultDecimalSeparator)
            => GetEffective(s => s.DecimalSeparator, fallback);
        /// <summary>
        /// Has no parameter; the fallback is the linear DefaultDecimalPlaces, not
        /// DefaultAngularDecimalPlaces.
        /// </summary>
        public int GetEffectiveAngularDecimalPlaces()
            => GetEffective(s => s.EffectiveAngularDecimalPlaces(), DefaultDecimalPlaces);
        public DimAngularUnit GetEffectiveAngularUnit(DimAngularUnit fallback = DefaultAngularUnit)
            => GetEffective(s => s.AngularUnit, fallback);
        public bool GetEffectiveSuppressAngularTrailingZeros()
            => GetEffective(s => s.EffectiveSuppressAngularTrailingZeros(), DefaultSuppressTrailingZeros);
        public string GetEffectiveUnitSuffix(string fallback = "")
            => GetEffective(s => s.UnitSuffix, fallback);
        public double GetEffectiveRoundingMm(double fallbackMm = DefaultRoundingMm)
            => GetEffective(s => s.RoundingMm, fallbackMm);
        public string GetEffectiveMeasurementTextTemplate(string fallback = "")
            => GetEffective(s => s.MeasurementTextTemplate, fallback);
        public double GetEffectiveOverallScale(double fallback = DefaultOverallScale)
            => GetEffective(s => s.OverallScale, fallback);

        public int GetEffectiveDimLineColor(int fallback = DefaultColor)
            => GetEffective(s => s.DimLineColor, fallback);
        public int GetEffectiveExtLineColor(int fallback = DefaultColor)
            => GetEffective(s => s.ExtLineColor, fallback);
        public int GetEffectiveTextColor(int fallback = DefaultColor)
            => GetEffective(s => s.TextColor, fallback);
        public int GetEffectiveDimLineWeight(int fallback = DefaultLineweight)
            => GetEffective(s => s.DimLineWeight, fallback);
        public int GetEffectiveExtLineWeight(int fallback = DefaultLineweight)
            => GetEffective(s => s.ExtLineWeight, fallback);
        /// <summary>
        /// The fallback is the arrow size, not DefaultTickSizeMm.
        /// </summary>
        public double GetEffectiveTickSizeMm()
            => GetEffective(s => s.EffectiveTickSizeMm(), DefaultArrowSizeMm);
        public double GetEffectiveTickAngleDeg(double fallback = DefaultTickAngleDeg)
            => GetEffective(s => s.TickAngleDeg, fallback);
        public double GetEffectiveMeasurementScale(double fallback = DefaultMeasurementScale)
            => GetEffective(s => s.MeasurementScale, fallback);
        public bool GetEffectiveSuppressLeadingZero(bool fallback = DefaultSuppressLeadingZero)
            => GetEffective(s => s.SuppressLeadingZero, fallback);
        public bool GetEffectiveSuppressTrailingZeros(bool fallback = DefaultSuppressTrailingZeros)
            => GetEffective(s => s.SuppressTrailingZeros, fallback);
        public string GetEffectiveDimLineLayer(string fallback = "")
            => GetEffective(s => s.DimLineLayer, fallback);
        public string GetEffectiveExtLineLayer(string fallback = "")
            => GetEffective(s => s.ExtLineLayer, fallback);
        public string GetEffectiveTextLayer(string fallback = "")
            => GetEffective(s => s.TextLayer, fallback);

        /// <summary>Chuỗi số đo theo kiểu hiệu lực; chữ override riêng của kích thước (nếu có) được trả nguyên.</summary>
        public string GetEffectiveMeasurementText(double valueMm, string? entityTextOverride = null)
        {
            // Whitespace-only override text counts as absent and falls through to formatting.
            if (!string.IsNullOrWhiteSpace(entityTextOverride))
                return entityTextOverride;
            EnsureStandard();
            return CurrentStyle == null ? valueMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                                        : KieuThucDung().FormatMeasurement(valueMm);
        }



        /// <summary>Đổi DIMTXT của kiểu hiện hành, bỏ override cục bộ tương ứng.</summary>
        public void SetCurrentTextHeight(double textHeightMm)
        {
            // The matching override is removed first, otherwise it would keep winning over the
            // value just written to the style.
            BoDe("DIMTXT");
            ModifyCurrent(s => s.TextHeightMm = textHeightMm);
        }

        /// <summary>Đổi DIMASZ — cùng đường với DIMTXT (xem <see cref="SetCurrentTextHeight"/>).</summary>
        public void SetCurrentArrowSize(double arrowSizeMm)
        {
            BoDe("DIMASZ");
            ModifyCurrent(s => s.ArrowSizeMm = arrowSizeMm);
        }

        /// <summary>Danh sách kiểu đọc cho UI, sắp A→Z.</summary>
        public IEnumerable<string> Names() => Styles.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
    }
}
