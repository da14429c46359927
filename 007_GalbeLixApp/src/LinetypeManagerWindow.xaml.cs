/*
 * A WPF dialog that lists linetypes from a LinetypeDraft and lets the user filter them, rename
 * them, edit their descriptions, delete, load and set the current one, then writes the scale
 * settings back on OK. The constructor sets captions, creates the draft, seeds the filter and
 * scale controls, and fills the list. NapBang rebuilds the rows, then HienChiTietDong copies the
 * selected row into the detail boxes. Edits go back through GhiChiTiet when a box loses focus or
 * OK is pressed. The _dangCapNhat flag is shared by all of these so that changing controls from
 * code does not re-enter the handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;

namespace GalbeLix.App
{
    /// <summary>
    /// Hộp thoại quản lý kiểu nét.
    /// </summary>
    public partial class LinetypeManagerWindow : Window
    {
        /// <summary>
        /// True while code is filling controls. Handlers return early while it is set, so
        /// Items.Clear or SelectedIndex assignments neither trigger a rebuild nor write half-filled
        /// detail boxes back.
        /// </summary>
        private bool _dangCapNhat;
        /// <summary>
        /// Whether the detail group is shown. Only ChiTiet_Click flips it, and its starting value
        /// false matches the "Hiện chi tiết" caption set in DatChu.
        /// </summary>
        private bool _chiTiet;

        /// <summary>
        /// Một hàng của ListView: tên thô, mô tả và hình xem trước.
        /// </summary>
        public sealed class HangNet
        {
            public required string Name { get; init; }
            public required string Description { get; init; }
            public required bool IsSystem { get; init; }
            /// <summary>
            /// Preview element built by VeMau from this row's pattern.
            /// </summary>
            public required UIElement Mau { get; init; }
        }

        /// <summary>Bộ điều khiển đang nắm phiên sửa.</summary>
        public LinetypeDraft Draft { get; }

        public LinetypeManagerWindow(ProjectDocument doc, DraftingSettings settings)
        {
            InitializeComponent();
            // Captions are set first; any key missing from resources keeps the built-in default
            // text.
            DatChu();

            Draft = new LinetypeDraft(doc, settings);

            LocCombo.Items.Add(Chuoi("Ltm_LocTatCa", "Hiện mọi kiểu nét"));
            LocCombo.Items.Add(Chuoi("Ltm_LocDangDung", "Hiện mọi kiểu nét đang dùng"));
            LocCombo.Items.Add(Chuoi("Ltm_LocXref", "Hiện mọi kiểu nét phụ thuộc tham chiếu ngoài"));

            // Chặn sự kiện khi nạp bộ lọc và hệ số: gán lúc đang dựng sẽ gọi NapBang dở dang.
            _dangCapNhat = true;
            // Loc casts this index straight to LinetypeFilter, so the order of the three Items.Add
            // calls above fixes which filter each entry means.
            LocCombo.SelectedIndex = 0;
            GiayBox.IsChecked = Draft.PaperSpaceUnits;
            ToanCucBox.Text = DinhDangHeSo(Draft.GlobalScale);
            DoiTuongBox.Text = DinhDangHeSo(Draft.CurrentObjectScale);
            _dangCapNhat = false;

            // Passing null preselects nothing, so the detail boxes start empty and disabled.
            NapBang(null);
            CapNhatHienHanh();
        }

        /// <summary>
        /// Chuỗi giao diện tra trong tài nguyên của ứng dụng. Khoá chưa tra được
        /// thì dùng giá trị mặc định.
        /// </summary>
        private string Chuoi(string khoa, string macDinh)
        {
            // A resource that exists but is not a string also falls back to the default.
            return TryFindResource(khoa) as string ?? macDinh;
        }

        private void DatChu()
        {
            Title = Chuoi("Ltm_TieuDe", "Quản lý kiểu nét");
            NhomLoc.Header = Chuoi("Ltm_NhomLoc", "Bộ lọc kiểu nét");
            DaoBox.Content = Chuoi("Ltm_DaoLoc", "Đảo bộ lọc");
            NhanHienHanh.Text = Chuoi("Ltm_NhanHienHanh", "Kiểu nét hiện hành:");
            CotTen.Header = Chuoi("Ltm_CotTen", "Kiểu nét");
            CotHinh.Header = Chuoi("Ltm_CotHinh", "Hình dạng");
            CotMoTa.Header = Chuoi("Ltm_CotMoTa", "Mô tả");
            NutNap.Content = Chuoi("Ltm_NutNap", "Nạp...");
            NutXoa.Content = Chuoi("Ltm_NutXoa", "Xoá");
            NutHienHanh.Content = Chuoi("Ltm_NutHienHanh", "Hiện hành");
            NutChiTiet.Content = Chuoi("Ltm_NutHienChiTiet", "Hiện chi tiết");
            NhomChiTiet.Header = Chuoi("Ltm_NhomChiTiet", "Chi tiết");
            NhanTen.Text = Chuoi("Ltm_NhanTen", "Tên:");
            NhanMoTa.Text = Chuoi("Ltm_NhanMoTa", "Mô tả:");
            GiayBox.Content = Chuoi("Ltm_DonViGiay", "Dùng đơn vị tờ giấy khi tính tỉ lệ");
            NhanToanCuc.Text = Chuoi("Ltm_NhanToanCuc", "Hệ số tỉ lệ toàn cục:");
            NhanDoiTuong.Text = Chuoi("Ltm_NhanDoiTuong", "Tỉ lệ của đối tượng hiện hành:");
            NutOK.Content = Chuoi("Ltm_NutOK", "OK");
            NutHuy.Content = Chuoi("Ltm_NutHuy", "Hủy");
        }

        /// <summary>
        /// Shows at least four and at most six decimals in the current culture; under en-US, 1
        /// becomes "1.0000" and 0.1234567 becomes "0.123457".
        /// </summary>
        private static string DinhDangHeSo(double v) => v.ToString("0.0000##", CultureInfo.CurrentCulture);

        /// <summary>
        /// SelectedIndex is -1 when nothing is selected; it is clamped to 0 so the cast always
        /// yields the first filter value.
        /// </summary>
        private LinetypeFilter Loc => (LinetypeFilter)Math.Max(LocCombo.SelectedIndex, 0);

        /// <summary>
        /// Raw name of the selected row, or null when there is no selection.
        /// </summary>
        private string? DangChon => (BangNet.SelectedItem as HangNet)?.Name;

        /// <summary>
        /// Dựng lại bảng và chọn lại hàng theo tên thô, không phân biệt hoa thường.
        /// </summary>
        private void NapBang(string? giuChon)
        {
            // Clearing and refilling Items raises selection changes; the flag makes Bang_Changed
            // ignore them.
            _dangCapNhat = true;
            try
            {
                BangNet.Items.Clear();
                foreach (var d in Draft.Rows(Loc, DaoBox.IsChecked == true))
                    BangNet.Items.Add(new HangNet
                    {
                        Name = d.Name,
                        Description = d.Description,
                        IsSystem = d.IsSystem,
                        Mau = VeMau(d.Pattern),
                    });

                // If the name is not in the filtered list, FirstOrDefault gives null and the
                // selection is cleared.
                if (giuChon is not null)
                    BangNet.SelectedItem = BangNet.Items.Cast<HangNet>()
                        .FirstOrDefault(h => string.Equals(h.Name, giuChon, StringComparison.OrdinalIgnoreCase));
            }
            finally { _dangCapNhat = false; }

            // Called once, after the guarded block, so the detail boxes show the final selection
            // rather than each intermediate one.
            HienChiTietDong();
        }

        /// <summary>Xem trước hình dạng: không có mẫu thì nét liền, có mẫu thì nét đứt.</summary>
        private static UIElement VeMau(IReadOnlyList<double> mau)
        {
            var dong = new Line { X1 = 0, X2 = 96, Y1 = 7, Y2 = 7, Stroke = Brushes.White, StrokeThickness = 1.4 };
            // A pattern whose absolute values sum to zero is drawn solid, the same as an empty
            // one.
            if (mau.Count == 0 || mau.Sum(Math.Abs) <= 0)
                return dong;

            var xep = new DoubleCollection();
            foreach (var m in mau)
                xep.Add(Math.Max(Math.Abs(m) * 2.2, m == 0 ? 0.6 : 1.2) / 1.4);
            // Duplicating the last length makes the count even, so the dash array always pairs
            // dashes with gaps.
            if (xep.Count % 2 == 1)
                xep.Add(xep[xep.Count - 1]);
            dong.StrokeDashArray = xep;
            return dong;
        }

        private void Loc_Changed(object sender, RoutedEventArgs e)
        {
            // The null check covers the filter event firing before BangNet is available.
            if (_dangCapNhat || BangNet is null)
                return;
            // The rebuild keeps the current row selected by name when it survives the new filter.
            NapBang(DangChon);
        }

        private void Bang_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_dangCapNhat)
                return;
            HienChiTietDong();
        }

        private void CapNhatHienHanh()
        {
            GiaTriHienHanh.Text = Draft.CurrentName;
        }

        private void HienChiTietDong()
        {
            _dangCapNhat = true;
            try
            {
                var h = BangNet.SelectedItem as HangNet;
                TenBox.Text = h?.Name ?? "";
                MoTaBox.Text = h?.Description ?? "";

                // Kiểu nét hệ thống không sửa được.
                TenBox.IsEnabled = MoTaBox.IsEnabled = h is not null && !h.IsSystem;
            }
            finally { _dangCapNhat = false; }
        }

        /// <summary>Rời ô tên/mô tả mới ghi vào.</summary>
        private void ChiTiet_LostFocus(object sender, RoutedEventArgs e) => GhiChiTiet();

        private bool GhiChiTiet()
        {
            // Returning true means there is nothing to save, so a caller such as Ok_Click may
            // proceed.
            if (_dangCapNhat || BangNet.SelectedItem is not HangNet h || h.IsSystem)
                return true;
            // Unchanged text avoids a call to Draft.Sua and a rebuild.
            if (TenBox.Text == h.Name && MoTaBox.Text == h.Description)
                return true;

            switch (Draft.Sua(h.Name, TenBox.Text ?? "", MoTaBox.Text ?? ""))
            {
                case LinetypeEditResult.Ok:
                    // Reselects using the trimmed typed name, so the edited row stays selected
                    // when its stored name matches that text case-insensitively.
                    NapBang((TenBox.Text ?? "").Trim());
                    return true;
                case LinetypeEditResult.InvalidName:
                    Bao(Chuoi("Ltm_LoiTen", "Tên kiểu nét không hợp lệ."));
                    break;
                case LinetypeEditResult.DuplicateName:
                    Bao(Chuoi("Ltm_LoiTrungTen", "Đã có kiểu nét trùng tên này."));
                    break;
            }
            // On any non-Ok result the boxes revert to the row's stored values, and false tells
            // Ok_Click to keep the dialog open.
            HienChiTietDong();
            return false;
        }

        private void ChiTiet_Click(object sender, RoutedEventArgs e)
        {
            _chiTiet = !_chiTiet;
            NhomChiTiet.Visibility = _chiTiet ? Visibility.Visible : Visibility.Collapsed;
            NutChiTiet.Content = _chiTiet
                ? Chuoi("Ltm_NutAnChiTiet", "Ẩn chi tiết")
                : Chuoi("Ltm_NutHienChiTiet", "Hiện chi tiết");
        }

        /// <summary>
        /// Nơi nhận thông báo của hộp thoại. Chưa gán thì rơi về MessageBox.
        /// </summary>
        internal static Action<string>? HienThongBao { get; set; }

        /// <summary>
        /// HienThongBao, when set, replaces the message box for every message shown by this dialog.
        /// </summary>
        private void Bao(string chu)
        {
            if (HienThongBao is not null)
                HienThongBao(chu);
            else
                MessageBox.Show(this, chu, "ZalleTia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void HienHanh_Click(object sender, RoutedEventArgs e)
        {
            // With no selection the button does nothing.
            if (DangChon is not { } ten)
                return;
            // The label is refreshed only when SetCurrent reports success.
            if (Draft.SetCurrent(ten))
                CapNhatHienHanh();
        }

        private void Xoa_Click(object sender, RoutedEventArgs e)
        {
            if (DangChon is not { } ten)
                return;
            switch (Draft.Delete(ten))
            {
                case LinetypeDeleteResult.Deleted:
                    // Nothing is reselected because the deleted row no longer exists.
                    NapBang(null);
                    break;
                case LinetypeDeleteResult.NotFound:
                    break;
                // Every other result shows the same text listing all the reasons a linetype cannot
                // be deleted, not only the one that applied.
                default:
                    // Chặn thì nói lý do.
                    Bao(Chuoi("Ltm_KhongXoa", "Không xoá kiểu nét đã chọn.") + "\n\n" +
                        Chuoi("Ltm_KhongXoaDau", "Các kiểu nét sau không xoá được:") + "\n" +
                        "    " + Chuoi("Ltm_LyDoHeThong",
                            "Kiểu nét ByLayer, ByBlock và Continuous") + "\n" +
                        "    " + Chuoi("Ltm_LyDoHienHanh", "Kiểu nét hiện hành") + "\n" +
                        "    " + Chuoi("Ltm_LyDoXref",
                            "Kiểu nét phụ thuộc tham chiếu ngoài") + "\n" +
                        "    " + Chuoi("Ltm_LyDoDangDung",
                            "Kiểu nét đang được lớp hoặc đối tượng dùng"));
                    break;
            }
        }

        private void Nap_Click(object sender, RoutedEventArgs e)
        {
            var hop = new LinetypeLoadWindow { Owner = this };
            // Cancelling, or confirming with nothing chosen, leaves the draft untouched.
            if (hop.ShowDialog() != true || hop.DaChon.Count == 0)
                return;
            Draft.Nap(hop.DaChon);
            // The rebuild keeps the current selection by name so loaded rows appear without losing
            // it.
            NapBang(DangChon);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // A pending name or description edit is committed first; if it fails, its message has
            // already been shown and the dialog stays open.
            if (!GhiChiTiet())
                return;
            // Both scales are parsed before any assignment, so one bad value leaves all three
            // settings unchanged.
            if (!LinetypeDraft.TryParseScale(ToanCucBox.Text, out var toan)
                || !LinetypeDraft.TryParseScale(DoiTuongBox.Text, out var doiTuong))
            {
                Bao(Chuoi("Ltm_LoiHeSo", "Giá trị tỉ lệ không hợp lệ.") + "\n\n" +
                    Chuoi("Ltm_LoiHeSoChiTiet", "Tỉ lệ phải là số dương khác không."));
                return;
            }

            Draft.GlobalScale = toan;
            Draft.CurrentObjectScale = doiTuong;
            Draft.PaperSpaceUnits = GiayBox.IsChecked == true;
            // Setting DialogResult closes the window and returns true from ShowDialog.
            DialogResult = true;
        }
    }
}
