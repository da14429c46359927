using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace GalbeLix.App
{
    /// <summary>Gắn chú giải cho các nút trên Ribbon.
    /// Tên lệnh của nút tra theo thứ tự:
    ///   1. Lệnh gắn bằng <see cref="LenhProperty"/> (Lenh="…") trên nút.
    ///   2. <c>Tag</c> là chuỗi có dạng tên lệnh (<c>Tag="DIMENSION"</c>).
    ///   3. Tên lệnh ở đầu chú giải cũ ("MEAS (đo góc)" → MEAS).
    /// Lời giải lấy từ bảng <see cref="RibbonTipBang.Bang"/> theo tên lệnh, rồi từ chú giải
    /// cũ (khoá tài nguyên hoặc chuỗi cứng), rồi từ nhãn <c>RibbonAtt.Caption</c>, cuối cùng
    /// là chính tên lệnh. Nút không có gì để hiện thì để nguyên.</summary>
    public static class RibbonTip
    {
        /// <summary>Lệnh tương ứng của nút — ví dụ <c>Lenh="DIMENSION"</c>, <c>"MOUSETRAP"</c>,
        /// <c>"VBRUN"</c>.</summary>
        public static readonly DependencyProperty LenhProperty =
            DependencyProperty.RegisterAttached("Lenh", typeof(string), typeof(RibbonTip));

        /// <summary>
        /// Returns null when no command is attached; the button then falls through to Tag and the
        /// old tooltip text.
        /// </summary>
        public static string GetLenh(DependencyObject d) => (string)d.GetValue(LenhProperty);

        public static void SetLenh(DependencyObject d, string value) => d.SetValue(LenhProperty, value);

        /// <summary>Tên lệnh CAD: 2..25 ký tự, chữ+số+gạch dưới. Dùng để nhận
        /// <c>Tag="MOUSETRAP"</c>.</summary>
        private static readonly Regex MaLenh = new("^[A-Za-z][A-Za-z0-9_]{1,24}$", RegexOptions.Compiled);

        /// <summary>
        /// Matches a leading upper-case command name with an optional parenthesised note, so "MEAS
        /// (đo góc)" yields MEAS; lower-case or prose tooltips yield no command.
        /// </summary>
        private static readonly Regex LenhDauChuCu =
            new(@"^([A-Z][A-Z0-9_]{1,24})(\s*\(.*\))?$", RegexOptions.Compiled);
        /// <summary>Thời gian chờ trước khi hiện chú giải — dài hơn thời gian đợi mặc định
        /// của tooltip WPF nên một cú trỏ lướt qua không bật chú giải lên.</summary>
        public const int TreHienMs = 700;

        /// <summary>Thời gian nhãn nổi giữ trên màn — 40 giây.</summary>
        public const int ThoiGianHienMs = 40000;

        /// <summary>Gắn chú giải cho mọi nút của cây <paramref name="goc"/> chưa có ToolTip.</summary>
        /// <returns>Số nút được gắn.</returns>
        public static int GanChoCay(DependencyObject goc)
        {
            // Counts only buttons newly given a tip; buttons skipped or already converted add
            // nothing.
            int n = 0;
            // Walks the logical tree, not the visual one, so buttons inside templates are not
            // reached; non-DependencyObject children such as plain strings are skipped.
            foreach (var con in LogicalTreeHelper.GetChildren(goc).OfType<DependencyObject>())
            {
                // A button is still descended into after it is handled, so buttons nested inside
                // button content are counted too.
                if (con is ButtonBase nut && GanChoNut(nut)) n++;
                n += GanChoCay(con);
            }
            return n;
        }

        /// <summary>Gắn chú giải cho từng nút; nút đã có ToolTip kiểu khác (không phải chuỗi
        /// hay DynamicResource) thì bỏ qua. Trả <c>true</c> nếu gắn mới.</summary>
        public static bool GanChoNut(ButtonBase nut)
        {
            // Makes repeated calls idempotent: a button already converted is never wrapped a
            // second time.
            if (nut.ToolTip is RibbonTipToolTip) return false;
            // ReadLocalValue để phân biệt chuỗi cứng, DynamicResource hay chưa gán.
            var goc = nut.ReadLocalValue(ToolTipService.ToolTipProperty);
            // At most one of these ends up set, except when a resource reference exposes no key
            // and the resolved text is taken instead.
            string khoaCu = null, chuCu = null;   // chú giải cũ: ResourceKey hoặc chuỗi cứng
            switch (goc)
            {
                case string s: chuCu = s; break;                   // ToolTip="TEAM" (chuỗi cứng)
                // Any binding or other non-resource expression returns false below, so the button
                // keeps its existing tooltip.
                case Expression bt:                                // ToolTip="{DynamicResource…}"
                    // Kiểu biểu thức này là internal của WPF nên so theo tên,
                    // khoá lấy qua Reflection.
                    if (bt.GetType().Name != "ResourceReferenceExpression") return false;
                    khoaCu = KhoaTuBieuThuc(bt);
                    // With no readable key the current resolved text is kept as a fixed string and
                    // will not follow later resource changes.
                    if (khoaCu == null) chuCu = nut.ToolTip as string;   // không lộ khoá: lấy chữ
                    break;
                default:                                           // ToolTip riêng kiểu khác
                    // A tooltip set as an object, or a value not set locally (style or inherited),
                    // leaves the button untouched.
                    if (goc != DependencyProperty.UnsetValue) return false;
                    break;                                         // bỏ trống: tra ở dưới
            }

            // Null when no source gives a command; the table lookup below then uses the empty
            // string and finds nothing.
            var lenh = TenLenh(nut, khoaCu, chuCu);
            RibbonTipBang.Bang.TryGetValue(lenh ?? "", out var muc);
            // Không mục bảng, không khoá, không chữ, không nhãn → không có gì để hiện.
            if (muc == null && khoaCu == null && string.IsNullOrWhiteSpace(chuCu)
                && string.IsNullOrWhiteSpace(RibbonAtt.GetCaption(nut))) return false;
            // Returning false above keeps buttons with no title source from showing an empty
            // popup.
            var info = new RibbonTipInfo(nut, lenh, muc, khoaCu, chuCu);
            nut.ToolTip = new RibbonTipToolTip(info);
            // These delays are set per button, so other tooltips in the window keep the WPF
            // defaults.
            ToolTipService.SetInitialShowDelay(nut, TreHienMs);
            ToolTipService.SetShowDuration(nut, ThoiGianHienMs);
            // A short delay between tips lets the user move along the ribbon and see the next tip
            // almost at once.
            ToolTipService.SetBetweenShowDelay(nut, 100);
            // Each call attaches a new handler, but the check at the top stops a second call on
            // the same button.
            nut.ToolTipOpening += (_, _) => info.LamMoi();  // phòng khi bảng/chú giải nạp muộn
            return true;
        }

        /// <summary>Tên lệnh CAD của nút theo 3 tầng — xem bình luận lớp này:
        /// ① gắn <c>Lenh="…"</c>, ② Tag kiểu <c>Tag="DIMENSION"</c>, ③ tên lệnh
        /// ở đầu chú giải cũ.</summary>
        private static string TenLenh(ButtonBase nut, string khoaCu, string chuCu)
        {
            // An explicit Lenh wins even if it would fail the MaLenh pattern; only Tag is
            // filtered.
            var lenh = GetLenh(nut);
            if (!string.IsNullOrEmpty(lenh)) return lenh;
            // Tag must be 2 to 25 characters starting with a letter, so numeric or free-text Tags
            // are ignored.
            if (nut.Tag is string tag && MaLenh.IsMatch(tag)) return tag;
            // Chú giải cũ kiểu "MEAS (đo góc)" → MEAS; chú giải khác thì không có lệnh.
            var thietMa = chuCu ?? (khoaCu == null ? null
                                    : Application.Current?.TryFindResource(khoaCu) as string);
            // A key that is not found or does not resolve to a string gives no command.
            if (thietMa == null) return null;
            // Trimming first lets surrounding spaces in the old text still match the anchored
            // pattern.
            var m = LenhDauChuCu.Match(thietMa.Trim());
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>Tên khoá của biểu thức <c>{DynamicResource}</c> — đọc qua
        /// Reflection vì kiểu biểu thức là internal (xem <see cref="GanChoNut"/>).</summary>
        private static string KhoaTuBieuThuc(Expression bt)
        {
            // Any reflection failure, including a renamed or removed internal property, falls back
            // to reading the tooltip text.
            try
            {
                return bt.GetType().GetProperty("ResourceKey",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance)?.GetValue(bt) as string;
            }
            catch (Exception)
            {
                // Null here makes the caller use the resolved text instead.
                return null;
            }
        }
    }
}
