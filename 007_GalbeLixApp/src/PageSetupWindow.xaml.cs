/*
 * Manages the page setups of the current layout through a PageSetupManagerEngine that the
 * constructor builds from the document and the save callback. NapDanhSach rebuilds the list from
 * the engine's rows, then CapNhatChiTiet fills the details panel and enables buttons for the
 * selected row. Each button handler (set current, new, edit, import) calls the engine and then
 * reloads the list, reselecting a named row by its key when it can. The _dangNap flag mutes the
 * selection and checkbox handlers while the code itself changes those controls.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using GalbeLix.Core;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.IO;

namespace GalbeLix.App
{
    /// <summary>« Quản lý cài đặt trang in » — danh sách cài đặt trang in của layout hiện tại,
    /// chi tiết của hàng đang chọn, và các nút « Đặt hiện hành · Mới · Sửa · Nhập · Đóng ».</summary>
    public partial class PageSetupWindow : Window
    {
        private readonly PageSetupManagerEngine _engine;
        private readonly ProjectDocument _doc;
        private readonly DraftingSettings _settings;
        /// <summary>
        /// Optional import callbacks: _daNhap gets the added count, the replaced count and the file
        /// name; _khongDoc gets the file name when the file cannot be read. When they are null,
        /// nothing is reported.
        /// </summary>
        private readonly Action<int, int, string>? _daNhap;
        private readonly Action<string>? _khongDoc;

        /// <summary>Cầu chọn tệp nhập; <c>null</c> → hộp thoại mở tệp thật. Gán khi thử nghiệm.</summary>
        internal static Func<string?>? ChonTepNhap { get; set; }

        /// <summary>
        /// Kept index-for-index with DanhSach.Items, which HangDangChon relies on to map a list
        /// position back to its row.
        /// </summary>
        private List<PageSetupRow> _hang = new();
        /// <summary>
        /// Starts true so that events raised by InitializeComponent and by the constructor's
        /// control setup are ignored.
        /// </summary>
        private bool _dangNap = true;     // true trong khi nạp

        public PageSetupWindow(ProjectDocument doc, DraftingSettings settings,
            Func<PageSetupRecord, bool> luu, Action<int, int, string>? daNhap = null,
            Action<string>? khongDoc = null)
        {
            InitializeComponent();
            DatChu();
            _doc = doc;
            _settings = settings;
            _daNhap = daNhap;
            _khongDoc = khongDoc;
            _engine = new PageSetupManagerEngine(doc, luu);

            // Set while _dangNap is still true, so HienKhiTao_Changed does not write the same
            // value back into the settings.
            HienKhiTaoBox.IsChecked = settings.ShowPageSetupForNewLayouts;
            _dangNap = false;
            NapDanhSach(null);
        }

        /// <summary>Tra <paramref name="khoa"/> trong các chuỗi của ứng dụng; không có →
        /// <paramref name="macDinh"/>.</summary>
        private string Chuoi(string khoa, string macDinh) =>
            TryFindResource(khoa) as string ?? macDinh;

        private void DatChu()
        {
            Title = Chuoi("PgS_TieuDe", "Quản lý cài đặt trang in");
            NhanLayout.Text = Chuoi("PgS_NhanLayout", "Layout hiện tại:");
            NhomPageSetups.Header = Chuoi("PgS_NhomPageSetups", "Cài đặt trang in");
            NhanHienHanh.Text = Chuoi("PgS_NhanHienHanh", "Cài đặt trang in hiện hành:");
            NutDatHienTai.Content = Chuoi("PgS_NutDatHienTai", "Đặt hiện hành");
            NutMoi.Content = Chuoi("PgS_NutMoi", "Mới...");
            NutSua.Content = Chuoi("PgS_NutSua", "Sửa...");
            NutNhap.Content = Chuoi("PgS_NutNhap", "Nhập...");
            NhomChiTiet.Header = Chuoi("PgS_NhomChiTiet", "Chi tiết cài đặt trang in đã chọn");
            NhanThietBi.Text = Chuoi("PgS_NhanThietBi", "Tên thiết bị:");
            NhanMayIn.Text = Chuoi("PgS_NhanMayIn", "Máy in:");
            NhanKichCo.Text = Chuoi("PgS_NhanKichCo", "Khổ in:");
            NhanNoi.Text = Chuoi("PgS_NhanNoi", "Vị trí:");
            NhanMoTa.Text = Chuoi("PgS_NhanMoTa", "Mô tả:");
            HienKhiTaoBox.Content = Chuoi("PgS_HienKhiTaoBox", "Hiện khi tạo layout mới");
            NutDong.Content = Chuoi("PgS_NutDong", "Đóng");
        }

        // -------------------- nạp & cập nhật --------------------

        private PageSetupRow? HangDangChon =>
            DanhSach.SelectedIndex >= 0 && DanhSach.SelectedIndex < _hang.Count ? _hang[DanhSach.SelectedIndex] : null;

        /// <summary>Nạp lại danh sách; <paramref name="giu"/> giữ hàng có khoá đó được chọn.</summary>
        private void NapDanhSach(string? giu)
        {
            // The previous flag is saved and restored rather than reset to false, so a caller that
            // already muted events stays muted.
            var dang = _dangNap;
            _dangNap = true;
            _hang = _engine.Rows().ToList();
            DanhSach.Items.Clear();
            foreach (var h in _hang)
                DanhSach.Items.Add(h.Display);

            // With a null key the first row is selected. Otherwise only Named rows are matched,
            // ignoring case. For example, key "A3" with rows [layout, "a3"] gives index 1, and no
            // match (-1) falls back to row 0.
            var chon = giu == null ? 0
                : _hang.FindIndex(h => h.Kind == PageSetupRowKind.Named
                    && string.Equals(h.Key, giu, StringComparison.OrdinalIgnoreCase));
            DanhSach.SelectedIndex = chon < 0 ? 0 : chon;

            // SelectionChanged was muted during the reload, so the details are refreshed
            // explicitly below.
            _dangNap = dang;
            LayoutValue.Text = _engine.LayoutName;
            HienHanhValue.Text = _engine.CurrentName ?? Chuoi("PgS_KhongCo", "<Không có>");
            CapNhatChiTiet();
        }

        /// <summary>Khung « chi tiết » của hàng đang chọn, cùng trạng thái các nút.</summary>
        private void CapNhatChiTiet()
        {
            var hang = HangDangChon;
            // Edit is available for any selected row, but Set Current only when the engine allows
            // it for that row.
            NutDatHienTai.IsEnabled = hang != null && _engine.CanSetCurrent(hang);
            NutSua.IsEnabled = hang != null;

            if (hang == null)
                ThietBiValue.Text = MayInValue.Text = KichCoValue.Text =
                    NoiValue.Text = MoTaValue.Text = "";
            else
            {
                var chiTiet = _engine.Details(hang);
                var khong = Chuoi("PgS_Khong", "Không");
                // A missing device shows the "Không" text instead of an empty box.
                ThietBiValue.Text = chiTiet.Device ?? khong;
                MayInValue.Text = chiTiet.Device ?? khong;
                var huong = chiTiet.Landscape ? Chuoi("PgS_HuongNgang", "Ngang") : Chuoi("PgS_HuongDung", "Đứng");
                // Invariant culture keeps a dot as the decimal separator. For example, 210 by 297
                // in portrait shows "210.00 x 297.00 mm (Đứng)".
                KichCoValue.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0:0.00} x {1:0.00} mm ({2})", chiTiet.WidthMm, chiTiet.HeightMm, huong);
                // The location and description texts depend only on whether the row has a device.
                NoiValue.Text = chiTiet.Device == null
                    ? Chuoi("PgS_KhongApDung", "Không áp dụng")
                    : Chuoi("PgS_NoiTep", "Tệp");
                MoTaValue.Text = chiTiet.Device == null
                    ? Chuoi("PgS_MoTaChuaCoThietBi", "Layout này chưa in được cho đến khi chọn thiết bị xuất.") : "";
            }
        }

        private void DanhSach_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_dangNap) return;
            CapNhatChiTiet();
        }

        // -------------------- nút --------------------

        private void DatHienTai_Click(object sender, RoutedEventArgs e)
        {
            var hang = HangDangChon;
            if (hang == null || !_engine.CanSetCurrent(hang)) return;  // nút vốn đã tắt
            // The list is reloaded only when the engine reports success, and the same row is kept
            // selected.
            if (_engine.SetCurrent(hang))
                NapDanhSach(hang.Key);
        }

        private void Moi_Click(object sender, RoutedEventArgs e)
        {
            // Dòng đang chọn được gợi ý làm điểm bắt đầu.
            var cuaSo = new PageSetupNewWindow(_engine, HangDangChon) { Owner = this };
            // If the dialog is cancelled or no row was created, the list is left as it was.
            if (cuaSo.ShowDialog() != true || cuaSo.HangMoi == null) return;

            // The list is reloaded first so the new row is selected, then its edit dialog opens at
            // once, titled with the layout name.
            NapDanhSach(cuaSo.HangMoi.Key);
            MoHopSua(cuaSo.HangMoi, _engine.LayoutName);
        }

        private void Sua_Click(object sender, RoutedEventArgs e)
        {
            var hang = HangDangChon;
            if (hang == null) return;
            // An existing row's edit dialog is titled with the row's own key.
            MoHopSua(hang, hang.Key);
        }

        /// <summary>Một chỗ mở hộp « … mới / Chỉnh sửa cài đặt trang in » rồi xử theo
        /// <see cref="PageSetupEditResult"/>. Cancel thì không áp dụng gì.</summary>
        private void MoHopSua(PageSetupRow hang, string tenTieuDe)
        {
            var cuaSo = new PageSetupEditWindow(_doc, _engine, hang, tenTieuDe) { Owner = this };
            // ApplyEdit runs only on OK with a result, but the list is reloaded either way. A
            // non-Named row falls back to the first row.
            if (cuaSo.ShowDialog() == true && cuaSo.KetQua != null)
                _engine.ApplyEdit(hang, cuaSo.KetQua);
            NapDanhSach(hang.Kind == PageSetupRowKind.Named ? hang.Key : null);
        }

        private void Nhap_Click(object sender, RoutedEventArgs e)
        {
            // A test hook, when assigned, replaces the system file dialog. Null from either source
            // means the user cancelled.
            var tep = ChonTepNhap != null ? ChonTepNhap() : ChonTepHeThong();
            if (tep == null) return;
            var tenTep = Path.GetFileName(tep);

            ProjectDocument? doc;
            // A read exception is treated like a null result, so both cases end up in _khongDoc.
            try { doc = XrefLoader.ReadDocument(tep); }
            catch (Exception) { doc = null; }
            if (doc == null)
            {
                _khongDoc?.Invoke(tenTep);
                return;
            }

            // Import returns how many setups were added and how many were replaced.
            var (them, thay) = _engine.Import(doc);
            _daNhap?.Invoke(them, thay, tenTep);
            // A named selection survives the reload by key; any other selection resets to the
            // first row.
            NapDanhSach(HangDangChon is { Kind: PageSetupRowKind.Named } ? HangDangChon.Key : null);
        }

        private string? ChonTepHeThong()
        {
            var hop = new OpenFileDialog
            {
                Title = (NutNhap.Content as string ?? "").TrimEnd('.', '…', ' '),
                Filter = "ZalleTia (*.zalletia.json;*.dwg;*.dxf)|*.zalletia.json;*.json;*.dwg;*.dxf"
            };
            return hop.ShowDialog(this) == true ? hop.FileName : null;
        }

        // ---- tick là lưu THẲNG vào thiết lập, KHÔNG chờ Đóng.

        private void HienKhiTao_Changed(object sender, RoutedEventArgs e)
        {
            if (_dangNap) return;
            // An unchecked or indeterminate box both store false.
            _settings.ShowPageSetupForNewLayouts = HienKhiTaoBox.IsChecked == true;
        }
    }
}
