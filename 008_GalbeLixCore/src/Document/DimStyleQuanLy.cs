using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Document
{
    /// <summary>
    /// Quản lý kiểu kích thước — xoá/đổi tên — tách khỏi cửa sổ Kích thước để:
    ///  <list type="bullet">
    ///  <item>Cửa sổ không cõng logic nghiệp vụ.</item>
    ///  <item>Quy tắc có thể test mà không phải dựng giao diện.</item>
    ///  </list>
    /// </summary>
    public static class DimStyleQuanLy
    {
        /// <summary>Xoá được hay không, và vì sao.</summary>
        public static bool XoaDuoc(ProjectDocument doc, string ten, out string vuong)
        {
            vuong = null!;
            var thu = doc.DimStyles;
            // The lookup is case-insensitive through the library's dictionary comparer.
            if (string.IsNullOrWhiteSpace(ten) || !thu.Styles.ContainsKey(ten))
            { vuong = "Không có kiểu tên này."; return false; }
            // The drawing must always keep at least one dimension style.
            if (thu.Styles.Count <= 1)
            { vuong = "Đây là kiểu cuối cùng — bản vẽ phải còn ít nhất một kiểu kích thước."; return false; }
            // The current style can't be deleted because new dimensions resolve through it.
            if (string.Equals(thu.CurrentStyleName, ten, StringComparison.OrdinalIgnoreCase))
            { vuong = "Đây là kiểu hiện hành — đặt kiểu khác làm hiện hành trước đã."; return false; }

            // Deletion is refused while any dimension still uses the style, because Resolve would
            // silently re-point those dimensions to the current style.
            int dang = DemHinhDung(doc, ten);
            if (dang > 0) { vuong = $"Có {dang} kích thước đang dùng kiểu này."; return false; }
            return true;
        }

        /// <summary>Xoá thật. Trả false nếu luật chặn.</summary>
        public static bool Xoa(ProjectDocument doc, string ten)
            => XoaDuoc(doc, ten, out _) && doc.DimStyles.Styles.Remove(ten);

        /// <summary>Đổi tên, KÈM cập nhật mọi kích thước đang dùng tên cũ — kiểu được giữ đúng bằng TÊN, nên nếu
        /// quên bước này thì đổi tên là làm mất kích thước.</summary>
        public static bool DoiTen(ProjectDocument doc, string cu, string moi, out string vuong)
        {
            vuong = null!;
            var thu = doc.DimStyles;
            if (!thu.Styles.TryGetValue(cu, out var kieu))
            { vuong = "Không có kiểu tên này."; return false; }
            moi = (moi ?? "").Trim();
            if (moi.Length == 0)
            { vuong = "Tên kiểu không được để trống."; return false; }
            // A change of case only, such as "std" to "STD", is allowed even though the key
            // already exists.
            if (!string.Equals(cu, moi, StringComparison.OrdinalIgnoreCase) && thu.Styles.ContainsKey(moi))
            { vuong = $"Tên '{moi}' đã có rồi."; return false; }

            // Removed before re-adding so a case-only rename replaces the stored key spelling as
            // well.
            thu.Styles.Remove(cu);
            kieu.Name = moi;
            thu.Styles[moi] = kieu;

            // Kích thước giữ kiểu bằng tên: trỏ lại các kích thước dùng tên cũ, rồi sửa tên kiểu hiện hành.
            foreach (var d in doc.ActiveEntities.OfType<CadDimension>())
                if (string.Equals(d.StyleName, cu, StringComparison.OrdinalIgnoreCase))
                    d.StyleName = moi;
            // The current-style name is re-pointed too, otherwise EnsureStandard would later
            // reassign it to the alphabetically first style.
            if (string.Equals(thu.CurrentStyleName, cu, StringComparison.OrdinalIgnoreCase))
                thu.CurrentStyleName = moi;
            return true;
        }

        /// <summary>Đặt kiểu hiện hành của bản vẽ (xoá overrides cục bộ). Trả false nếu không có kiểu tên này.</summary>
        public static bool DatHienHanh(ProjectDocument doc, string ten)
            => doc.DimStyles.SetCurrent(ten);

        /// <summary>Có bao nhiêu kích thước đang dùng kiểu này — để hiện trong hộp thoại.</summary>
        public static int DemHinhDung(ProjectDocument doc, string ten)
            => doc.ActiveEntities.OfType<CadDimension>()
                  .Count(d => string.Equals(d.StyleName, ten, StringComparison.OrdinalIgnoreCase));
    }
}
