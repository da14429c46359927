/*
 * Runs a dialog for editing the attributes of one block insert: a list of rows on the left and one
 * shared set of editor boxes for the selected row. Each HangThuocTinh row holds the raw text the
 * user typed, and the _sanSang flag keeps the box-filling code from writing that text back into
 * the row. Height and angle are parsed only when OK is pressed. Ok_Click then compares every
 * editable row with its DongThuocTinh and builds KetQua from the rows that changed, with null for
 * each field left as it was.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.App;

/// <summary>Hộp thoại sửa thuộc tính của một bản chèn: giá trị và chữ riêng của từng thuộc tính.</summary>
public partial class SuaThuocTinhBanChenWindow : Window
{
    private readonly string _theoKhoi;
    /// <summary>
    /// One row per incoming DongThuocTinh, in the same order; the list is also the ItemsSource of
    /// DanhSach.
    /// </summary>
    private readonly List<HangThuocTinh> _hang;
    /// <summary>
    /// The row currently shown in the editor boxes, or null when nothing is selected.
    /// </summary>
    private HangThuocTinh? _DangSua;
    /// <summary>
    /// While false, the edit handlers ignore events, so filling the boxes from code does not count
    /// as a user edit.
    /// </summary>
    private bool _sanSang;
    /// <summary>
    /// Set once OK succeeds, so a second click cannot rebuild or resend the result.
    /// </summary>
    private bool _DaChot;

    /// <summary>
    /// Holds only the changed, non-fixed attributes; it is assigned only by a successful Ok_Click.
    /// </summary>
    public IReadOnlyList<SuaMotThuocTinh> KetQua { get; private set; }

    public SuaThuocTinhBanChenWindow(string tenKhoi, IReadOnlyList<DongThuocTinh> dong, IEnumerable<string> kieuChu)
    {
        InitializeComponent();
        _theoKhoi = Chuoi("EATT_TheoKhoi", "(theo khối)");
        DatChu();
        TenKhoiText.Text = string.Format(Chuoi("EATT_KhoiFmt", "Khối: {0}"), tenKhoi);

        _hang = dong.Select(d => new HangThuocTinh(d,
            nhanCoDinh: Chuoi("EATT_Nhan_CoDinh", "(cố định)"),
            nhanAn: Chuoi("EATT_Nhan_An", "(ẩn)"))).ToList();
        DanhSach.ItemsSource = _hang;

        // The "(theo khối)" entry comes first and stands for an empty style. The loop then adds
        // the passed styles and every row's own style, skipping blanks and case-insensitive
        // duplicates, so "Standard" and "STANDARD" give one entry.
        var kieu = new List<string> { _theoKhoi };
        foreach (var k in kieuChu.Concat(dong.Select(d => d.KieuChu)))
        {
            if (!string.IsNullOrWhiteSpace(k) && !kieu.Contains(k, StringComparer.OrdinalIgnoreCase))
                kieu.Add(k);
        }
        KieuBox.ItemsSource = kieu;

        // Enabled only now, so the assignment below raises SelectionChanged and fills the editor.
        // The first non-fixed row is preferred, then the first row, and null leaves the editor
        // empty and read-only.
        _sanSang = true;
        DanhSach.SelectedItem = _hang.FirstOrDefault(h => !h.Goc.Hang) ?? _hang.FirstOrDefault();
        Loaded += (_, _) => { GiaTriBox.Focus(); GiaTriBox.SelectAll(); };
    }

    /// <summary>
    /// A missing resource key, or a resource that is not a string, falls back to the built-in text.
    /// </summary>
    private string Chuoi(string khoa, string macDinh) => TryFindResource(khoa) as string ?? macDinh;

    private void DatChu()
    {
        Title = Chuoi("EATT_TieuDe", "Sửa thuộc tính bản chèn");
        CotThe.Text = Chuoi("EATT_CotThe", "Thẻ");
        CotNhac.Text = Chuoi("EATT_CotNhac", "Lời nhắc");
        CotGiaTri.Text = Chuoi("EATT_CotGiaTri", "Giá trị");
        NhanGiaTri.Text = Chuoi("EATT_NhanGiaTri", "Giá trị:");
        NhomChu.Header = Chuoi("EATT_NhomChu", "Chữ (riêng bản chèn này)");
        NhanCao.Text = Chuoi("EATT_NhanCao", "Cao chữ:");
        NhanGoc.Text = Chuoi("EATT_NhanGoc", "Góc (độ):");
        NhanKieu.Text = Chuoi("EATT_NhanKieu", "Kiểu chữ:");
        NhanCanLe.Text = Chuoi("EATT_NhanCanLe", "Căn lề:");
        // The selected index is cast straight to TextJustify, so these three items must stay in
        // that enum's numeric order.
        CanLeBox.Items.Add(Chuoi("EATT_CanLe_Trai", "Trái"));
        CanLeBox.Items.Add(Chuoi("EATT_CanLe_Giua", "Giữa"));
        CanLeBox.Items.Add(Chuoi("EATT_CanLe_Phai", "Phải"));
        NutOK.Content = Chuoi("EATT_OK", "OK");
        NutHuy.Content = Chuoi("EATT_Huy", "Huỷ");
    }

    // =====================  DANG HIEN THI  =====================

    private void DanhSach_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also stops re-entry: setting the boxes below fires their TextChanged and
        // SelectionChanged handlers, and those return early while the flag is false.
        if (!_sanSang) return;
        _DangSua = DanhSach.SelectedItem as HangThuocTinh;
        _sanSang = false;
        try
        {
            if (_DangSua == null)
            {
                GiaTriBox.Text = "";
                GiaTriBox.IsReadOnly = true;
                NhomChu.IsEnabled = false;
                GhiChuText.Text = "";
                return;
            }

            var d = _DangSua.Goc;
            GiaTriBox.AcceptsReturn = d.NhieuDong;
            GiaTriBox.MinHeight = d.NhieuDong ? 64 : 24;
            // Multi-line values are stored with \n, but the box shows Environment.NewLine;
            // GiaTriBox_TextChanged turns them back.
            GiaTriBox.Text = d.NhieuDong ? _DangSua.GiaTri.Replace("\n", Environment.NewLine) : _DangSua.GiaTri;
            // A fixed attribute stays visible but read-only and muted, and its text-style group is
            // disabled.
            GiaTriBox.IsReadOnly = d.Hang;
            GiaTriBox.SetResourceReference(ForegroundProperty, d.Hang ? "BrushMuted" : "BrushText");
            NhomChu.IsEnabled = !d.Hang;

            CaoBox.Text = _DangSua.CaoText;
            GocBox.Text = _DangSua.GocText;
            // An empty style selects the placeholder entry; any other style is matched
            // case-insensitively against the list built in the constructor.
            KieuBox.SelectedItem = string.IsNullOrWhiteSpace(_DangSua.Kieu)
                ? _theoKhoi
                : ((IEnumerable<string>)KieuBox.ItemsSource).FirstOrDefault(k => string.Equals(k, _DangSua.Kieu, StringComparison.OrdinalIgnoreCase));
            CanLeBox.SelectedIndex = (int)_DangSua.CanLe;

            GhiChuText.Text = GhiChu(d);
        }
        finally
        {
            // Restored in finally so an exception or the early return for a null row cannot leave
            // every edit handler switched off.
            _sanSang = true;
        }
    }

    /// <summary>
    /// Joins the notes that apply with single spaces; a plain attribute gets an empty string. The
    /// multi-line hint is left out for fixed rows because they cannot be edited.
    /// </summary>
    private string GhiChu(DongThuocTinh d)
    {
        List<string> y = new();
        if (d.Hang) y.Add(Chuoi("EATT_GhiChu_Hang", "Thuộc tính cố định: giá trị nằm trong định nghĩa khối, không sửa riêng từng bản chèn được."));
        if (d.An) y.Add(Chuoi("EATT_GhiChu_An", "Thuộc tính ẩn: không hiện trên bản vẽ nhưng vẫn lưu theo bản chèn."));
        if (d.NhieuDong && !d.Hang) y.Add(Chuoi("EATT_GhiChu_NhieuDong", "Nhiều dòng: Enter để xuống dòng."));
        return string.Join(" ", y);
    }

    // =====================  THEO DOI CHINH SUA  =====================

    private void GiaTriBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Fixed rows are skipped even though the box is read-only, so their value can never differ
        // from the source.
        if (!_sanSang || _DangSua == null || _DangSua.Goc.Hang) return;
        _DangSua.GiaTri = ChuanHoaGiaTri(GiaTriBox.Text, _DangSua.Goc.NhieuDong);
        LoiText.Text = "";
    }

    /// <summary>
    /// Đưa mọi kiểu xuống dòng về <c>\n</c>; thuộc tính một dòng thì thay xuống dòng bằng dấu cách.
    /// </summary>
    internal static string ChuanHoaGiaTri(string chu, bool nhieuDong)
    {
        // For example, "a\r\nb\rc" becomes "a\nb\nc" when multi-line and "a b c" when single-line;
        // null becomes "".
        var sach = (chu ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
        return nhieuDong ? sach : sach.Replace('\n', ' ');
    }

    private void Chu_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Stores both boxes as raw text without parsing, so a half-typed number such as "2." is
        // kept until OK.
        if (!_sanSang || _DangSua == null) return;
        _DangSua.CaoText = CaoBox.Text;
        _DangSua.GocText = GocBox.Text;
        LoiText.Text = "";
    }

    private void Chu_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_sanSang || _DangSua == null) return;
        // The placeholder maps back to an empty style; an index of -1 during refills leaves the
        // row's alignment as it is.
        var kieu = KieuBox.SelectedItem as string;
        if (kieu != null)
            _DangSua.Kieu = kieu == _theoKhoi ? "" : kieu;
        if (CanLeBox.SelectedIndex >= 0)
            _DangSua.CanLe = (TextJustify)CanLeBox.SelectedIndex;
    }

    // =====================  CHOT  =====================

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (_DaChot) return;
        var ketQua = new List<SuaMotThuocTinh>();
        // The first invalid number stops the whole loop: BaoLoi shows that row, nothing is
        // returned, and the dialog stays open.
        foreach (var h in _hang)
        {
            if (h.Goc.Hang) continue;

            double? caoMoi = null, gocMoi = null;
            // Parsed only if the text differs from the initial formatted string. With an original
            // of "2.5", typing "2.50" still differs, so 2.5 is sent as a new height.
            if (h.CaoText != h.CaoBanDau)
            {
                if (!NumberInput.TryParsePositive(h.CaoText, out var so) || !double.IsFinite(so))
                { BaoLoi(h, string.Format(Chuoi("EATT_Loi_CaoFmt", "Cao chữ của {0} phải là số lớn hơn 0."), h.The), CaoBox); return; }
                caoMoi = so;
            }
            if (h.GocText != h.GocBanDau)
            {
                if (!NumberInput.TryParse(h.GocText, out var so) || !double.IsFinite(so))
                { BaoLoi(h, string.Format(Chuoi("EATT_Loi_GocFmt", "Góc của {0} phải là một số (độ)."), h.The), GocBox); return; }
                gocMoi = so;
            }

            // The value is compared exactly, but the style is compared case-insensitively, in the
            // same way the style list drops duplicates.
            bool doiGiaTri = !string.Equals(h.GiaTri, h.Goc.GiaTri, StringComparison.Ordinal);
            bool doiKieu = !string.Equals(h.Kieu, h.Goc.KieuChu, StringComparison.OrdinalIgnoreCase);
            bool doiCanLe = h.CanLe != h.Goc.CanLe;
            // Rows with no change are left out, so KetQua can be empty while DialogResult is still
            // true.
            if (!doiGiaTri && caoMoi == null && gocMoi == null && !doiKieu && !doiCanLe) continue;

            ketQua.Add(new SuaMotThuocTinh
            {
                Tag = h.Goc.Tag,
                GiaTri = doiGiaTri ? h.GiaTri : null,
                CaoChu = caoMoi,
                GocDo = gocMoi,
                KieuChu = doiKieu ? h.Kieu : null,
                CanLe = doiCanLe ? h.CanLe : null,
            });
        }
        _DaChot = true;
        KetQua = ketQua;
        DialogResult = true;
    }

    private void BaoLoi(HangThuocTinh h, string loi, TextBox o)
    {
        // Selecting the row first refills the shared boxes with that row's text, so the box that
        // is then focused shows the faulty entry.
        DanhSach.SelectedItem = h;
        LoiText.Text = "⚠ " + loi;
        o.Focus();
        o.SelectAll();
    }

    /// <summary>Mot hang cua bang; moi o nhap la mot chuoi rieng, phan tich luc bam OK.</summary>
    public sealed class HangThuocTinh : INotifyPropertyChanged
    {
        private string _giaTri;
        private readonly string _nhanCoDinh, _nhanAn;

        public HangThuocTinh(DongThuocTinh goc, string nhanCoDinh, string nhanAn)
        {
            Goc = goc;
            _nhanCoDinh = nhanCoDinh;
            _nhanAn = nhanAn;
            _giaTri = goc.GiaTri;
            // The initial and editable texts use the same formatting, so an untouched box compares
            // equal in Ok_Click. So formats 2.5 as "2.5", 3 as "3" and 1.23456 as "1.2346".
            CaoBanDau = CaoText = So(goc.CaoChu);
            GocBanDau = GocText = So(goc.GocDo);
            Kieu = goc.KieuChu;
            CanLe = goc.CanLe;
        }

        public DongThuocTinh Goc { get; }
        public string The => Goc.Tag;

        /// <summary>Lời nhắc kèm nhãn "(cố định)" / "(ẩn)" khi có.</summary>
        public string LoiNhac => Goc.Prompt
            + (Goc.Hang ? " " + _nhanCoDinh : "")
            + (Goc.An ? " " + _nhanAn : "");

        public string GiaTri
        {
            get => _giaTri;
            set
            {
                // Both names are raised because the list shows GiaTriMotDong, which is derived
                // from the same field.
                if (_giaTri == value) return;
                _giaTri = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GiaTri)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GiaTriMotDong)));
            }
        }

        /// <summary>Giá trị hiện trên một dòng, xuống dòng thay bằng <c>↵</c>.</summary>
        public string GiaTriMotDong => _giaTri.Replace("\n", " ↵ ");

        public string CaoBanDau { get; }
        public string GocBanDau { get; }
        public string CaoText { get; set; }
        public string GocText { get; set; }
        public string Kieu { get; set; }
        public TextJustify CanLe { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        private static string So(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
    }
}
