using System;
using System.Collections.Generic;
using System.Linq;

namespace GalbeLix.Core.Document
{
    /// <summary>
    /// <para>Nguồn sự thật cho các kiểu bảng trong project: tên style → <see cref="TableStyleDefinition"/>, kèm tên style hiện tại
    /// dùng khi tạo bảng mới.</para>
    /// <para>Khi không có style hiện tại, các giá trị hiệu lực lấy fallback — xem <see cref="GetEffectiveTextHeightMm"/>.</para>
    /// </summary>
    public sealed class TableStyleLibrary
    {
        /// <summary>Độ cao chữ mặc định (mm) — fallback khi không có style hiện tại.</summary>
        public const double DefaultTextHeightMm = 250;

        /// <summary>Chiều cao hàng mặc định (mm).</summary>
        public const double DefaultRowHeightMm = 500;

        /// <summary>Tên kiểu khởi tạo cho thư viện mới.</summary>
        public const string StandardName = "Standard";

        /// <summary>Tên kiểu table đang được chọn cho thao tác tiếp theo; <c>null</c> khi thư viện trống hoặc trỏ vào kiểu đã bị xoá/đổi tên.</summary>
        public string? CurrentStyleName { get; set; }

        /// <summary>Toàn bộ kiểu bảng của project, khóa là tên (không phân biệt hoa thường).</summary>
        public Dictionary<string, TableStyleDefinition> Styles { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Style đang chọn; <c>null</c> khi thư viện trống hoặc <see cref="CurrentStyleName"/> trỏ vào kiểu không còn tồn tại.</summary>
        public TableStyleDefinition? CurrentStyle =>
            CurrentStyleName is { } n && Styles.TryGetValue(n, out var s) ? s : null;

        /// <summary>
        /// Thư viện trống thì tạo style "Standard" và chọn nó; thư viện đã có style thì giữ nguyên nội dung,
        /// chỉ sửa <see cref="CurrentStyleName"/> bị trỏ sai về kiểu đầu tiên theo thứ tự tên.
        /// </summary>
        public void EnsureStandard()
        {
            // Only an empty library gets Standard; otherwise only a missing or dangling current
            // name is repointed. Afterwards CurrentStyle is never null.
            if (Styles.Count == 0)
            {
                Styles[StandardName] = new TableStyleDefinition { Name = StandardName };
                CurrentStyleName = StandardName;
            }
            else if (string.IsNullOrEmpty(CurrentStyleName) || !Styles.ContainsKey(CurrentStyleName!))
                CurrentStyleName = Styles.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).First();
        }

        /// <summary>Lưu nội dung style; đè độ cao nếu đã có, tạo mới nếu chưa có.</summary>
        public void Save(string name, double textHeightMm, double rowHeightMm)
        {
            // Existing styles are updated in place so references to them stay valid; the text
            // height setter writes both the data and header cells.
            if (Styles.TryGetValue(name, out var s)) { s.TextHeightMm = textHeightMm; s.RowHeightMm = rowHeightMm; return; }
            Styles[name] = new TableStyleDefinition { Name = name, TextHeightMm = textHeightMm, RowHeightMm = rowHeightMm };
        }

        /// <summary>Gọi <see cref="EnsureStandard"/> rồi trả <see cref="CurrentStyle"/>.</summary>
        public TableStyleDefinition? EnsureCurrent() { EnsureStandard(); return CurrentStyle; }

        /// <summary>
        /// Trả style hiện tại (tạo mặc định nếu cần) sau khi cho phép đổi nội dung ngay tại chỗ — giữ nguyên <see cref="CurrentStyleName"/>.
        /// </summary>
        public TableStyleDefinition? ModifyCurrent(Action<TableStyleDefinition> change)
        {
            // EnsureCurrent has just guaranteed a current style, so the null-forgiving operator
            // holds and change always runs.
            var s = EnsureCurrent();
            change(s!);
            return s;
        }

