using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using GalbeLix.Core;
using GalbeLix.Core.Commands;

namespace GalbeLix.App
{
    /// <summary>« Cài đặt trang in mới » — đặt tên + điểm bắt đầu. Hộp thoại này TỰ TẠO cái hàng
    /// bằng <see cref="PageSetupManagerEngine.CreateNew"/>.</summary>
    public partial class PageSetupNewWindow : Window
    {
        private readonly PageSetupManagerEngine _engine;
        /// <summary>Các điểm bắt đầu, theo đúng thứ tự trong danh sách.</summary>
        private readonly IReadOnlyList<PageSetupStart> _chon;

        /// <summary>Các ký tự mà ô TÊN không chịu được. Thông báo cũng GỌI ĐÚNG TÊN những chữ này.</summary>
        private const string KyTuCam = "\\<>/?\":;*|,=`";

        /// <summary>Hàng vừa tạo, khi « OK »; dùng để CHỌN NÓ trong hộp Quản lý ngay lập tức.</summary>
        public PageSetupRow? HangMoi { get; private set; }

        /// <summary>Cầu hiển thị thông báo. <c>null</c> → hộp MessageBox. Gán khi thử nghiệm.</summary>
        internal static Action<string, string>? HienThongBao { get; set; }
        /// <summary>Cầu hỏi <c>"Bạn có muốn thay thế không?"</c> trước khi thay thế một trang đang có
        /// tên đó. <c>true</c> = Yes, <c>false</c> = No, KHÔNG đụng gì.</summary>
        internal static Func<string, string, bool>? HoiThayThe { get; set; }

        public PageSetupNewWindow(PageSetupManagerEngine engine, PageSetupRow? chonSan = null)
        {
            InitializeComponent();
            DatChu();
            _engine = engine;
            // _chon keeps the engine's order, so list index i in BatDauList always maps to
            // _chon[i]; adding items elsewhere would break Ok_Click's lookup.
            _chon = engine.StartChoices();

            foreach (var c in _chon)
                BatDauList.Items.Add(c.Kind switch
                {
                    PageSetupStartKind.None => Chuoi("PgS_KhongCo", "<Không có>"),
                    PageSetupStartKind.DefaultDevice => Chuoi("PgSN_ThietBiMacDinh", "<Thiết bị xuất mặc định>"),
                    _ => c.Row!.Display
                });

            // Reselects the start point matching the caller's row, by kind and by key compared
            // case-insensitively; a null chonSan gives -1 and skips the search.
            var giu = chonSan == null ? -1 : _chon.ToList().FindIndex(c =>
                c.Kind == PageSetupStartKind.Existing && c.Row!.Kind == chonSan.Kind
                    && string.Equals(c.Row.Key, chonSan.Key, StringComparison.OrdinalIgnoreCase));
            // Falls back to the first template row; if there is none the index stays -1 and
            // nothing is selected, and OK then starts from None.
            if (giu < 0) giu = _chon.ToList().FindIndex(c => c.Kind == PageSetupStartKind.Existing
                && c.Row!.Kind == PageSetupRowKind.Layout);
            BatDauList.SelectedIndex = giu;

            TenBox.Text = engine.SuggestName();

            // Chọn hết tên gợi ý để bắt đầu GÕ THÌ THAY.
            Loaded += (_, _) =>
            {
                TenBox.Focus();
                TenBox.SelectAll();
            };
        }

        private string Chuoi(string khoa, string macDinh) => TryFindResource(khoa) as string ?? macDinh;

        private void DatChu()
        {
            Title = Chuoi("PgSN_TieuDe", "Cài đặt trang in mới");
            NhanTen.Text = Chuoi("PgSN_NhanTen", "Tên cài đặt trang in mới:");
            NhanBatDau.Text = Chuoi("PgSN_NhanBatDau", "Bắt đầu từ:");
            NutOK.Content = Chuoi("PgSN_NutOK", "OK");
            NutHuy.Content = Chuoi("PgSN_NutHuy", "Hủy");
        }

        /// <summary>Thông báo — qua <see cref="HienThongBao"/> khi nó được gán.</summary>
        private void Bao(string tieuDe, string chu)
        {
            if (HienThongBao != null) HienThongBao(tieuDe, chu);
            else MessageBox.Show(this, chu, tieuDe, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>Hỏi Yes/No — qua <see cref="HoiThayThe"/> khi nó được gán.</summary>
        private bool Hoi(string tieuDe, string cauHoi)
        {
            // When the test hook is set, no MessageBox is shown and its answer is used as is.
            if (HoiThayThe != null) return HoiThayThe(tieuDe, cauHoi);
            return MessageBox.Show(this, cauHoi, tieuDe, MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.Yes) == MessageBoxResult.Yes;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var batDau = BatDauList.SelectedIndex >= 0
                ? _chon[BatDauList.SelectedIndex]
                : new PageSetupStart(PageSetupStartKind.None, null);
            // The first try never reuses an existing name, so a duplicate comes back as an error
            // instead of overwriting without a prompt.
            var tam = _engine.CreateNew(TenBox.Text, batDau, out var loi, replace: false);

            // TRÙNG TÊN — hỏi riêng; Yes thì thay thế ngay.
            if (tam == null && loi == PageSetupNameError.Duplicate)
            {
                // Trimmed copy used only for the prompt text; CreateNew still gets the raw box
                // text.
                var tenMoi = (TenBox.Text ?? "").Trim();
                if (!Hoi(Chuoi("PgSN_TrungTieuDe", "Cài đặt trang in - Đã tồn tại"),
                    string.Format(Chuoi("PgSN_TrungHoiFmt", "{0} đã tồn tại. Bạn có muốn thay thế không?"), tenMoi)))
                    return;
                // Only after the user answers Yes is CreateNew retried with replace true; any
                // error from this retry falls through to the messages below.
                tam = _engine.CreateNew(TenBox.Text, batDau, out loi, replace: true);
            }

            if (tam == null)
            {
                // Every failure that is not Empty, including a duplicate that still fails on
                // retry, is reported with the forbidden-character text and the KyTuCam list.
                if (loi == PageSetupNameError.Empty)
                    Bao(Chuoi("PgSN_LoiRongTieuDe", "Cài đặt trang in - Độ dài chữ"),
                        Chuoi("PgSN_LoiRong", "Tên phải có ít nhất một ký tự."));
                else
                    Bao(Chuoi("PgSN_KyTuTieuDe", "Cài đặt trang in - Ký tự không hỗ trợ"),
                        Chuoi("PgSN_LoiKyTu", "Tên chứa ký tự không được hỗ trợ.") + "\n\n" +
                        Chuoi("PgSN_KyTuDanhSach", "Các ký tự sau không được hỗ trợ:") + "\n" +
                        string.Join(" ", KyTuCam.ToCharArray()));
                return;
            }

            // HangMoi is set only on success, so the caller can trust a non-null value after
            // DialogResult true.
            HangMoi = tam;
            DialogResult = true;
        }
    }
}
