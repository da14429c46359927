/*
 * Builds the floating text toolbar used during in-place text editing, and handles the Ribbon's
 * in-place list, oblique, tracking and width combos. The toolbar's style, colour, symbol and
 * spacing combos pass their choice to the matching Ribbon combo, so the Ribbon's handlers apply
 * it. Its other controls call the same apply helpers as the Ribbon. Each apply helper does nothing
 * unless DangSoan is true; otherwise it calls a SoanChuDinhDang method on InPlaceTextBox and then
 * TraBanPhimOSoan. The flag _dangNapThanhNoi guards the toolbar and _dangNapThanhChu guards the
 * Ribbon, so that selections set by code are ignored by the handlers.
 */
using Microsoft.Win32;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;

namespace GalbeLix.App;

public partial class MainWindow
{
    /// <summary>Dựng THANH CHỮ NỔI bằng code khi soạn chữ ngay tại chỗ: hoàn tác/làm lại, combo Style/Font/Height, định dạng ký tự,
    /// chỉ số trên/dưới, đổi hoa thường, xoá định dạng/gộp đoạn, màu, căn lề, giãn dòng, ký tự đặc biệt, xếp chồng, danh sách,
    /// nghiêng/giãn ký tự/hệ số rộng, nút OK/Huỷ. Thanh đặt cùng panel với ô soạn, ẩn sẵn; các combo chuyển lựa chọn sang combo trên Ribbon.</summary>
    private void DungThanhChuNoi()
    {
        // The toolbar is built once and kept in _thanhChuNoi, so later calls return at once and
        // reuse it.
        if (_thanhChuNoi is not null) return;
        // Thanh nằm cùng panel với ô soạn chữ (InPlaceTextHost).
        var khungBieuMau = InPlaceTextHost?.Parent as System.Windows.Controls.Panel;
        // If the edit host is missing or its parent is not a Panel, nothing is built and
        // _thanhChuNoi stays null, so a later call tries again.
        if (khungBieuMau is null) return;
        var thanh = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // Undo and redo go through LenhOSoan with the standard WPF commands, and each tooltip uses
        // that command's own Text.
        thanh.Children.Add(NutNoi(Chu("↶", false, false), System.Windows.Input.ApplicationCommands.Undo.Text, (_, _) => LenhOSoan(System.Windows.Input.ApplicationCommands.Undo)));
        thanh.Children.Add(NutNoi(Chu("↷", false, false), System.Windows.Input.ApplicationCommands.Redo.Text, (_, _) => LenhOSoan(System.Windows.Input.ApplicationCommands.Redo)));
        _nStyle = OXo(92, Tip("Tip_TextStyleOfWholeText", "Text style"));
        _nStyle.SelectionChanged += (_, _) => {
            // Only the Ribbon style combo is changed here; the guard skips selections made while
            // the toolbar is being loaded by code.
            if (_dangNapThanhNoi || _nStyle.SelectedItem is not string ten || InPlaceStyleCombo is null) { return; }
            InPlaceStyleCombo.SelectedItem = ten;
        };
        thanh.Children.Add(_nStyle);
        _nFont = OXo(130, Tip("Tip_FontOfSelectedText", "Font"), true);
        // Unlike style, font and height are applied directly by ApDungPhong and ApDungCaoChu
        // instead of going through a Ribbon combo.
        _nFont.SelectionChanged += (_, _) => { if (!_dangNapThanhNoi && _nFont.SelectedItem is string f) ApDungPhong(f); };
        thanh.Children.Add(_nFont);
        _nHeight = OXo(66, Tip("Tip_TextHeightMmAppliedImmediatelyToTheFrame", "Text height (mm)"), true);
        _nHeight.SelectionChanged += (_, _) => { if (!_dangNapThanhNoi && _nHeight.SelectedItem is string ch) ApDungCaoChu(ch); };
        thanh.Children.Add(_nHeight);
        // Bold, italic, strike, underline and overline reuse the Ribbon's in-place click handlers
        // and pass on the same sender and arguments.
        thanh.Children.Add(NutNoi(Chu("B", true, false), Tip("Tip_BoldSelectedText", "Bold"), (s, e) => InPlaceBold_Click(s, e!)));
        thanh.Children.Add(NutNoi(Chu("I", false, true), Tip("Tip_ItalicSelectedText", "Italic"), (s, e) => InPlaceItalic_Click(s, e!)));
        thanh.Children.Add(NutNoi(Chu("S", false, false, System.Windows.TextDecorations.Strikethrough), Tip("Tip_StrikeSelectedText", "Strikethrough"), (s, e) => InPlaceStrike_Click(s, e!)));
        thanh.Children.Add(NutNoi(Chu("U", false, false, System.Windows.TextDecorations.Underline), Tip("Tip_UnderlineSelectedText", "Underline"), (s, e) => InPlaceUnderline_Click(s, e!)));
        thanh.Children.Add(NutNoi(Chu("O", false, false, System.Windows.TextDecorations.OverLine), Tip("Tip_OverlineSelectedText", "Overline"), (s, e) => InPlaceOverline_Click(s, e!)));
        thanh.Children.Add(NutNoi(Chu("x²", false, false), Tip("Tip_TextSuperscript", "Superscript"), (_, _) => ChiSoNoi(GalbeLix.Core.Text.MTextBaseline.Super)));
        thanh.Children.Add(NutNoi(Chu("x₂", false, false), Tip("Tip_TextSubscript", "Subscript"), (_, _) => ChiSoNoi(GalbeLix.Core.Text.MTextBaseline.Sub)));
        string chuDoiHoaTen = Tip("Tip_TCASEChangeUppercaseLowercase", "Change Uppercase/Lowercase");
        // Both case buttons share one tooltip text with a suffix; true asks DoiHoaThuong for upper
        // case and false for lower case.
        thanh.Children.Add(NutNoi(Chu("ᴀ→A", false, false), chuDoiHoaTen + " (ABC)", (_, _) => HoaThuongNoi(true), 38));
        thanh.Children.Add(NutNoi(Chu("A→a", false, false), chuDoiHoaTen + " (abc)", (_, _) => HoaThuongNoi(false), 38));
        // Xoá định dạng + gộp đoạn: dựng trong MỘT khối StackPanel ngang.
        var khoiDinhDangDoan = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(4, 0, 2, 0) };
        khoiDinhDangDoan.Children.Add(NutNoi(Chu("Tₓ", false, false), Tip("Tip_TextClearFormatting", "Clear character formatting"), (_, _) => XoaDinhDangNoi()));
        khoiDinhDangDoan.Children.Add(NutNoi(Chu("¶⤒", false, false), Tip("Tip_TextCombineParagraphs", "Combine paragraphs"), (_, _) => GopDoanNoi(), 30));
        thanh.Children.Add(khoiDinhDangDoan);
        _nColor = OXo(64, Tip("Tip_ColorOfSelectedText", "Colour"));
        // Index 0 is ByLayer with Tag 0, and indexes 1 to 7 hold ACI 1 to 7. The forwarding below
        // copies SelectedIndex, so it depends on the Ribbon colour combo listing its items in the
        // same order.
        _nColor.Items.Add(new ComboBoxItem { Content = "ByLayer", Tag = 0 });
        for (int c = 1; c <= 7; c++)
        {
            // Mục có mẫu màu nhỏ + số ACI
            var dong = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Each swatch takes its colour from MauCuaKieu for a style with only Aci set, and the
            // null-forgiving Value assumes a colour exists for ACI 1 to 7.
            dong.Children.Add(new System.Windows.Shapes.Rectangle { Width = 12, Height = 12, Fill = new System.Windows.Media.SolidColorBrush(SoanChuDinhDang.MauCuaKieu(new GalbeLix.Core.Text.MTextRunStyle { Aci = c })!.Value), Margin = new System.Windows.Thickness(0, 0, 4, 0) });
            dong.Children.Add(new TextBlock { Text = c.ToString(System.Globalization.CultureInfo.InvariantCulture) });
            _nColor.Items.Add(new ComboBoxItem { Content = dong, Tag = c });
        }
        _nColor.SelectionChanged += (_, _) => {
            if (_dangNapThanhNoi || _nColor.SelectedIndex < 0 || InPlaceColorCombo is null) { return; }
            InPlaceColorCombo.SelectedIndex = _nColor.SelectedIndex;
        };
        thanh.Children.Add(_nColor);
        // The alignment buttons pass only a justification; the other two arguments of
        // ApDinhDangSoanChu are null.
        thanh.Children.Add(NutNoi(Chu("≡", false, false), Tip("Tip_AlignLeft", "Left"), (_, _) => ApDinhDangSoanChu(null, GalbeLix.Core.Entities.TextJustify.Left, null), 24));
        thanh.Children.Add(NutNoi(Chu("☰", false, false), Tip("Tip_Center", "Centre"), (_, _) => ApDinhDangSoanChu(null, GalbeLix.Core.Entities.TextJustify.Center, null), 24));
        thanh.Children.Add(NutNoi(Chu("≣", false, false), Tip("Tip_AlignRight", "Right"), (_, _) => ApDinhDangSoanChu(null, GalbeLix.Core.Entities.TextJustify.Right, null), 24));
        _nSpacing = OXo(58, Tip("Tip_LineSpacingFactor", "Line spacing"), true);
        // The chosen text is written into the Ribbon spacing combo before ApDungGianDong is
        // called.
        _nSpacing.SelectionChanged += (_, _) => { if (!_dangNapThanhNoi && _nSpacing.SelectedItem is string gd && InPlaceSpacingCombo is not null) { InPlaceSpacingCombo.Text = gd; ApDungGianDong(); } };
        thanh.Children.Add(_nSpacing);
        _nSymbol = OXo(62, Tip("Tip_InsertSymbolAtCursorPosition", "Symbol"));
        _nSymbol.SelectionChanged += (_, _) => {
            int viTriKyHieu = _nSymbol.SelectedIndex;
            if (_dangNapThanhNoi || viTriKyHieu < 0 || InPlaceSymbolCombo is null) { return; }
            InPlaceSymbolCombo.SelectedIndex = viTriKyHieu;
            // After forwarding, the toolbar symbol combo is cleared under the flag so the same
            // symbol can be picked again. The flag also keeps the clearing from being forwarded.
            _dangNapThanhNoi = true; try { _nSymbol.SelectedIndex = -1; } finally { _dangNapThanhNoi = false; }
        };
        thanh.Children.Add(_nSymbol);
        thanh.Children.Add(NutNoi(Chu("a⁄b", false, false), Tip("Tip_TextStack", "Stack / unstack fraction (a/b)"), (_, _) => XepChongNoi(), 32));
        _nList = OXo(54, Tip("Tip_TextList", "Bullets and numbering"));
        // The list combo is filled from KieuDanhSach, the same source the Ribbon list combo uses,
        // and each item carries its list kind in Tag.
        foreach (var (ten, kieu) in KieuDanhSach) { _nList.Items.Add(new ComboBoxItem { Content = ten, Tag = kieu }); }
        _nList.SelectionChanged += (_, _) => {
            if (_dangNapThanhNoi || _nList.SelectedItem is not ComboBoxItem mucDanhSach || mucDanhSach.Tag is not GalbeLix.Core.Text.MTextDanhSachKieu kieuDs) { return; }
            // As with symbols, the selection is reset to -1 after use, so the combo works as a
            // one-shot action and not as a lasting state.
            ApDungDanhSach(kieuDs); _dangNapThanhNoi = true; try { _nList.SelectedIndex = -1; } finally { _dangNapThanhNoi = false; }
        };
        thanh.Children.Add(_nList);
        // OXoSo preselects the default; here 0 for the angle, and 1.0 for tracking and width
        // below. The handlers read the double kept in Tag, not the display text.
        _nOblique = OXoSo(58, Tip("Tip_TextOblique", "Oblique angle"), "∠ ", "°", CoNghieng, 0);
        _nOblique.SelectionChanged += (_, _) => { if (!_dangNapThanhNoi && _nOblique.SelectedItem is ComboBoxItem mux && mux.Tag is double g) ApDungNghieng(g); };
        thanh.Children.Add(_nOblique);
        _nTracking = OXoSo(58, Tip("Tip_TextTracking", "Character spacing"), "↔ ", "", CoGian, 1.0);
        _nTracking.SelectionChanged += (_, _) => { if (!_dangNapThanhNoi && _nTracking.SelectedItem is ComboBoxItem mux && mux.Tag is double h) ApDungGian(h); };
        thanh.Children.Add(_nTracking);
        _nWidth = OXoSo(58, Tip("Tip_TextWidthFactor", "Width factor"), "W ", "", CoRongDoan, 1.0);
        _nWidth.SelectionChanged += (_, _) => { if (!_dangNapThanhNoi && _nWidth.SelectedItem is ComboBoxItem mux && mux.Tag is double i) ApDungRongDoan(i); };
        thanh.Children.Add(_nWidth);
        var nutOK = NutNoi(Chu("✓", true, false), Tip("Tip_ConfirmContentCtrlEnter", "OK"), (_, _) => ChotOSoanTaiCho(), 24);
        // The OK button commits the in-place edit through ChotOSoanTaiCho, and Cancel discards it
        // through HuyOSoanTaiCho.
        nutOK.Background = Nen("#FF2E7D32"); // xanh lá — phân biệt với nút Huỷ
        var nutHuy = NutNoi(Chu("✕", true, false), Tip("Tip_ClearContentEsc", "Cancel"), (_, _) => HuyOSoanTaiCho(), 24);
        nutHuy.Background = Nen("#FF7A2E2E"); // đỏ
        thanh.Children.Add(nutOK);
        thanh.Children.Add(nutHuy);
        // Saving the Border in _thanhChuNoi is what makes the early return at the top work on
        // later calls.
        _thanhChuNoi = new System.Windows.Controls.Border
        {
            Name = TenThanhChuNoi,          // để tìm thanh theo tên
            Child = thanh,
            Visibility = System.Windows.Visibility.Collapsed,   // ẩn mặc định, chỉ hiện khi soạn chữ
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,           // ghim mép trên
            Padding = new System.Windows.Thickness(3, 3, 3, 3),
            Background = Nen("#F21E2530"),
            BorderBrush = Nen("#FFCC7A00"),
            BorderThickness = new System.Windows.Thickness(1),
            MaxWidth = 760,                 // chặn thanh quá rộng
        };
        // Cùng panel với ô soạn, xếp lên trên ô soạn
        System.Windows.Controls.Panel.SetZIndex(_thanhChuNoi, System.Windows.Controls.Panel.GetZIndex(InPlaceTextHost) + 1);
        // Once added to the panel, the toolbar stays collapsed until other code shows it.
        khungBieuMau.Children.Add(_thanhChuNoi);
    }

    /// <summary>Số gọn bỏ phần lẻ thừa ("0" thay vì "0.00").</summary>
    private static string SoGon(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    // Combo số với các mức có sẵn (kèm tiền tố/hậu tố); chọn sẵn giá trị mặc định mà không kích hoạt sự kiện.
    private ComboBox OXoSo(double rong, string tip, string tienTo, string hauTo, double[] giaTri, double macDinh)
    {
        // The combo gets one item per value, labelled with prefix, short number and suffix. For
        // example the oblique value 15 would read "∠ 15°".
        var danhSachBuoca = OXo(rong, tip, false);
        foreach (var giaTriVe in giaTri)
        {
            danhSachBuoca.Items.Add(new ComboBoxItem { Content = tienTo + SoGon(giaTriVe) + hauTo, Tag = giaTriVe });
        }
        // Array.IndexOf needs an exact double match; if macDinh is not in giaTri the index is -1
        // and nothing is selected. The selection is made while _dangNapThanhNoi is set.
        _dangNapThanhNoi = true; try { danhSachBuoca.SelectedIndex = System.Array.IndexOf(giaTri, macDinh); }
        finally { _dangNapThanhNoi = false; }
        return danhSachBuoca;
    }

    // Đọc số từ ô tự gõ (bỏ dấu ° ở cuối); báo lỗi nếu không phải số.
    private bool DocSo(string? s, string ten, out double v)
    {
        // Surrounding spaces and trailing degree signs are removed first, so " 30° " parses as 30.
        string xau = (s ?? "").Trim().TrimEnd('°');
        // Parsing uses InvariantCulture, so "1.5" is read with a dot whatever the UI culture is.
        // IsFinite rejects the NaN and Infinity that TryParse accepts.
        if (double.TryParse(xau, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out v) && double.IsFinite(v)) { return true; }
        // Empty input fails without a message; any other text that is not a number shows one.
        if (xau.Length > 0) { WriteMsg(ten + " \"" + xau + "\" không hợp lệ — phải là số."); }
        return false;
    }

    /// <summary>
    /// The oblique angle has no range check, so any finite value, negative ones included, goes to
    /// DatNghieng.
    /// </summary>
    private void ApDungNghieng(double v)
    {
        if (!DangSoan) { return; } // chỉ xử lý khi đang soạn chữ
        SoanChuDinhDang.DatNghieng(InPlaceTextBox, v); TraBanPhimOSoan();
    }

    private void ApDungGian(double v)
    {
        if (!DangSoan) { return; } // chỉ xử lý khi đang soạn chữ
        // Written as !(v > 0) so that zero and negative values are rejected, and NaN would be too.
        if (!(v > 0)) { WriteMsg("Hệ số giãn ký tự phải lớn hơn 0."); return; }
        SoanChuDinhDang.DatGian(InPlaceTextBox, v); TraBanPhimOSoan();
    }

    private void ApDungRongDoan(double v)
    {
        if (!DangSoan) { return; } // chỉ xử lý khi đang soạn chữ
        // Same rule as tracking: only a width factor above zero reaches DatRong.
        if (!(v > 0)) { WriteMsg("Hệ số rộng phải lớn hơn 0."); return; }
        SoanChuDinhDang.DatRong(InPlaceTextBox, v); TraBanPhimOSoan();
    }

    /// <summary>Bôi đen → thành danh sách theo kiểu đã chọn, rồi trả bàn phím về ô soạn.</summary>
    private void ApDungDanhSach(GalbeLix.Core.Text.MTextDanhSachKieu kieu)
    {
        if (!DangSoan) { return; }
        // DatDanhSach gets the list kind for the current editor contents, and focus then goes back
        // to the editor.
        SoanChuDinhDang.DatDanhSach(InPlaceTextBox, kieu); TraBanPhimOSoan();
    }

    /// <summary>Bôi đen phân số → xếp chồng; không nhận ra phân số thì báo cách dùng.</summary>
    private void XepChongNoi() { if (!DangSoan) { return; } if (!SoanChuDinhDang.XepChong(InPlaceTextBox)) { WriteMsg("Bôi đen phân số viết dạng a/b (hoặc a#b, a^b) rồi bấm nút xếp chồng."); } TraBanPhimOSoan(); }

    /// <summary>Nạp mục cho các combo danh sách, góc nghiêng, giãn ký tự và hệ số rộng.</summary>
    private void NapOChuThem()
    {
        // The Ribbon list combo is cleared and rebuilt each time, so repeat calls leave no
        // duplicate items, and no kind is selected afterwards.
        if (InPlaceListCombo is not null)
        {
            InPlaceListCombo.Items.Clear();
            foreach (var (ten, kieu) in KieuDanhSach) { InPlaceListCombo.Items.Add(new ComboBoxItem { Content = ten, Tag = kieu }); }
            InPlaceListCombo.SelectedIndex = -1;
        }
        // These combos are bound to string lists built with SoGon, so their items are strings and
        // are parsed back with DocSo. Text starts at the neutral value "0" or "1".
        if (InPlaceObliqueCombo is not null) { InPlaceObliqueCombo.ItemsSource = CoNghieng.Select(SoGon).ToList(); InPlaceObliqueCombo.Text = "0"; }
        if (InPlaceTrackingCombo is not null) { InPlaceTrackingCombo.ItemsSource = CoGian.Select(SoGon).ToList(); InPlaceTrackingCombo.Text = "1"; }
        if (InPlaceWidthCombo is not null) { InPlaceWidthCombo.ItemsSource = CoRongDoan.Select(SoGon).ToList(); InPlaceWidthCombo.Text = "1"; }
    }

    /// <summary>
    /// The Ribbon stack button goes down the same path as the toolbar's a⁄b button.
    /// </summary>
    private void InPlaceStack_Click(object sender, System.Windows.RoutedEventArgs e) => XepChongNoi();
    private void InPlaceList_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The Ribbon list handler uses _dangNapThanhChu, not the toolbar flag, to skip its own
        // reset to -1.
        if (_dangNapThanhChu || InPlaceListCombo?.SelectedItem is not ComboBoxItem mucDanhSach || mucDanhSach.Tag is not GalbeLix.Core.Text.MTextDanhSachKieu kieu) { return; }
        ApDungDanhSach(kieu); _dangNapThanhChu = true; try { InPlaceListCombo.SelectedIndex = -1; } finally { _dangNapThanhChu = false; }
    }
    private void InPlaceOblique_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A picked item is a string such as "15", turned back into a number by DocSo before it is
        // applied.
        if (_dangNapThanhChu || InPlaceObliqueCombo?.SelectedItem is not string s) { return; }
        if (DocSo(s, "Góc nghiêng", out double g)) { ApDungNghieng(g); }
    }
    private void InPlaceOblique_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only Enter applies typed text; Handled keeps Enter from going further, and other keys
        // pass through for editing.
        if (e.Key != System.Windows.Input.Key.Enter) { return; }
        e.Handled = true;
        if (DocSo(InPlaceObliqueCombo?.Text, "Góc nghiêng", out double g)) { ApDungNghieng(g); }
    }
    private void InPlaceTracking_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Picked tracking values pass DocSo and then the positive check inside ApDungGian.
        if (_dangNapThanhChu || InPlaceTrackingCombo?.SelectedItem is not string s) { return; }
        if (DocSo(s, "Hệ số giãn ký tự", out double h)) { ApDungGian(h); }
    }
    private void InPlaceTracking_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) { return; }
        e.Handled = true;
        // Typed tracking text that is not a number shows a message from DocSo and leaves the text
        // unchanged.
        if (DocSo(InPlaceTrackingCombo?.Text, "Hệ số giãn ký tự", out double h)) { ApDungGian(h); }
    }
    private void InPlaceWidth_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Width values follow the same path as tracking: DocSo, then ApDungRongDoan's positive
        // check.
        if (_dangNapThanhChu || InPlaceWidthCombo?.SelectedItem is not string s) { return; }
        if (DocSo(s, "Hệ số rộng", out double i)) { ApDungRongDoan(i); }
    }
    private void InPlaceWidth_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) { return; }
        e.Handled = true;
        // Pressing Enter in the width combo applies its current text, whether it was typed or
        // picked.
        if (DocSo(InPlaceWidthCombo?.Text, "Hệ số rộng", out double i)) { ApDungRongDoan(i); }
    }

    // ===== Định dạng chữ trong ô soạn chữ ngay tại chỗ =====
    private void ChiSoNoi(GalbeLix.Core.Text.MTextBaseline kieu) { if (!DangSoan) { return; } SoanChuDinhDang.DaoChiSo(InPlaceTextBox, kieu); TraBanPhimOSoan(); }
    /// <summary>
    /// Clear formatting, combine paragraphs and change case follow the same pattern: check
    /// DangSoan, call SoanChuDinhDang, then return focus to the editor.
    /// </summary>
    private void XoaDinhDangNoi() { if (!DangSoan) { return; } SoanChuDinhDang.XoaDinhDang(InPlaceTextBox); TraBanPhimOSoan(); }
    private void GopDoanNoi() { if (!DangSoan) { return; } SoanChuDinhDang.GopDoan(InPlaceTextBox); TraBanPhimOSoan(); }
    private void HoaThuongNoi(bool hoa) { if (!DangSoan) { return; } SoanChuDinhDang.DoiHoaThuong(InPlaceTextBox, hoa); TraBanPhimOSoan(); }
}
