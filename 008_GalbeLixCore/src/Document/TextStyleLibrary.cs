using System;
using System.Collections.Generic;
using System.Linq;

namespace GalbeLix.Core.Document
{
    /// <summary>
    /// Một kiểu chữ (text style) đặt tên, gắn vào <see cref="TextStyleLibrary"/> dùng chung.
    /// <see cref="HeightMm"/> = 0 nghĩa là kiểu không gắn độ cao riêng, chữ dùng độ cao mặc định.
    /// </summary>
    public sealed class TextStyleDefinition
    {
        /// <summary>Tên kiểu tra cứu (vd "Standard"); không phân biệt hoa thường.</summary>
        public string Name { get; set; } = "";

        /// <summary>Tên phông chữ của kiểu.</summary>
        public string FontName { get; set; } = "";

        /// <summary>Phông chữ châu Á (Big-font); <c>""</c> khi chưa thiết lập.</summary>
        public string BigFontName { get; set; } = "";

        /// <summary>Độ cao chữ (mm) của kiểu; <c>0</c> = không gắn độ cao riêng, dùng độ cao mặc định.</summary>
        public double HeightMm { get; set; }

        /// <summary>Tỉ lệ rộng ngang; <c>1.0</c> = mặc định.</summary>
        public double WidthFactor { get; set; } = 1.0;

        /// <summary>Góc nghiêng (độ).</summary>
        public double ObliqueAngleDeg { get; set; }

        /// <summary>Ghi chữ ngược (phải sang trái).</summary>
        public bool Backwards { get; set; }

        /// <summary>Ghi chữ lộn ngược.</summary>
        public bool UpsideDown { get; set; }

        /// <summary>Cờ phông TrueType; <c>null</c> khi kiểu không dùng phông TrueType.</summary>
        public int? TrueTypeFlags { get; set; }

        /// <summary>Bản sao độc lập của kiểu.</summary>
        public TextStyleDefinition Clone() => new TextStyleDefinition
        {
            Name = Name,
            HeightMm = HeightMm,
            FontName = FontName,
            BigFontName = BigFontName,
            TrueTypeFlags = TrueTypeFlags,
            WidthFactor = WidthFactor,
            ObliqueAngleDeg = ObliqueAngleDeg,
            Backwards = Backwards,
            UpsideDown = UpsideDown,
        };
    }

    /// <summary>
    /// Từ điển kiểu chữ dùng chung của cả project, kèm tên kiểu đang chọn.
    /// </summary>
    public sealed class TextStyleLibrary
    {
        /// <summary>Tên kiểu mặc định được tạo khi thư viện trống.</summary>
        public const string StandardName = "Standard";

        /// <summary>Độ cao chữ mặc định (mm) khi kiểu hiện tại không gắn độ cao riêng.</summary>
        public const double DefaultHeightMm = 250;

        /// <summary>Tên kiểu đang chọn; <c>null</c> khi chưa từng chọn kiểu nào (<see cref="EnsureCurrent"/> sẽ chọn kiểu đầu tiên).</summary>
        public string? CurrentStyleName { get; set; }

        /// <summary>Toàn bộ kiểu chữ của project, khóa là tên (không phân biệt hoa thường).</summary>
        public Dictionary<string, TextStyleDefinition> Styles { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Kiểu đang nhắm tới; <c>null</c> khi thư viện trống hoặc <see cref="CurrentStyleName"/> trỏ vào kiểu không còn tồn tại.</summary>
        public TextStyleDefinition? CurrentStyle =>
            CurrentStyleName is { } n && Styles.TryGetValue(n, out var s) ? s : null;

        /// <summary>Kiểu hiện tại CÓ độ cao riêng (lớn hơn 0) hay không (<see cref="TextStyleDefinition.HeightMm"/> = 0 nghĩa là "theo mặc định").</summary>
        public bool CurrentHasFixedHeight => CurrentStyle is { } s && s.HeightMm > 0;

        /// <summary>
        /// Lưu độ cao của một kiểu theo tên — đè độ cao nếu tên đã tồn tại, tạo mới nếu chưa.
        /// </summary>
        public void Save(string name, double heightMm)
        {
            // Only the height changes; font, width factor and the other properties stay as they
            // were.
            if (Styles.TryGetValue(name, out var s)) { s.HeightMm = heightMm; return; }
            // A new style starts with an empty font name, width factor 1.0 and no TrueType flags.
            Styles[name] = new TextStyleDefinition { Name = name, HeightMm = heightMm };
        }

        /// <summary>
        /// Lưu trọn mọi thuộc tính của kiểu chữ — ghi một bản sao độc lập vào thư viện theo tên của nó
        /// (đè nếu tên đã tồn tại).
        /// </summary>
        public void Save(TextStyleDefinition style)
        {
            // Stores a clone so the caller's object stays detached. Unlike the height-only Save,
            // an existing entry is replaced by a new instance, so references to the old one stop
            // tracking the library. With ignore-case keys the earlier key text is kept.
            var clone = style.Clone();
            Styles[clone.Name] = clone;
        }

        /// <summary>Chọn kiểu theo tên (không phân biệt hoa thường); không tồn tại trả <c>false</c>, không thay đổi gì.</summary>
        public bool SetCurrent(string name)
        {
            // Matched ignoring case; the name is stored with the caller's casing.
            if (!Styles.ContainsKey(name)) return false;
            CurrentStyleName = name;
            return true;
        }

        /// <summary>
        /// Thư viện trống thì tạo kiểu "Standard" (HeightMm = 0) và chọn nó; tên hiện tại trỏ sai thì chọn kiểu đầu tiên theo thứ tự tên.
        /// Trả kiểu đang chọn.
        /// </summary>
        public TextStyleDefinition EnsureCurrent()
        {
            if (Styles.Count == 0)
            {
                // HeightMm 0 means no fixed height, so text with this style falls back to the
                // default through GetEffectiveHeightMm.
                Styles[StandardName] = new TextStyleDefinition { Name = StandardName, HeightMm = 0 };
                CurrentStyleName = StandardName;
            }
            else if (string.IsNullOrEmpty(CurrentStyleName) || !Styles.ContainsKey(CurrentStyleName!))
            {
                // Ordered by name, so the chosen style does not depend on the dictionary's
                // enumeration order.
                CurrentStyleName = Styles.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).First();
            }
            // Both branches leave CurrentStyleName pointing at an existing key, so this lookup
            // never throws and the result is never null.
            return Styles[CurrentStyleName!];
        }