        /// <summary>Chọn style đang dùng cho bảng mới — trả <c>false</c> nếu tên không tồn tại, không ghi gì.</summary>
        public bool SetCurrent(string name)
        {
            // Lookup ignores case; the name is stored as given and still resolves through the
            // ignore-case dictionary.
            if (!Styles.ContainsKey(name)) return false;
            CurrentStyleName = name;
            return true;
        }

        /// <summary>Style theo tên; tên rỗng hoặc không tồn tại thì trả style hiện tại (qua <see cref="EnsureCurrent"/>).</summary>
        public TableStyleDefinition? ResolveStyle(string? name)
        {
            // An empty or unknown name falls back silently, and may create Standard as a side
            // effect.
            if (!string.IsNullOrEmpty(name) && Styles.TryGetValue(name, out var s)) return s;
            return EnsureCurrent();
        }

        /// <summary>Chép toàn bộ nội dung thư viện sang một bản mới độc lập — dùng cho snapshot undo.</summary>
        public TableStyleLibrary Clone()
        {
            // Built with an explicit ignore-case comparer, whatever comparer the assigned Styles
            // dictionary uses.
            var copyStyles = new Dictionary<string, TableStyleDefinition>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, style) in Styles) copyStyles[name] = style.Clone();
            // The current name is copied as is, even when it no longer matches a style.
            return new TableStyleLibrary { CurrentStyleName = CurrentStyleName, Styles = copyStyles };
        }

        /// <summary>Nạp lại nội dung từ <paramref name="snapshot"/> — dùng khi undo. Xóa style không có trong snapshot, chép đè style đã có bằng <see cref="TableStyleDefinition.CopyFrom"/> để giữ tham chiếu instance, tạo lại style còn thiếu.</summary>
        public void RestoreFrom(TableStyleLibrary snapshot)
        {
            // ToList takes the names first, so the removals do not run during enumeration of the
            // same dictionary.
            foreach (var name in Styles.Keys.Where(k => !snapshot.Styles.ContainsKey(k)).ToList()) Styles.Remove(name);
            foreach (var (name, saved) in snapshot.Styles)
            {
                // Cloning keeps the snapshot's own instances out of the live library, so the same
                // snapshot can be restored again.
                var normalized = saved.Clone();
                if (Styles.TryGetValue(name, out var existing)) existing.CopyFrom(normalized);
                else Styles[name] = normalized;
            }
            // Taken unvalidated; it may be null or dangling until the next EnsureStandard.
            CurrentStyleName = snapshot.CurrentStyleName;
        }

        /// <inheritdoc cref="TableStyleDefinition.TextHeightMm"/>
        public double GetEffectiveTextHeightMm(double fallbackMm = DefaultTextHeightMm)
        {
            // Reading the effective value can add Standard to an empty library.
            EnsureStandard();
            return CurrentStyle?.TextHeightMm ?? fallbackMm;
        }

        /// <inheritdoc cref="TableStyleDefinition.RowHeightMm"/>
        public double GetEffectiveRowHeightMm(double fallbackMm = DefaultRowHeightMm)
        {
            EnsureStandard();
            return CurrentStyle?.RowHeightMm ?? fallbackMm;
        }

        /// <summary>Đổi độ cao chữ của kiểu hiện tại, giữ nguyên chiều cao hàng.</summary>
        public void SetCurrentTextHeight(double textHeightMm)
        {
            EnsureStandard();
            // Non-null and present after EnsureStandard, so the indexer cannot throw.
            var name = CurrentStyleName!;
            var rowH = Styles[name].RowHeightMm;
            Save(name, textHeightMm, rowH);
        }

        /// <summary>Đổi chiều cao hàng của kiểu hiện tại, giữ nguyên độ cao chữ.</summary>
        public void SetCurrentRowHeight(double rowHeightMm)
        {
            EnsureStandard();
            var name = CurrentStyleName!;
            var textH = Styles[name].TextHeightMm;
            Save(name, textH, rowHeightMm);
        }

        /// <summary>Tên kiểu, sắp xếp không phân biệt hoa thường cho danh sách combo.</summary>
        public IEnumerable<string> Names() => Styles.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
    }
}
