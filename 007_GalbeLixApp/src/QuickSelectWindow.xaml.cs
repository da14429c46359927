/*
 * Builds a quick-select filter from a scope, an entity kind, a property, an operator and a value,
 * then applies it to the document through QuickSelectDialogEngine. Each choice reloads only the
 * lists that depend on it. Scope reloads kinds and values, property reloads operators and values,
 * kind reloads values, and operator only toggles the value box. The _dangNap flag is raised around
 * every reload, so SelectionChanged events fired while combos are cleared and refilled do not
 * start further reloads. The OK button is revalidated after every change, and OK applies the
 * request, stores the count in SoDaChon and closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.App
{
    /// <summary>
    /// Hộp thoại Chọn nhanh.
    /// Phần logic nằm ở <c>QuickSelectDialogEngine</c> trong Core. Đổi thuộc tính thì danh sách
    /// Toán tử và Giá trị được nạp lại ngay.
    /// </summary>
    public partial class QuickSelectWindow : Window
    {
        readonly ProjectDocument _doc;
        /// <summary>
        /// Static, so the include or exclude choice made on OK carries over to the next dialog
        /// opened in the same process; it starts false, which means include.
        /// </summary>
        static bool _nhoLoaiTru;

        /// <summary>Trình bày một thông báo ra bên ngoài — nếu chưa gán thì dùng MessageBox.</summary>
        public static Action<string, string>? HienThongBao { get; set; }

        /// <summary>Trả true nếu bản vẽ không có vật nào và đã thông báo — để nơi gọi thoát
        /// ngay trước khi đụng hộp thoại mà không có lựa chọn nào để chọn.</summary>
        public static bool BaoNeuBanVeTrong(ProjectDocument doc, Window? chu)
        {
            // One active entity is enough to return false and let the dialog open; only an empty
            // drawing shows the message.
            if (doc.ActiveEntities.Any()) return false;
            string chu_bao = Chuoi("QSel_KhongCoVatTieuDe", "Chọn nhanh — Không có đối tượng");
            string noi_dung = Chuoi("QSel_KhongCoVat", "Bản vẽ hiện tại không có đối tượng nào.");
            // When the hook is set it replaces the MessageBox entirely, so the message can be
            // shown somewhere else.
            if (HienThongBao != null) HienThongBao(chu_bao, noi_dung);
            else MessageBox.Show(chu, noi_dung, chu_bao, MessageBoxButton.OK, MessageBoxImage.None);
            return true;
        }

        public QuickSelectWindow(ProjectDocument doc)
        {
            InitializeComponent();
            _doc = doc;
            DatChu();

            ApDungCombo.Items.Add(Chuoi("QSel_ApDungToanBan", "Toàn bộ bản vẽ"));
            ApDungCombo.Items.Add(Chuoi("QSel_ApDungTapChon", "Tập đang chọn"));
            // The selection scope is preselected when at least one active entity is selected,
            // otherwise the whole drawing; the selection item must stay second because
            // TrongTapChon tests for index 1.
            ApDungCombo.SelectedIndex = doc.ActiveEntities.Any(e => e.IsSelected) ? 1 : 0;

            // Properties are added in enum order so ThuocTinhDangChon can cast the list index
            // straight back to QSelectProperty; this holds only while the enum values run 0, 1, 2
            // in declaration order.
            foreach (QSelectProperty p in Enum.GetValues<QSelectProperty>())
                PropList.Items.Add(TenThuocTinh(p));
            PropList.SelectedIndex = 0;

            BaoGomRadio.IsChecked = !_nhoLoaiTru;
            LoaiTruRadio.IsChecked = _nhoLoaiTru;

            // _dangNap starts true so events raised during InitializeComponent and the setup above
            // are ignored; clearing it here lets the three reloads below run, and each raises and
            // lowers the flag itself.
            _dangNap = false;
            NapLoai();
            NapToanTu();
            NapGiaTri();
            // Text typed into the editable combo arrives as TextChanged bubbling from its inner
            // TextBox; the hook is attached after the first load, and it is still skipped while a
            // reload rewrites Text.
            GiaTriCombo.AddHandler(TextBox.TextChangedEvent,
                (TextChangedEventHandler)((_, _) => { if (!_dangNap) CapNhatNutOk(); }));
            CapNhatNutOk();
        }

        /// <summary>Số đối tượng vừa chọn hộp thoại — 0 nghĩa là chưa bấm OK hoặc không match</summary>
        public int SoDaChon { get; private set; }

        /// <summary>
        /// Looks up a localized string in the application resources and falls back to the given
        /// text when there is no Application or the resource is missing or not a string.
        /// </summary>
        static string Chuoi(string khoa, string macDinh) =>
            Application.Current?.TryFindResource(khoa) as string ?? macDinh;

        void DatChu()
        {
            Title = Chuoi("QSel_TieuDe", "Chọn nhanh");
            NhanApDung.Text = Chuoi("QSel_NhanApDung", "Áp dụng cho:");
            NhanLoai.Text = Chuoi("QSel_NhanLoai", "Loại đối tượng");
            NhanThuocTinh.Text = Chuoi("QSel_NhanThuocTinh", "Thuộc tính:");
            NhanToanTu.Text = Chuoi("QSel_NhanToanTu", "Toán tử:");
            NhanGiaTri.Text = Chuoi("QSel_NhanGiaTri", "Giá trị:");
            NhomCachApDung.Header = Chuoi("QSel_NhomCachApDung", "Cách áp dụng:");
            BaoGomRadio.Content = Chuoi("QSel_BaoGom", "Đưa vào tập chọn mới");
            LoaiTruRadio.Content = Chuoi("QSel_LoaiTru", "Loại khỏi tập chọn mới");
            ThemVaoTapBox.Content = Chuoi("QSel_ThemVaoTap", "Thêm vào tập chọn hiện tại");
            NutOK.Content = Chuoi("QSel_NutOK", "OK");
            NutHuy.Content = Chuoi("QSel_NutHuy", "Hủy");
        }

        string TenLoai(QSelectEntityKind k) => k switch
        {
            QSelectEntityKind.All => Chuoi("QSel_NhieuLoai", "Nhiều loại"),
            QSelectEntityKind.Line => Chuoi("QSel_LoaiDoanThang", "Đoạn thẳng (LINE)"),
            QSelectEntityKind.Pline => Chuoi("QSel_LoaiDaTuyen", "Đa tuyến (PLINE)"),
            QSelectEntityKind.Circle => Chuoi("QSel_LoaiDuongTron", "Đường tròn (CIRCLE)"),
            QSelectEntityKind.Arc => Chuoi("QSel_LoaiCung", "Cung (ARC)"),
            QSelectEntityKind.Text => Chuoi("QSel_LoaiChu", "Chữ (TEXT/MTEXT)"),
            QSelectEntityKind.Insert => Chuoi("QSel_LoaiKhoiChen", "Khối chèn (INSERT)"),
            QSelectEntityKind.Hatch => Chuoi("QSel_LoaiVungTo", "Vùng tô (HATCH)"),
            _ => k.ToString(),
        };

        string TenThuocTinh(QSelectProperty p) => p switch
        {
            QSelectProperty.Color => Chuoi("QSel_TT_Mau", "Màu"),
            QSelectProperty.Layer => Chuoi("QSel_TT_Lop", "Lớp"),
            QSelectProperty.Linetype => Chuoi("QSel_TT_KieuNet", "Kiểu nét"),
            QSelectProperty.LinetypeScale => Chuoi("QSel_TT_TyLeKieuNet", "Tỉ lệ kiểu nét"),
            QSelectProperty.Lineweight => Chuoi("QSel_TT_BeDayNet", "Độ dày nét"),
            QSelectProperty.Transparency => Chuoi("QSel_TT_DoTrongSuot", "Độ trong suốt"),
            QSelectProperty.Hyperlink => Chuoi("QSel_TT_LienKet", "Siêu liên kết"),
            _ => p.ToString(),
        };

        /// <summary>
        /// The default arm supplies the label for SelectAll and for any operator not listed above.
        /// </summary>
        string TenToanTu(QSelectOperator t) => t switch
        {
            QSelectOperator.Equals => "= " + Chuoi("QSel_Tu_Bang", "Bằng"),
            QSelectOperator.NotEqual => "<> " + Chuoi("QSel_Tu_Khac", "Khác"),
            QSelectOperator.Greater => "> " + Chuoi("QSel_Tu_Lon", "Lớn hơn"),
            QSelectOperator.Less => "< " + Chuoi("QSel_Tu_Nho", "Nhỏ hơn"),
            QSelectOperator.Wildcard => "* " + Chuoi("QSel_Tu_KyTuThay", "Khớp ký tự đại diện"),
            _ => Chuoi("QSel_Tu_TatCa", "Chọn tất cả"),
        };

        /// <summary>
        /// Index 1 is the current-selection item because the constructor adds it second.
        /// </summary>
        bool TrongTapChon => ApDungCombo.SelectedIndex == 1;

        /// <summary>
        /// Returns All when nothing is picked or the index lies past _loai, for example before the
        /// first NapLoai while _loai is still empty.
        /// </summary>
        QSelectEntityKind LoaiDangChon() =>
            KindCombo.SelectedIndex is >= 0 and var i && i < _loai.Count ? _loai[i] : QSelectEntityKind.All;

        QSelectProperty ThuocTinhDangChon() =>
            PropList.SelectedIndex >= 0 ? (QSelectProperty)PropList.SelectedIndex : QSelectProperty.Color;

        QSelectOperator ToanTuDangChon() =>
            ToanTuCombo.SelectedIndex is >= 0 and var i && i < _toanTu.Count ? _toanTu[i] : QSelectOperator.Equals;

        readonly System.Collections.Generic.List<QSelectEntityKind> _loai = new();
        readonly System.Collections.Generic.List<QSelectOperator> _toanTu = new();

        // cờ cấm vòng lặp — việc đổi SelectedIndex trong lúc nạp lại tự bắn SelectionChanged
        bool _dangNap = true;

        void NapLoai()
        {
            // The old kind is read before clearing so it can be restored. If Circle was picked and
            // the new scope holds only lines, IndexOf returns -1 and the combo drops back to index
            // 0, All.
            QSelectEntityKind truoc = LoaiDangChon();
            _dangNap = true;
            KindCombo.Items.Clear();
            _loai.Clear();
            // All always sits at index 0, ahead of the kinds the engine reports as present in the
            // chosen scope.
            _loai.Add(QSelectEntityKind.All);
            _loai.AddRange(QuickSelectDialogEngine.LoaiCoMat(_doc, TrongTapChon));
            foreach (QSelectEntityKind k in _loai) KindCombo.Items.Add(TenLoai(k));
            int i = _loai.IndexOf(truoc);
            KindCombo.SelectedIndex = i >= 0 ? i : 0;
            _dangNap = false;
        }

        void NapToanTu()
        {
            // On the first call the list is empty, so Equals is the operator to restore instead of
            // a value read from the combo.
            QSelectOperator truoc = _toanTu.Count > 0 ? ToanTuDangChon() : QSelectOperator.Equals;
            _dangNap = true;
            ToanTuCombo.Items.Clear();
            _toanTu.Clear();
            // The operator set depends only on the property, which is why scope and kind changes
            // do not call this method.
            _toanTu.AddRange(QuickSelectDialogEngine.ToanTuCho(ThuocTinhDangChon()));
            foreach (QSelectOperator t in _toanTu) ToanTuCombo.Items.Add(TenToanTu(t));
            int i = _toanTu.IndexOf(truoc);
            ToanTuCombo.SelectedIndex = i >= 0 ? i : 0;
            _dangNap = false;
        }

        void NapGiaTri()
        {
            _dangNap = true;
            GiaTriCombo.Items.Clear();
            foreach (string gt in QuickSelectDialogEngine.GiaTriCoSan(_doc, LoaiDangChon(),
                ThuocTinhDangChon(), TrongTapChon))
                GiaTriCombo.Items.Add(gt);
            // A refill always replaces whatever the user typed with the first offered value, or
            // with an empty string when the engine offers none.
            GiaTriCombo.Text = GiaTriCombo.Items.Count > 0 ? (string)GiaTriCombo.Items[0]! : "";
            // SelectAll takes no value, so the value box is disabled for it.
            GiaTriCombo.IsEnabled = ToanTuDangChon() != QSelectOperator.SelectAll;
            _dangNap = false;
        }

        /// <summary>
        /// Captures the current state of every control; null text becomes an empty string, and an
        /// unset radio button or checkbox counts as false.
        /// </summary>
        QSelectRequest DungYeuCau() => new()
        {
            ApplyToSelection = TrongTapChon,
            Kind = LoaiDangChon(),
            Property = ThuocTinhDangChon(),
            Operator = ToanTuDangChon(),
            Value = GiaTriCombo.Text ?? "",
            Exclude = LoaiTruRadio.IsChecked == true,
            Append = ThemVaoTapBox.IsChecked == true,
        };

        void CapNhatNutOk()
        {
            if (NutOK == null) return;                       // InitializeComponent kích event trước khi gán
            // The engine judges validity from the whole request, so a change in any control can
            // enable or disable OK.
            NutOK.IsEnabled = QuickSelectDialogEngine.GiaTriHopLe(DungYeuCau());
        }

        void ApDung_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_dangNap) return;
            // A scope change alters which kinds and values exist but leaves the operator list as
            // it is.
            NapLoai();
            NapGiaTri();
            CapNhatNutOk();
        }

        void Loai_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_dangNap) return;
            NapGiaTri();
            CapNhatNutOk();
        }

        void ThuocTinh_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_dangNap) return;
            NapToanTu();
            NapGiaTri();
            CapNhatNutOk();
        }

        void ToanTu_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_dangNap) return;
            // Only the enabled state changes here; the value list and the typed text are kept.
            GiaTriCombo.IsEnabled = ToanTuDangChon() != QSelectOperator.SelectAll;
            CapNhatNutOk();
        }

        void GiaTri_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_dangNap) return;
            // chọn một giá trị từ danh sách thì gõ thẳng vào ô, khỏi phải kéo Text qua tay
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is string gt)
            {
                // The flag is raised while Text is written so the TextChanged hook skips its own
                // check, and CapNhatNutOk below runs once.
                _dangNap = true;
                GiaTriCombo.Text = gt;
                _dangNap = false;
            }
            CapNhatNutOk();
        }

        /// <summary>
        /// Catches edits that raised no selection or text event before focus left the box.
        /// </summary>
        void GiaTri_LostFocus(object sender, RoutedEventArgs e) => CapNhatNutOk();

        void Ok_Click(object sender, RoutedEventArgs e)
        {
            QSelectRequest yeucau = DungYeuCau();
            // The request is validated again here instead of relying on the button state; an
            // invalid request returns and leaves the dialog open.
            if (!QuickSelectDialogEngine.GiaTriHopLe(yeucau)) return;
            // The engine applies the selection to the document and returns the number of entities
            // it chose.
            SoDaChon = QuickSelectDialogEngine.ApDung(_doc, yeucau);
            _nhoLoaiTru = yeucau.Exclude;
            // Setting DialogResult closes the modal dialog and reports OK to the caller.
            DialogResult = true;
        }
    }
}
