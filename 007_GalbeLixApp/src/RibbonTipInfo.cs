using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace GalbeLix.App
{
    /// <summary>Nội dung chú giải của một nút Ribbon — tiêu đề, mô tả ngắn, mô tả dài,
    /// chân trang tên lệnh và hình; làm Content của <see cref="RibbonTipToolTip"/>.</summary>
    public sealed class RibbonTipInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Null for tips built from fixed text, so the caption fallback in LamMoi is skipped.
        /// </summary>
        private readonly ButtonBase _nut;
        private readonly string _lenh;       // "DIMENSION" | null
        private readonly RibbonTipBang.Muc _muc; // mục tra bảng (có thể null)
        private readonly string _khoaCu;     // chú giải kiểu cũ: ResourceKey của biểu thức
        private readonly string _chuCu;      // hoặc chuỗi cứng
        /// <summary>
        /// Set only by the fixed-text constructor; a non-null title puts LamMoi on the fixed-text
        /// path.
        /// </summary>
        private readonly string _chuTieuDe, _chuNgan, _chuDai;
        private readonly ImageSource _hinh;  // hình biểu tượng của nút

        /// <summary>Dựng chú giải từ chữ viết sẵn, không gắn với nút nào.</summary>
        public static RibbonTipInfo TuChu(string tieuDe,
            string ngan = null, string dai = null, string lenh = null, ImageSource hinh = null)
            => new(tieuDe, ngan, dai, lenh, hinh);

        /// <summary>Tiêu đề chú giải.</summary>
        public string TieuDe { get; private set; } = "";

        /// <summary>Mô tả ngắn.</summary>
        public string Ngan { get; private set; } = "";

        /// <summary>Mô tả dài.</summary>
        public string Dai { get; private set; } = "";

        /// <summary>Chân trang: tên lệnh viết hoa; rỗng nếu nút không có lệnh.</summary>
        public string ChanTrang { get; private set; } = "";

        /// <summary>Hình biểu tượng (có thể null).</summary>
        public ImageSource Hinh => _hinh;

        // Visibility từng phần để XAML ẩn phần trống.
        public Visibility NganHien => Ngan.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// These read the current strings on each get, so the notification for every property in
        /// LamMoi refreshes them too.
        /// </summary>
        public Visibility DaiHien => Dai.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility ChanHien => ChanTrang.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The image is read once at construction and is not refreshed by LamMoi.
        /// </summary>
        public Visibility HinhHien => _hinh is null ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Raised with a null property name, which tells bindings that every property changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        internal RibbonTipInfo(ButtonBase nut, string lenh, RibbonTipBang.Muc muc, string khoaCu, string chuCu)
        {
            _nut = nut; _lenh = lenh; _muc = muc; _khoaCu = khoaCu; _chuCu = chuCu;
            // Taken only from the button's attached icon; a later change to that icon is not
            // picked up.
            _hinh = RibbonAtt.GetIcon(nut);
            LamMoi();
        }

        /// <summary>Chú giải từ chữ viết sẵn — Tiêu đề + Ngắn + Dài + tên lệnh + hình.</summary>
        private RibbonTipInfo(string tieuDe, string ngan, string dai, string lenh, ImageSource hinh)
        {
            _chuTieuDe = tieuDe; _chuNgan = ngan; _chuDai = dai; _lenh = lenh; _hinh = hinh;
            LamMoi();
        }

        /// <summary>Tra lại lời giải: mục bảng, rồi chú giải cũ (khoá hoặc chuỗi), rồi nhãn
        /// của nút, cuối cùng là tên lệnh.</summary>
        public void LamMoi()
        {
            // Order of lookup: table keys, then old key or text, then button caption, then command
            // name.
            string ch, ng, ds;
            if (_chuTieuDe is not null)   // chữ viết sẵn — dùng thẳng
            {
                ch = _chuTieuDe; ng = _chuNgan ?? ""; ds = _chuDai ?? "";
            }
            else
            {
                // Each table key resolves to "" when missing, so a partial entry still fills the
                // parts it has.
                ch = TraChuoi(_muc?.Tieude); ng = TraChuoi(_muc?.Ngan); ds = TraChuoi(_muc?.Dai);
                // An old key that does not resolve gives an empty title and moves on to the
                // caption.
                if (ch.Length == 0) ch = _khoaCu is not null ? TraChuoi(_khoaCu) : _chuCu ?? "";
                if (ch.Length == 0 && _nut is not null)   // nhãn của nút
                    ch = (RibbonAtt.GetCaption(_nut) ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            }
            // With no command either, the title stays empty.
            if (ch.Length == 0) ch = _lenh?.ToUpperInvariant() ?? "";   // cuối cùng: tên lệnh
            TieuDe = ch; Ngan = ng; Dai = ds;
            // Chân trang là tên lệnh viết hoa; vắng lệnh thì để trống.
            ChanTrang = string.IsNullOrWhiteSpace(_lenh) ? "" : _lenh.Trim().ToUpperInvariant();
            // Raised on every call, including each time the tooltip opens, so bindings always
            // re-read.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }

        /// <summary>Chuỗi tài nguyên theo khoá; khoá null hoặc không tìm thấy trả "".</summary>
        internal static string TraChuoi(string khoa)
            => khoa is not null && Application.Current?.TryFindResource(khoa) is string s ? s : "";

        /// <summary>
        /// Gives the title as text wherever the object is shown without the template.
        /// </summary>
        public override string ToString() => TieuDe;
    }
}
