using System.Windows;

namespace GalbeLix.App
{
    /// <summary>Hộp xác nhận Dọn dẹp. <see cref="KetQua"/> là điều khiển sẽ chạy.</summary>
    public partial class PurgeConfirmWindow : Window
    {
        /// <summary>
        /// Starts as Huy so closing the window without pressing a button reports a cancel.
        /// </summary>
        private PurgeXacNhan _kq = PurgeXacNhan.Huy;

        /// <param name="ten">Tên mục được đánh cờ.</param>
        /// <param name="loai">Loại mục (hiển thị trong ngoặc).</param>
        /// <param name="nhieuMuc">True khi dọn nhiều mục → cho chọn «dọn tất cả».</param>
        public PurgeConfirmWindow(string ten, string loai, bool nhieuMuc)
        {
            InitializeComponent();
            Title = Chuoi("PurgeXN_TieuDe", "Dọn dẹp - Xác nhận");
            CauHoi.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                nhieuMuc ? Chuoi("PurgeXN_NhieuMucFmt", "Bạn có muốn dọn \"{0}\" ({1}) không?")
                         : Chuoi("PurgeXN_MotMucFmt", "Bạn sắp dọn \"{0}\" ({1}). Bạn muốn làm gì?"),
                ten, loai);
            NutDonMuc.Content = Chuoi("PurgeXN_DonMuc", "Dọn mục này");
            NutDonHet.Content = Chuoi("PurgeXN_DonHet", "Dọn tất cả mục đã tích");
            NutBoQua.Content = Chuoi("PurgeXN_BoQua", "Bỏ qua mục này");
            NutHuy.Content = Chuoi("PurgeXN_Huy", "Huỷ");

            // For a single item only "Dọn mục này" and "Bỏ qua mục này" remain; "Dọn tất cả" and
            // "Huỷ" apply only when several items are being purged.
            if (!nhieuMuc)
            {
                NutDonHet.Visibility = System.Windows.Visibility.Collapsed;
                NutHuy.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>Chuỗi UI theo khoá tài nguyên; không có khoá thì dùng chuỗi mặc định.</summary>
        private string Chuoi(string khoa, string macDinh)
            => TryFindResource(khoa) as string ?? macDinh;

        /// <summary>Lựa chọn của người dùng; mặc định là «Huỷ».</summary>
        public PurgeXacNhan KetQua => _kq;

        private void Chot(PurgeXacNhan kq)
        {
            _kq = kq;
            // Setting DialogResult closes the dialog; Huy gives false and every other choice true,
            // while KetQua keeps which choice it was.
            DialogResult = kq != PurgeXacNhan.Huy;
        }

        private void DonMuc_Click(object sender, RoutedEventArgs e) => Chot(PurgeXacNhan.DonMuc);
        private void DonHet_Click(object sender, RoutedEventArgs e) => Chot(PurgeXacNhan.DonHet);
        private void BoQua_Click(object sender, RoutedEventArgs e) => Chot(PurgeXacNhan.BoQua);
        private void Huy_Click(object sender, RoutedEventArgs e) => Chot(PurgeXacNhan.Huy);

        /// <summary>Hỏi một lần. Mặc định «Huỷ».</summary>
        internal static PurgeXacNhan Hoi(Window chu, string ten, string loai, bool nhieuMuc)
        {
            var hop = new PurgeConfirmWindow(ten, loai, nhieuMuc) { Owner = chu };
            hop.ShowDialog();
            // KetQua is read instead of ShowDialog's return value, because true alone cannot tell
            // DonMuc, DonHet and BoQua apart.
            return hop.KetQua;
        }
    }
}