        /// <summary>
        /// Trả kiểu đang chọn (tạo mặc định nếu cần) sau khi cho phép đổi nội dung của nó <em>ngay tại chỗ</em>,
        /// KHÔNG đổi tên kiểu.
        /// </summary>
        /// <returns>Kiểu đang chọn sau khi đã áp giá trị.</returns>
        public TextStyleDefinition? ModifyCurrent(Action<TextStyleDefinition> change)
        {
            // EnsureCurrent never returns null, so change always receives a style.
            var s = EnsureCurrent();
            change(s!);
            return s;
        }

        /// <summary>Sửa kiểu theo tên (tên không tồn tại thì tạo mới với HeightMm = 0) rồi trả kiểu đó.</summary>
        public TextStyleDefinition Modify(string name, Action<TextStyleDefinition> change)
        {
            // A missing style is added before change runs, so it stays in the library even if
            // change throws.
            if (!Styles.TryGetValue(name, out var s)) { s = new TextStyleDefinition { Name = name, HeightMm = 0 }; Styles[name] = s; }
            change(s);
            return s;
        }

        /// <summary>
        /// Độ cao chữ hiệu lực của kiểu hiện tại; không có kiểu hoặc kiểu không gắn độ cao riêng
        /// (<see cref="TextStyleDefinition.HeightMm"/> ≤ 0) thì trả <paramref name="defaultMm"/>.
        /// </summary>
        public double GetEffectiveHeightMm(double defaultMm = DefaultHeightMm)
        {
            // Reads CurrentStyle directly, without EnsureCurrent, so this getter never creates a
            // style.
            var s = CurrentStyle;
            // Zero and negative heights both mean default: HeightMm 0 or -5 gives 250 with the
            // default argument, while 350 gives 350.
            return s is null || s.HeightMm <= 0 ? defaultMm : s.HeightMm;
        }

        /// <summary>Phông chữ hiệu lực của kiểu; không có kiểu thì dùng <paramref name="fallback"/>.</summary>
        public string GetEffectiveFontName(string fallback = "") => CurrentStyle?.FontName ?? fallback;
        /// <summary>Hệ số rộng chữ hiệu lực của kiểu (<see cref="TextStyleDefinition.WidthFactor"/>); không có kiểu thì dùng <paramref name="fallback"/>.</summary>
        public double GetEffectiveWidthFactor(double fallback = 1.0) => CurrentStyle?.WidthFactor ?? fallback;
        /// <summary>Góc nghiêng oblique hiệu lực của kiểu (<see cref="TextStyleDefinition.ObliqueAngleDeg"/>); không có kiểu thì dùng <paramref name="fallback"/>.</summary>
        public double GetEffectiveObliqueAngleDeg(double fallback = 0) => CurrentStyle?.ObliqueAngleDeg ?? fallback;
        /// <summary>Cờ ghi chữ ngược hiệu lực của kiểu (<see cref="TextStyleDefinition.Backwards"/>); không có kiểu thì dùng <paramref name="fallback"/>.</summary>
        public bool GetEffectiveBackwards(bool fallback = false) => CurrentStyle?.Backwards ?? fallback;
        /// <summary>Cờ ghi chữ lộn ngược hiệu lực của kiểu (<see cref="TextStyleDefinition.UpsideDown"/>); không có kiểu thì dùng <paramref name="fallback"/>.</summary>
        public bool GetEffectiveUpsideDown(bool fallback = false) => CurrentStyle?.UpsideDown ?? fallback;

        /// <summary>Tên kiểu, sắp xếp không phân biệt hoa thường cho danh sách combo.</summary>
        public IEnumerable<string> Names() => Styles.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
    }
}
