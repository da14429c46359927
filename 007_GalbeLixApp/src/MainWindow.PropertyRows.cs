/*
 * Builds the right-click menu for the in-place text editor and the rows of the property panel for
 * the current selection. The menu builder returns its items in display order, with submenus whose
 * clicks call the editor helpers defined further down. SyncPropertyRows clears PropRows and
 * rebuilds every row from the selection. It shows drawing defaults when nothing is selected,
 * shared rows for any selection, and entity-specific rows for a single object. While rows are
 * built, _dangNapProp is true, and the change handlers of the combos, colour row and edit boxes
 * check it so that values set during population are not applied back to the entities.
 */
using GalbeLix.Aec.Display;
using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Styles;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Text;
using GalbeLix.IO;
using GalbeLix.AutoCAD;
using GalbeLix.Ui.Wpf;
using Microsoft.Win32;
using System.Globalization;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using WMatrix = System.Windows.Media.Matrix;
using WPoint = System.Windows.Point;

namespace GalbeLix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Separators split the items into groups: clipboard, symbols, paragraph and list layout,
    /// columns, search and case, then paragraph cleanup and cancel.
    /// </summary>
    internal IReadOnlyList<System.Windows.Controls.Control> DungMucMenuOSoan()
    {
        var items = new List<System.Windows.Controls.Control>();
        items.Add(MucMenuChu(ApplicationCommands.SelectAll, "TxtMenu_SelectAll", "Select All"));
        items.Add(MucMenuChu(ApplicationCommands.Cut, "TxtMenu_Cut", "Cut"));
        items.Add(MucMenuChu(ApplicationCommands.Copy, "Cap_Copy", "Copy"));
        items.Add(MucMenuChu(ApplicationCommands.Paste, "Cap_Paste", "Paste"));
        var dan = MucMenuChaTxt("TxtMenu_PasteSpecial", "Paste Special", null);
        // The clipboard check runs once, here, while the menu is built, so its result reflects the
        // clipboard at that moment.
        var danKhong = MucMenuChaTxt("TxtMenu_PasteUnformatted", "Paste without formatting",
            (_, _) => DanKhongDinhDang(), DangCoChuTrongKhoNho());
        dan.Items.Add(danKhong);
        items.Add(dan);
        items.Add(new Separator());
        var kyHieu = MucMenuChaTxt("TxtMenu_Symbol", "Symbol", null);
        var sym = TextSymbols.All;
        for (var i = 0; i < sym.Count; i++)
        {
            // The for-loop variable is shared by all iterations, so it is copied into a local;
            // otherwise every handler would capture the final value of i.
            var chi = i;
            var cat = new MenuItem { Header = sym[i].Label, Focusable = false };
            cat.Click += (_, _) => ChenKyHieuOSoan(chi);
            kyHieu.Items.Add(cat);
        }
        items.Add(kyHieu);
        items.Add(new Separator());
        var canLe = MucMenuChaTxt("TxtMenu_ParaAlign", "Paragraph Alignment", null);
        // All three items share InPlaceJustify_Click, so the letter in Tag (L, C or R) is the only
        // thing that tells them apart.
        foreach (var (key, fallback, m) in new[]
                     { ("Cap_Left", "Left", "L"), ("Tip_Center", "Center", "C"), ("Cap_Right", "Right", "R") })
        {
            var canh = new MenuItem
            {
                Header = Tip(key, fallback),
                Tag = m,
                Focusable = false,
            };
            canh.Click += InPlaceJustify_Click;
            canLe.Items.Add(canh);
        }
        items.Add(canLe);
        var kieuDanhSach = MucMenuChaTxt("TxtMenu_Bullets", "Bullets and Lists", null);
        foreach (var (nhan, kieu) in KieuDanhSach)
        {
            var mt = new MenuItem
            {
                Header = nhan,
                Focusable = false,
            };
            mt.Click += (_, _) =>
            {
                ApDungDanhSach(kieu);
            };
            kieuDanhSach.Items.Add(mt);
        }
        items.Add(kieuDanhSach);
        items.Add(new Separator());
        var cotChu = MucMenuChaTxt("TxtMenu_Columns", "Columns", null);
        // Falls back to 1 when there is no command or no in-place edit session, so in that case
        // the "1" item is ticked.
        int cotHienTai = LenhSoanChu?.InPlaceEdit?.ColumnCount ?? 1;
        // Five entries: index 0 is labelled Auto and 1 to 4 are literal counts, so the menu
        // position equals the count passed to DatSoCotTuMenu.
        for (var c = 0; c <= 4; c++)
        {
            var chi = c;
            var mt = new MenuItem
            {
                Header = c == 0 ? Tip("TxtMenu_Auto", "Auto") : c.ToString(CultureInfo.InvariantCulture),
                IsCheckable = false,
                IsChecked = c == cotHienTai,
                Focusable = false,
            };
            mt.Click += (_, _) => DatSoCotTuMenu(chi);
            cotChu.Items.Add(mt);
        }
        items.Add(cotChu);
        items.Add(new Separator());
        items.Add(MucMenuChaTxt("TxtMenu_FindReplace", "Find and Replace...", (_, _) => MoTimThayOSoan()));
        var viet = MucMenuChaTxt("TxtMenu_ChangeCase", "Change Case", null);
        viet.Items.Add(MucMenuChaTxt("TxtMenu_Upper", "UPPERCASE", (_, _) => HoaThuongNoi(true)));
        viet.Items.Add(MucMenuChaTxt("TxtMenu_Lower", "lowercase", (_, _) => HoaThuongNoi(false)));
        items.Add(viet);
        items.Add(new Separator());
        // The fourth argument is whether the selection touches two or more paragraphs, evaluated
        // once when the menu is built.
        items.Add(MucMenuChaTxt("TxtMenu_Combine", "Combine Paragraphs",
            (_, _) => GopDoanNoi(), VungBoiTrenNhieuDoan()));
        items.Add(MucMenuChaTxt("TxtMenu_RemoveFmt", "Remove Formatting", (_, _) => XoaDinhDangNoi()));
        items.Add(new Separator());
        items.Add(MucMenuChaTxt("Cap_Cancel", "Cancel", (_, _) => HuyOSoanTaiCho()));
        return items;
    }

    /// <summary>
    /// Clipboard access can throw ExternalException, so any such failure is reported as "no text"
    /// and menu building continues.
    /// </summary>
    private static bool DangCoChuTrongKhoNho()
    {
        try
        {
            return System.Windows.Clipboard.ContainsText();
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            return false;
        }
    }

    /// <summary>
    /// Does nothing when no in-place edit is active, when the clipboard cannot be read, or when it
    /// holds no text or empty text.
    /// </summary>
    private void DanKhongDinhDang()
    {
        if (!DangSoan)
            return;
        string? text;
        try
        {
            text = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            return;
        }
        if (string.IsNullOrEmpty(text))
            return;
        // Assigning Selection.Text replaces the selected range, or inserts at the caret when the
        // selection is empty. Moving the caret to Selection.End then leaves the cursor after the
        // pasted text.
        InPlaceTextBox.Selection.Text = text;
        InPlaceTextBox.CaretPosition = InPlaceTextBox.Selection.End;
        TraBanPhimOSoan();
    }

    /// <summary>
    /// The index is checked against the current symbol list, so an index outside 0..Count-1 is
    /// ignored.
    /// </summary>
    private void ChenKyHieuOSoan(int chiSo)
    {
        var all = TextSymbols.All;
        if (!DangSoan || chiSo < 0 || chiSo >= all.Count)
            return;
        InPlaceTextBox.Selection.Text = all[chiSo].Text;
        InPlaceTextBox.CaretPosition = InPlaceTextBox.Selection.End;
        TraBanPhimOSoan();
    }

    private void DatSoCotTuMenu(int soCot)
    {
        // Stops without side effects when editing has ended or when the editor rejects the column
        // count.
        if (!DangSoan || LenhSoanChu is not { } e)
            return;
        if (!e.TrySetInPlaceColumns(soCot, null, null))
            return;
        // After a successful change, the canvas is redrawn and the text box is resynced before the
        // toolbar combo is updated to match.
        Canvas.InvalidateCad();
        SyncInPlaceText();
        if (InPlaceColumnCombo is not null)
        {
            // _dangNapThanhChu is raised while the index is set in code, and finally clears it
            // even if that assignment throws.
            _dangNapThanhChu = true;
            try
            {
                InPlaceColumnCombo.SelectedIndex = ChiSoCot(soCot);
            }
            finally
            {
                _dangNapThanhChu = false;
            }
        }
        TraBanPhimOSoan();
    }

    /// <summary>
    /// False when there is no text box or the selection is empty; otherwise the selection must
    /// cover at least two paragraphs.
    /// </summary>
    private bool VungBoiTrenNhieuDoan() =>
        InPlaceTextBox is not null &&
        !InPlaceTextBox.Selection.IsEmpty &&
        SoanChuDinhDang.DoanChamVungBoi(InPlaceTextBox).Count >= 2;

    private void SyncPropertyRows(IReadOnlyList<Entity> sel)
    {
        if (PropRows is null)
            return;

        // Raised before Clear so no handler reacts while old rows are removed and new ones are
        // added.
        _dangNapProp = true;
        PropRows.Children.Clear();
        // _bangKieuO is cleared unless the selection is exactly one CadTable.
        if (sel.Count != 1 || sel[0] is not CadTable)
            _bangKieuO = null;

        // With nothing selected, only read-only text rows are shown, taken from the canvas
        // settings and document rather than from any entity.
        if (sel.Count == 0)
        {
            PropRows.Children.Add(TieuDe(ChuoiProp("Prop_NothingSelected", "Chưa chọn gì")));
            PropRows.Children.Add(TieuDe(ChuoiProp("Prop_General", "Chung")));
            PropRows.Children.Add(DongChu(ChuoiProp("Prop_ColorAci", "Màu (ACI)"),
                AciColor.ToCeColorString(Canvas.Settings.CurrentColorIndex)));
            PropRows.Children.Add(DongChu(ChuoiProp("Prop_Layer", "Lớp"), Canvas.Document.CurrentLayer?.Name ?? "0"));
            PropRows.Children.Add(DongChu(ChuoiProp("Prop_LineweightMm", "Bề dày nét (mm)"),
                Canvas.Settings.CurrentLineweight > 0 ? So(Canvas.Settings.CurrentLineweight) : "ByLayer"));
            // The transparency setting uses -2 for ByBlock and -1 for ByLayer; any other value is
            // printed as its number.
            PropRows.Children.Add(DongChu(ChuoiProp("Prop_TransparencyRange", "Độ trong (0–90)"),
                Canvas.Settings.CeTransparency == -2 ? "ByBlock" :
                Canvas.Settings.CeTransparency == -1 ? "ByLayer" :
                Canvas.Settings.CeTransparency.ToString(CultureInfo.InvariantCulture)));
            PropRows.Children.Add(TieuDe(ChuoiProp("Prop_Other", "Khác")));
            PropRows.Children.Add(DongChu(ChuoiProp("Prop_Drawing", "Bản vẽ"), Canvas.Document.Name));
            PropRows.Children.Add(DongChu(ChuoiProp("Prop_ObjectCount", "Số đối tượng"),
                Canvas.Document.ActiveEntities.Count().ToString(CultureInfo.InvariantCulture)));
            // The flag has to be cleared here as well, because this branch returns before the end
            // of the method.
            _dangNapProp = false;
            return;
        }

        var e = sel[0];
        // One entity gets its plan description; several get the formatted count, for example 3
        // gives "3 đối tượng đang chọn" with the fallback text.
        PropRows.Children.Add(TieuDe(sel.Count == 1
            ? PlanDisplay.Describe(e, _styles)
            : string.Format(CultureInfo.InvariantCulture,
                ChuoiProp("Prop_NSelected", "{0} đối tượng đang chọn"), sel.Count)));
        PropRows.Children.Add(TieuDe(ChuoiProp("Prop_General", "Chung")));
        // In a mixed selection, the displayed values come from the first entity, while every edit
        // callback receives the whole selection.
        PropRows.Children.Add(DongMau(sel, e.ColorIndex));
        PropRows.Children.Add(DongLop(sel));
        PropRows.Children.Add(DongKieuNet(sel));
        PropRows.Children.Add(DongSo(ChuoiProp("Prop_LinetypeScale", "Tỉ lệ kiểu nét"), So(e.LinetypeScale),
            v => DoiTiLeKieuNet(sel, v)));
        PropRows.Children.Add(DongSo(ChuoiProp("Prop_LineweightMm", "Bề dày nét (mm)"), So(e.LineweightMm),
            v => DoiBeDay(sel, v)));
        PropRows.Children.Add(DongSo(ChuoiProp("Prop_TransparencyRange", "Độ trong (0–90)"),
            GalbeLix.Core.Drafting.EntityTransparency.TextBang(e),
            v => DoiDoTrong(sel, v)));
        PropRows.Children.Add(DongChuSua(ChuoiProp("Prop_Hyperlink", "Liên kết"), e.Hyperlink ?? "",
            v => DoiLienKet(sel, v)));
        // The rows from DongCoDien are added for any selection, but the object-specific rows and
        // the type row are added only for a single entity.
        foreach (var o in DongCoDien(sel))
            PropRows.Children.Add(o);

        if (sel.Count == 1)
        {
            foreach (var o in DongDoiTuong(e))
                PropRows.Children.Add(o);
            PropRows.Children.Add(TieuDe(ChuoiProp("Prop_Other", "Khác")));
            PropRows.Children.Add(DongChu(ChuoiProp("Prop_ObjectType", "Loại đối tượng"), e.EntityType));
        }
        _dangNapProp = false;
    }

    /// <summary>
    /// Keeps up to three decimals, drops trailing zeros and uses a dot: 2.0 gives "2", 1.50 gives
    /// "1.5", 0.12345 gives "0.123".
    /// </summary>
    private static string So(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Mapped labels use their resource key with the translated fallback. "Scale Y" and "Scale Z"
    /// reuse the scale label plus the last character, for example "Tỉ lệ Y". Anything else is
    /// simply translated.
    /// </summary>
    private string NhanHinhHoc(string nhan)
    {
        if (KhoaNhanHinhHoc.TryGetValue(nhan, out var khoa))
            return ChuoiProp(khoa, ThuocTinhHinhHoc.NhanViet(nhan));
        if (nhan is "Scale Y" or "Scale Z")
            return $"{ChuoiProp("Prop_Geo_Scale", "Tỉ lệ")} {nhan[^1]}";
        return ThuocTinhHinhHoc.NhanViet(nhan);
    }

    /// <summary>
    /// Returns the fallback when the resource is missing or is not a string.
    /// </summary>
    private string ChuoiProp(string khoa, string duPhong) =>
        TryFindResource(khoa) as string ?? duPhong;

    private static TextBlock TieuDe(string text) => new()
    {
        Text = text,
        Foreground = new SolidColorBrush(Color.FromRgb(0xe8, 0xe8, 0xe8)),
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 8, 0, 4),
        TextWrapping = TextWrapping.Wrap,
    };

    private static DockPanel Khung(string nhan, UIElement o) => Khung(nhan, [o]);

    /// <summary>
    /// The label takes a fixed 108-pixel column on the left. Every control except the last is
    /// docked left too, and the last is added without a dock setting so it takes the space that
    /// remains.
    /// </summary>
    private static DockPanel Khung(string nhan, params UIElement[] o)
    {
        var dock = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
        var label = new TextBlock
        {
            Text = nhan,
            Width = 108,
            Foreground = new SolidColorBrush(Color.FromRgb(0x9a, 0x9a, 0x9a)),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = nhan,
        };
        DockPanel.SetDock(label, Dock.Left);
        dock.Children.Add(label);
        for (var i = 0; i < o.Length - 1; i++)
        {
            DockPanel.SetDock(o[i], Dock.Left);
            dock.Children.Add(o[i]);
        }
        // With an empty array, the row holds only the label.
        if (o.Length > 0)
            dock.Children.Add(o[^1]);
        return dock;
    }

    private static DockPanel DongChu(string nhan, string giaTri)
    {
        return Khung(nhan, new TextBlock
        {
            Text = giaTri,
            Foreground = new SolidColorBrush(Color.FromRgb(0xdd, 0xdd, 0xdd)),
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
    }

    /// <summary>
    /// Commits on focus loss only when the text differs from the last committed value, tracked in
    /// cu. This means leaving the box again without edits, or during a rebuild, calls nothing.
    /// </summary>
    private TextBox ODoi(string giaTri, Action<string> chot)
    {
        var tb = new TextBox
        {
            Text = giaTri,
            Background = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14)),
            Foreground = new SolidColorBrush(Color.FromRgb(0xdd, 0xdd, 0xdd)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x3f, 0x3f, 0x46)),
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 11,
            Padding = new Thickness(3, 1, 3, 1),
        };
        var cu = giaTri;
        tb.LostFocus += (_, _) =>
        {
            if (_dangNapProp || tb.Text == cu)
                return;
            cu = tb.Text;
            chot(tb.Text);
        };
        tb.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
                Keyboard.ClearFocus();
        };
        return tb;
    }

    private DockPanel DongChuSua(string nhan, string giaTri, Action<string> chot) =>
        Khung(nhan, ODoi(giaTri, chot));

    private DockPanel DongSo(string nhan, string giaTri, Action<string> chot) => Khung(nhan, ODoi(giaTri, chot));

    /// <summary>Ô chọn của bảng thuộc tính, cùng phong cách PaletteCombo để hợp khung tối.</summary>
    private ComboBox OChon(IEnumerable<string> muc, string? dangChon)
    {
        var box = new ComboBox { FontSize = 11, Height = 20 };
        if (TryFindResource("PaletteCombo") is Style phongCach)
            box.Style = phongCach;
        foreach (var m in muc)
            box.Items.Add(m);
        // Matching ignores case. A null current value, or one not in the list (for example layers
        // that differ within the selection), leaves the combo with no selection.
        box.SelectedItem = dangChon is null
            ? null
            : box.Items.Cast<string>().FirstOrDefault(n =>
                string.Equals(n, dangChon, StringComparison.OrdinalIgnoreCase));
        return box;
    }

    private DockPanel DongLop(IReadOnlyList<Entity> sel)
    {
        // Layer names are sorted case-insensitively, and the layer common to the whole selection
        // is preselected if there is one.
        var lop = Canvas.Document.Layers.Select(l => l.Name)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        var cb = OChon(lop, ChonLopTuDanhSach.LopChungCuaTapChon(Canvas.Document, sel));
        cb.SelectionChanged += (_, _) =>
        {
            // Ignores changes during a rebuild and selections that are not a string.
            if (_dangNapProp || cb.SelectedItem is not string ten)
                return;
            ChPropCommand.ApplyLayer(_ctx, ten);
            SauKhiDoi();
        };
        return Khung(ChuoiProp("Prop_Layer", "Lớp"), cb);
    }

    private DockPanel DongKieuNet(IReadOnlyList<Entity> sel)
    {
        // The common linetype is appended when the document list lacks it, so the combo can still
        // show it as selected.
        var chung = KieuNetTuDanhSach.KieuNetChungTheoTen(sel.Select(e => e.LinetypeName));
        var muc = KieuNetTuDanhSach.DanhSach(Canvas.Document, true).ToList();
        if (chung is not null && !muc.Contains(chung, StringComparer.OrdinalIgnoreCase)) 
            muc.Add(chung);
        var cb = OChon(muc, chung);
        cb.SelectionChanged += (_, _) =>
        {
            if (_dangNapProp || cb.SelectedItem is not string ten)
                return;
            // When DoiChoDoiTuong reports failure, SauKhiDoi is skipped.
            if (!KieuNetTuDanhSach.DoiChoDoiTuong(_ctx, sel, ten))
                return;
            SauKhiDoi();
        };
        return Khung(ChuoiProp("Prop_Linetype", "Kiểu nét"), cb);
    }

    /// <summary>
    /// Holds a clickable swatch, a numeric ACI box and a palette popup. TinhMau keeps the swatch
    /// colour in step with whichever of the other two made the change.
    /// </summary>
    private DockPanel DongMau(IReadOnlyList<Entity> sel, int aciHienTai)
    {
        var oMau = new Border
        {
            Width = 20,
            Height = 20,
            Margin = new Thickness(0, 0, 4, 0),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66)),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            ToolTip = ChuoiProp("Prop_ColorTip", "Bấm để chọn màu"),
        };
        void TinhMau(int aci) => oMau.Background = new SolidColorBrush(RgbCuaAci(aci));
        TinhMau(aciHienTai);

        var oSo = ODoi(aciHienTai.ToString(CultureInfo.InvariantCulture), v =>
        {
            // Text that is not an integer is ignored.
            if (!int.TryParse(v, out var aci))
                return;
            // ByLayer and ByBlock go through CHPROP's colour path instead of the plain recolour.
            if (aci is AciColor.ByLayer or AciColor.ByBlock)
            {
                ChPropCommand.ApplyColor(_ctx, aci.ToString(CultureInfo.InvariantCulture));
                return;
            }
            // Apart from ByLayer and ByBlock, only indexes 0 to 255 are applied, for example 7 is
            // applied and 300 is dropped.
            if (aci is < 0 or > 255)
                return;
            ColorCommand.AssignToEntities(_ctx, sel, aci);
            TinhMau(aci);
        });

        // StaysOpen = false closes the palette when the user clicks outside it.
        var popup = new Popup
        {
            PlacementTarget = oMau,
            StaysOpen = false,
            Child = BangChonMau(aci =>
            {
                if (_dangNapProp)
                    return;
                ColorCommand.AssignToEntities(_ctx, sel, aci);
                // Picking from the palette also writes the number into the box, so both inputs
                // show the same ACI.
                oSo.Text = aci.ToString(CultureInfo.InvariantCulture);
                TinhMau(aci);
            }),
        };
        oMau.MouseLeftButtonUp += (_, _) =>
        {
            if (!_dangNapProp)
                popup.IsOpen = true;
        };

        // The swatch and number box go through Khung; the popup is appended afterwards so it is
        // hosted in the same row.
        var dong = Khung(ChuoiProp("Prop_ColorAci", "Màu (ACI)"), oMau, oSo);
        DockPanel.SetDock(popup, Dock.Left);
        dong.Children.Add(popup);
        return dong;
    }

    /// <summary>
    /// Looks up the RGB triple for an ACI index in AciPalette and wraps it as a WPF Color.
    /// </summary>
    internal static System.Windows.Media.Color RgbCuaAci(int aci)
    {
        var (r, g, b) = AciPalette.Rgb(aci);
        return System.Windows.Media.Color.FromRgb(r, g, b);
    }
}
