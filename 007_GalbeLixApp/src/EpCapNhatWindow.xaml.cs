using System;
using System.ComponentModel;
using System.Windows;

namespace GalbeLix.App
{
    /// <summary>Hộp thoại cập nhật bắt buộc, chỉ 3 lối:
    /// CẬP NHẬT NGAY / LƯU BẢN VẼ RỒI CẬP NHẬT / THOÁT.</summary>
    public partial class EpCapNhatWindow : Window
    {
        private bool _choPhepDong;

        /// <summary>Quyết định người dùng; đóng cửa sổ không qua nút nào thì là Thoát.</summary>
        public QuyetDinhEpCapNhat KetQua { get; private set; }

        public EpCapNhatWindow(string phienBanMoi, bool coBanVeChuaLuu)
        {
            // A null version becomes empty text so the formatted sentence does not throw.
            _phienBanMoi = phienBanMoi ?? "";
            InitializeComponent();

            TieuDeText.Text = Chuoi("EpCapNhat_TieuDe", "Update required");
            CauChinhText.Text = string.Format(
                Chuoi("EpCapNhat_CauChinhFmt", "Version {0} is available. You must update before you can keep using ZalleTia."),
                _phienBanMoi);

            if (coBanVeChuaLuu) NutLuuRoiCapNhat.Visibility = Visibility.Visible;
            // The dialog starts in the downloading layout at 0% until the first progress report
            // arrives.
            DatTienDo(GalbeLix.Core.CapNhat.TrangThaiCapNhat.KhongKetNoi, 0);
        }

        private readonly string _phienBanMoi;

        /// <summary>
        /// A resource that is missing or is not a string falls back to the built-in English text.
        /// </summary>
        private string Chuoi(string khoa, string macDinh) =>
            TryFindResource(khoa) as string ?? macDinh;

        /// <summary>Cập nhật thanh <see cref="GalbeLix.Core.CapNhat.TrangThaiCapNhat"/>.</summary>
        public void DatTienDo(GalbeLix.Core.CapNhat.TrangThaiCapNhat trangThai, int phanTram)
        {
            // Out-of-range input is clamped before it reaches both the bar and the text, so -5
            // shows 0% and 140 shows 100%.
            int pt = Math.Clamp(phanTram, 0, 100);
            ThanhTienDo.Value = pt;
            // The update button is enabled only in the ready-to-install state; a download error or
            // any other state disables it, leaving Exit (and save-then-update) as the only way
            // out.
            NutCapNhat.Content = Chuoi("EpCapNhat_CapNhatNgay", "Update now");

            switch (trangThai)
            {
                case GalbeLix.Core.CapNhat.TrangThaiCapNhat.SanSangCaiDat:
                    LoiKhung.Visibility = Visibility.Collapsed;
                    ThanhTienDo.Visibility = Visibility.Collapsed;
                    TienDoText.Text = "✓  " + Chuoi("EpCapNhat_DaTaiXong", "Downloaded — ready to install.");
                    TienDoText.Foreground = (System.Windows.Media.Brush)TryFindResource("BrushSuccess")
                                          ?? TienDoText.Foreground;
                    NutCapNhat.IsEnabled = true;
                    break;
                case GalbeLix.Core.CapNhat.TrangThaiCapNhat.Loi:
                    LoiKhung.Visibility = Visibility.Visible;
                    LoiText.Text = Chuoi("EpCapNhat_LoiTai", "Couldn't download the update — retrying.");
                    ThanhTienDo.Visibility = Visibility.Collapsed;
                    TienDoText.Text = "";
                    NutCapNhat.IsEnabled = false;
                    break;
                default:
                    LoiKhung.Visibility = Visibility.Collapsed;
                    ThanhTienDo.Visibility = Visibility.Visible;
                    TienDoText.Text = string.Format(
                        Chuoi("EpCapNhat_DangTaiFmt", "Downloading… {0}%"), pt);
                    NutCapNhat.IsEnabled = false;
                    break;
            }
        }

        private void Chot(QuyetDinhEpCapNhat quyet)
        {
            KetQua = quyet;
            _choPhepDong = true;
            // Setting DialogResult closes the window when it was opened with ShowDialog; it throws
            // InvalidOperationException when shown modelessly, and that is swallowed here, so the
            // choice is still kept in KetQua.
            try { DialogResult = quyet != QuyetDinhEpCapNhat.Thoat; }
            catch (InvalidOperationException) { }
        }

        private void CapNhat_Click(object sender, RoutedEventArgs e) => Chot(QuyetDinhEpCapNhat.CapNhat);
        private void LuuRoiCapNhat_Click(object sender, RoutedEventArgs e) => Chot(QuyetDinhEpCapNhat.LuuRoiCapNhat);
        private void Thoat_Click(object sender, RoutedEventArgs e) => Chot(QuyetDinhEpCapNhat.Thoat);
        private void HayThuSau_Click(object sender, RoutedEventArgs e) => Chot(QuyetDinhEpCapNhat.HayThuSau);

        /// <summary>Đồng hồ đếm từ lúc hộp thoại mở.</summary>
        internal BoDemThoiGian BoDem { get; } = new();

        /// <summary>Chốt quyết định từ bên ngoài (ví dụ hẹn giờ tự đóng khi tải lỗi).</summary>
        public void DatKetQua(QuyetDinhEpCapNhat quyet) => Chot(quyet);

        /// <summary>Hiện lỗi tải trong khung lỗi.</summary>
        public void HienLoi(string? loi)
        {
            LoiKhung.Visibility = Visibility.Visible;
            LoiText.Text = string.IsNullOrWhiteSpace(loi) ? Chuoi("EpCapNhat_LoiTai", "Couldn't download the update — retrying.") : loi;
        }

        /// <summary>Tải lỗi vì mạng: cho chọn «Thử lại sau» và đặt nó làm nút mặc định.</summary>
        public void NangNutChonHayThuSau()
        {
            NutHayThuSau.Content = Chuoi("EpCapNhat_HayThuSau", "Try later");
            NutHayThuSau.Visibility = Visibility.Visible;
            NutCapNhat.IsDefault = false;
            NutHayThuSau.IsDefault = true;
        }

        /// <summary>Chạy <paramref name="viec"/> một lần sau <paramref name="sau"/> trên luồng giao diện.</summary>
        public void HenGio(TimeSpan sau, Action viec)
        {
            var hen = new System.Windows.Threading.DispatcherTimer { Interval = sau };
            hen.Tick += (_, _) =>
            {
                hen.Stop();
                viec();
            };
            hen.Start();
        }

        /// <summary>Đếm thời gian đã trôi từ lúc tạo.</summary>
        internal sealed class BoDemThoiGian
        {
            private readonly System.Diagnostics.Stopwatch _dem = System.Diagnostics.Stopwatch.StartNew();

            public TimeSpan LayTroiLen() => _dem.Elapsed;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Any close that did not come through Chot (title-bar X, Alt+F4, owner closing)
            // records Exit; a button choice set _choPhepDong first, so it is kept.
            if (!_choPhepDong) KetQua = QuyetDinhEpCapNhat.Thoat;
            base.OnClosing(e);
        }
    }
}
