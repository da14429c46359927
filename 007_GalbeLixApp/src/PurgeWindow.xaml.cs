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
using GalbeLix.Core.Geometry;

namespace GalbeLix.App;

/// <summary>
/// Cửa sổ "Dọn bản vẽ" (Purge) — khung trái là MỘT cây duy nhất. Công khai:
/// <list type="bullet">
///   <item><c>KeHoach</c> — kế hoạch dọn mới nhất đã áp dụng.</item>
///   <item><c>SoLanDon</c> — số <i>đợt</i> dọn thực sự đã áp dụng trong phiên mở hộp thoại này.</item>
/// </list>
/// </summary>
public partial class PurgeWindow : System.Windows.Window
{
    // ----- Trạng thái nhớ trong phiên ứng dụng. Ô xác nhận mặc định BẬT. -----
    private static bool _nhoXacNhan = true;

    /// <summary>Hộp xác nhận thay thế; null thì dùng <c>PurgeConfirmWindow.Hoi</c>.</summary>
    internal static System.Func<System.Windows.Window, string, string, bool, PurgeXacNhan> XacNhan { get; set; }
    /// <summary>
    /// Guard flag shared by construction, KhiBam and bulk ticking in Don.
    /// </summary>
    private bool _dangDong;

    /// <summary>Một nút trên cây dọn — nối mục (có thể dọn hoặc đang dùng) với hộp kiểm trên cây.</summary>
    private sealed class Nut
    {
        public GalbeLix.Core.Commands.PurgeCategory? Loai; // null = nhánh tổng "Tất cả mục"
        public PurgeItem Muc;                                // lá: mục có thể dọn
        public PurgeInUseItem DangDung;                      // lá: mục đang dùng (để hiện lý do)
        public System.Windows.Controls.CheckBox O;              // null nếu không cho tích (lá "đang dùng")
        public System.Windows.Controls.TreeViewItem T;
        public Nut Cha;
        public List<Nut> Con { get; } = new();
    }
    /// <summary>
    /// Session-wide like _nhoXacNhan, but it defaults to off.
    /// </summary>
    private static bool _nhoDonLong;
    private readonly List<Nut> _la = new();          // mọi lá của cây
    private readonly List<Nut> _nhanh = new();        // các thư mục loại
    private readonly HashSet<PurgeCategory> _moRong = new(); // thư mục loại đang được mở (giữ qua các lần nạp lại)
    private Nut _goc;

    /// <summary>Số đợt dọn đã áp dụng trong phiên mở hộp thoại này.</summary>
    public int SoLanDon { get; private set; } // mỗi lần dọn có kế hoạch không rỗng tính là một lần dọn

    /// <summary>Kế hoạch dọn mới nhất đã được áp dụng trong phiên này (null nếu chưa dọn lần nào).</summary>
    public PurgePlan KeHoach { get; private set; }

    public PurgeWindow(ProjectDocument doc, System.Action<PurgePlan> aplicar)
    {
        InitializeComponent();
        DatChu();
        _doc = doc;
        _aplicar = aplicar;
        // Set while restoring the remembered options so that any handler fired by the assignment
        // does nothing.
        _dangDong = true;
        XacNhanBox.IsChecked = _nhoXacNhan;
        DonLongBox.IsChecked = _nhoDonLong;
        _dangDong = false;
        // The remembered values are static, so they persist across dialog openings within the
        // application session.
        XacNhanBox.Click += (_, _) => _nhoXacNhan = XacNhanBox.IsChecked == true;
        DonLongBox.Click += (_, _) => _nhoDonLong = DonLongBox.IsChecked == true;
        Nap();
    }

    private readonly ProjectDocument _doc;
    private readonly System.Action<PurgePlan> _aplicar;
    private PurgeInventory _kk;

    // ----- Chữ thể hiện -----

    /// <summary>Chữ đưa lên màn hình: lấy từ tài nguyên theo khoá, không có thì dùng chữ mặc định.</summary>
    private string Chuoi(string khoa, string macDinh)
    {
        // A missing key, or a resource that is not a string, falls back to the built-in text.
        return TryFindResource(khoa) as string ?? macDinh;
    }

    /// <summary>Đặt chữ thể hiện cho tiêu đề, thẻ, nhóm và nút.</summary>
    private void DatChu()
    {
        Title = Chuoi("Purge_TieuDe", "Dọn bản vẽ");
        TheDonDuoc.Content = Chuoi("Purge_TheDonDuoc", "Mục có thể dọn");
        TheKhongDon.Content = Chuoi("Purge_TheKhongDon", "Tìm mục không dọn được");
        NhomXemTruoc.Header = Chuoi("Purge_NhomXemTruoc", "Xem trước");
        NhomTuyChon.Header = Chuoi("Purge_NhomTuyChon", "Tuỳ chọn");
        XacNhanBox.Content = Chuoi("Purge_XacNhanTung", "Xác nhận từng mục trước khi dọn");
        DonLongBox.Content = Chuoi("Purge_DonLong", "Dọn cả mục lồng nhau");
        NhomVatKhongTen.Header = Chuoi("Purge_NhomVatKhongTen", "Dọn đối tượng không tên");
        DoDaiKhongBox.Content = Chuoi("Purge_DoDaiKhong", "Hình học độ dài 0");
        ChuRongBox.Content = Chuoi("Purge_ChuRong", "Chữ rỗng");
        MoCoiBox.Content = Chuoi("Purge_MoCoi", "Dữ liệu mồ côi");
        NhomLyDo.Header = Chuoi("Purge_NhomLyDo", "Lý do có thể");
        NhomChiTiet.Header = Chuoi("Purge_NhomChiTiet", "Chi tiết");
        NutDonDaTich.Content = Chuoi("Purge_NutDonDaTich", "Dọn các mục đã tích");
        NutDonHet.Content = Chuoi("Purge_NutDonHet", "Dọn tất cả");
        NutDong.Content = Chuoi("Purge_NutDong", "Đóng");
    }

    private string NhanLoai(GalbeLix.Core.Commands.PurgeCategory c) => c switch
    {
        GalbeLix.Core.Commands.PurgeCategory.Blocks => Chuoi("Purge_Loai_Khoi", "Khối"),
        GalbeLix.Core.Commands.PurgeCategory.LinetypeShapeStyle => Chuoi("Purge_Loai_ChiTiet", "Kiểu hình chi tiết"),
        GalbeLix.Core.Commands.PurgeCategory.DimStyles => Chuoi("Purge_Loai_KichThuoc", "Kiểu kích thước"),
        GalbeLix.Core.Commands.PurgeCategory.Groups => Chuoi("Purge_Loai_Nhom", "Nhóm"),
        GalbeLix.Core.Commands.PurgeCategory.Layers => Chuoi("Purge_Loai_Lop", "Lớp"),
        GalbeLix.Core.Commands.PurgeCategory.Linetypes => Chuoi("Purge_Loai_Net", "Kiểu nét"),
        GalbeLix.Core.Commands.PurgeCategory.Material => Chuoi("Purge_Loai_VatLieu", "Vật liệu"),
        GalbeLix.Core.Commands.PurgeCategory.MlineStyles => Chuoi("Purge_Loai_Mline", "Kiểu đa tuyến"),
        GalbeLix.Core.Commands.PurgeCategory.MultileaderStyles => Chuoi("Purge_Loai_MLeader", "Kiểu dẫn nhiều đoạn"),
        GalbeLix.Core.Commands.PurgeCategory.PlotStyle => Chuoi("Purge_Loai_InStyle", "Kiểu in"),
        GalbeLix.Core.Commands.PurgeCategory.SectionStyle => Chuoi("Purge_Loai_MatCat", "Kiểu mặt cắt"),
        GalbeLix.Core.Commands.PurgeCategory.Shape => Chuoi("Purge_Loai_Hinh", "Hình dạng"),
        GalbeLix.Core.Commands.PurgeCategory.TableStyles => Chuoi("Purge_Loai_Bang", "Kiểu bảng"),
        GalbeLix.Core.Commands.PurgeCategory.TextStyles => Chuoi("Purge_Loai_Chu", "Kiểu chữ"),
        _ => Chuoi("Purge_Loai_KieuNhin", "Kiểu hiển thị"),
    };

    // Một câu lý do cho mỗi mã lý do.
    private string NhanLyDo(GalbeLix.Core.Commands.PurgeReason r) => r switch
    {
        GalbeLix.Core.Commands.PurgeReason.InsertedInDrawing => Chuoi("Purge_Ly_Chen", "Nó đang được chèn trong bản vẽ."),
        GalbeLix.Core.Commands.PurgeReason.ReferencedByBlock => Chuoi("Purge_Ly_KhoiCha", "Nó đang được dùng trong một khối khác."),
        GalbeLix.Core.Commands.PurgeReason.DefaultItem => Chuoi("Purge_Ly_MacDinh", "Nó là mục mặc định."),
        GalbeLix.Core.Commands.PurgeReason.CurrentItem => Chuoi("Purge_Ly_HienHanh", "Nó là mục hiện hành."),
        GalbeLix.Core.Commands.PurgeReason.UsedByObjects => Chuoi("Purge_Ly_VatDung", "Nó đang được các đối tượng trong bản vẽ dùng."),
        GalbeLix.Core.Commands.PurgeReason.UsedByLayers => Chuoi("Purge_Ly_LopDung", "Nó đang được các lớp dùng."),
        GalbeLix.Core.Commands.PurgeReason.UsedByLinetypes => Chuoi("Purge_Ly_NetDung", "Nó đang được các kiểu nét dùng."),
        GalbeLix.Core.Commands.PurgeReason.UsedInBlockDefinitions => Chuoi("Purge_Ly_TrongKhoi", "Nó đang được các đối tượng trong định nghĩa khối dùng."),
        GalbeLix.Core.Commands.PurgeReason.GroupHasMembers => Chuoi("Purge_Ly_NhomCoVat", "Nhóm vẫn còn chứa đối tượng."),
        _ => Chuoi("Purge_Ly_Tham", "Nó phụ thuộc vào một tham chiếu ngoài."),
    };

    /// <summary>Thẻ đang chọn: true = "Mục có thể dọn", false = "Tìm mục không dọn được".</summary>
    private bool TheDon => TheDonDuoc.IsChecked == true;

    /// <summary>Phân tích lại bản vẽ và dựng lại cây theo thẻ đang chọn.</summary>
    private void Nap()
    {
        // Each load takes a fresh inventory, so the tree always reflects the document after the
        // last applied plan.
        _kk = GalbeLix.Core.Commands.PurgeDialogEngine.Analyze(_doc, null);
        _la.Clear(); _nhanh.Clear();
        Tree.Items.Clear();

        bool coO = TheDon;
        NhanCay.Text = coO ? Chuoi("Purge_CayChuaDung", "Mục có tên chưa dùng") : Chuoi("Purge_CayDangDung", "Mục có tên đang dùng");

        // Nhánh gốc "Tất cả mục".
        _goc = new Nut { T = new TreeViewItem { IsExpanded = true } };
        GanDau(_goc, Chuoi("Purge_TatCa", "Tất cả mục"), coO);
        _goc.T.Tag = _goc;
        Tree.Items.Add(_goc.T);

        foreach (GalbeLix.Core.Commands.PurgeCategory loai in System.Enum.GetValues<GalbeLix.Core.Commands.PurgeCategory>())
        {
            // Branches reopen in the state the user left them, because _moRong outlives each
            // rebuild.
            var nhanh = new Nut { Loai = loai, Cha = _goc, T = new TreeViewItem { IsExpanded = _moRong.Contains(loai) } };
            GanDau(nhanh, NhanLoai(loai), coO);
            nhanh.T.Tag = nhanh;
            // Nhớ thư mục nào đang mở; chỉ tính khi OriginalSource là chính nhánh — sự kiện
            // nổi bọt từ nút con không được đổi trạng thái mở/đóng của nhánh mẹ.
            GalbeLix.Core.Commands.PurgeCategory loaiCapNhat = loai;
            nhanh.T.Expanded += (_, e) => { if (ReferenceEquals(e.OriginalSource, nhanh.T)) _moRong.Add(loaiCapNhat); };
            nhanh.T.Collapsed += (_, e) => { if (ReferenceEquals(e.OriginalSource, nhanh.T)) _moRong.Remove(loaiCapNhat); };
            _goc.Con.Add(nhanh); _goc.T.Items.Add(nhanh.T);
            _nhanh.Add(nhanh);

            // The purgeable tab gets checkable leaves. The in-use tab gets plain text leaves with
            // no box, so O stays null there.
            if (coO)
            {
                foreach (PurgeItem m in _kk.Purgeable.Where(i => i.Category == loai))
                    ThemLa(nhanh, new Nut { Muc = m, Loai = loai }, m.Name, coO: true);
            }
            else
            {
                foreach (PurgeInUseItem t in _kk.InUse.Where(i => i.Category == loai))
                    ThemLa(nhanh, new Nut { DangDung = t, Loai = loai }, t.Name, coO: false); // nút không cho tích
            }
        }

        // Ô đối tượng không tên chỉ bật khi bản vẽ có loại đó.
        DoDaiKhongBox.IsEnabled = _kk.ZeroLengthCount > 0;
        ChuRongBox.IsEnabled = _kk.EmptyTextCount > 0;
        MoCoiBox.IsEnabled = _kk.OrphanedCount > 0;
        // Options apply only to purging. Reasons and details apply only to the in-use tab.
        NhomTuyChon.Visibility = coO ? Visibility.Visible : Visibility.Collapsed;
        NhomLyDo.Visibility = NhomChiTiet.Visibility = coO ? Visibility.Collapsed : Visibility.Visible;

        // Clearing the selection view also resets the preview and detail panes after a rebuild.
        HienChiTiet(null);
        CapNhatNut();
    }

    /// <summary>Gắn cho một nút giao diện: tiêu đề + (nếu cho tích) hộp kiểm.</summary>
    private void GanDau(Nut n, string chu, bool coO)
    {
        if (!coO)
        {
            n.T.Header = new TextBlock { Text = chu, Foreground = Tree.Foreground };
            return;
        }
        n.O = TaoO(chu);
        n.O.Click += (_, _) => KhiBam(n);
        n.T.Header = n.O;
    }

    private void ThemLa(Nut cha, Nut la, string ten, bool coO)
    {
        la.Cha = cha;
        // Needed because HienChiTiet reads the node from the Tag.
        la.T = new TreeViewItem { Tag = la };   // Tag TRƯỚC GanDau: lá KHÔNG cho tích vẫn nhận ra là lá
        GanDau(la, ten, coO);
        cha.Con.Add(la); cha.T.Items.Add(la.T); _la.Add(la);
    }

    private CheckBox TaoO(string nhan)
    {
        var o = new CheckBox { Content = new TextBlock { Text = nhan }, IsChecked = false, Foreground = Tree.Foreground };
        return o;
    }

    /// <summary>Tích/bỏ tích một nút: lan xuống các nút con rồi tính lại các nút cha.</summary>
    private void KhiBam(Nut n)
    {
        // _dangDong blocks re-entry while the code itself sets IsChecked on related boxes. It also
        // swallows clicks during construction and "purge all" bulk ticking.
        if (_dangDong || n.O == null) return;
        _dangDong = true;
        try
        {
            bool dat = n.O.IsChecked == true;
            // A branch with no children and no item can never end up checked, even if the user
            // clicked it.
            if (n.Con.Count == 0 && n.Muc == null) dat = false; // nhánh rỗng không tích được
            n.O.IsChecked = dat;
            Xuong(n, dat);
            // Parents are recomputed bottom-up after the subtree is set, so each level sees its
            // children's final state.
            for (Nut c = n.Cha; c != null; c = c.Cha) TinhLai(c);
        }
        finally { _dangDong = false; }
        CapNhatNut();
    }

    private static void Xuong(Nut n, bool v)
    {
        foreach (var c in n.Con)
        {
            // Propagation skips empty branches so they stay unchecked, consistent with the rule in
            // KhiBam.
            if (c.O != null) c.O.IsChecked = v && (c.Con.Count > 0 || c.Muc != null);
            Xuong(c, v);
        }
    }

    /// <summary>Tính lại ô của nút cha: tích hết, không tích, hoặc một phần (null).</summary>
    private static void TinhLai(Nut p)
    {
        if (p.O == null || p.Con.Count == 0) return;
        int bat = p.Con.Count(c => c.O?.IsChecked == true);
        bool lo = p.Con.Any(c => c.O?.IsChecked is null);
        // The parent becomes indeterminate (null) when any child is already partial, or when some
        // but not all children are checked. Children without a box count as unchecked.
        p.O.IsChecked = lo ? null : bat == 0 ? false : bat == p.Con.Count ? true : null;
    }

    private void Tuy_Changed(object sender, RoutedEventArgs e) => CapNhatNut();

    private bool CoCo(CheckBox o) => o.IsEnabled && o.IsChecked == true;

    /// <summary>Có ít nhất một lá đang được tích.</summary>
    private bool CoLaDaTich => _la.Any(l => l.O?.IsChecked == true);

    private void CapNhatNut()
    {
        if (NutDonDaTich == null) return; // sự kiện Checked/Click bắn sớm ở InitializeComponent
        bool coThe = TheDon;
        bool coDonCo = CoCo(DoDaiKhongBox) || CoCo(ChuRongBox) || CoCo(MoCoiBox);
        // && binds looser than |, so this reads as coThe && (CoLaDaTich | coDonCo). On the in-use
        // tab the button stays disabled whatever is ticked.
        NutDonDaTich.IsEnabled = coThe && CoLaDaTich | coDonCo;
        // Same grouping as above: "purge all" is enabled when there is at least one leaf or one
        // enabled, checked unnamed-object option.
        NutDonHet.IsEnabled = coThe && _la.Count > 0 | coDonCo;
        // The banner appears only on the purgeable tab when there is nothing to offer at all: no
        // named leaves and every unnamed-object box disabled.
        bool khongCoGi = coThe && _la.Count == 0 && !DoDaiKhongBox.IsEnabled && !ChuRongBox.IsEnabled && !MoCoiBox.IsEnabled;
        ThanhBao.Visibility = khongCoGi ? Visibility.Visible : Visibility.Collapsed;
        if (khongCoGi) KhongCoGiText.Text = Chuoi("Purge_KhongCoGi", "Không có đối tượng nào dọn được. Xem thẻ \"Tìm mục không dọn được\".");
    }

    private void The_Click(object sender, RoutedEventArgs e) => Nap();

    private void Ok_Click(object sender, RoutedEventArgs e) => Don(false);
    private void PurgeAll_Click(object sender, RoutedEventArgs e) => Don(true);

    private void Don(bool tatCa)
    {
        // Purging is possible only from the purgeable tab. The in-use tab has no checkable leaves.
        if (!TheDon) return;

        if (tatCa)
        {
            // "Dọn tất cả": tích mọi lá trước; hộp xác nhận phía dưới vẫn cho bỏ qua từng mục.
            _dangDong = true;
            try
            {
                // Leaves without a box are skipped. On this tab every leaf has one, since Don
                // returns early otherwise.
                foreach (var l in _la) if (l.O != null) l.O.IsChecked = true;
                // Branches are recomputed before the root because the root's state depends on
                // theirs.
                foreach (var nh in _nhanh) TinhLai(nh);
                if (_goc != null) TinhLai(_goc);
            }
            finally { _dangDong = false; }
        }

        // Only leaves carrying a purgeable item are collected. Branch boxes and in-use leaves
        // never enter the plan directly.
        var moi = _la.Where(l => l.O?.IsChecked == true && l.Muc != null).Select(l => l.Muc).ToList();

        var giu = new List<PurgeItem>();
        // With the option off, or nothing ticked, every ticked item goes straight into the plan
        // without prompting.
        if (XacNhanBox.IsChecked == true && moi.Count > 0)
        {
            bool hoi = true;                 // tắt khi người dùng chọn "dọn hết"
            foreach (var m in moi)
            {
                if (!hoi) { giu.Add(m); continue; }
                // A substitute set in XacNhan replaces the default confirmation window. The last
                // argument tells it whether more than one item is pending.
                var ai = (XacNhan ?? PurgeConfirmWindow.Hoi)(this, m.Name, NhanLoai(m.Category), moi.Count > 1);
                // Cancel stops the prompting, but items already accepted stay in giu and are still
                // planned below, along with any unnamed-object options.
                if (ai == PurgeXacNhan.Huy) break;
                // Skip leaves the item out. Any answer other than skip or cancel keeps it, and
                // "purge all" also keeps every remaining item without asking.
                if (ai != PurgeXacNhan.BoQua) { giu.Add(m); if (ai == PurgeXacNhan.DonHet) hoi = false; }
            }
        }
        else giu.AddRange(moi);

        // Disabled unnamed-object boxes count as off even if they remain checked.
        PurgePlan p = PurgeDialogEngine.BuildPlan(_doc, giu, CoCo(DoDaiKhongBox), CoCo(ChuRongBox), CoCo(MoCoiBox), DonLongBox.IsChecked == true);
        // An empty plan is neither applied nor counted, so SoLanDon counts only rounds that
        // changed something.
        if (!p.IsEmpty) { KeHoach = p; _aplicar(p); SoLanDon++; }
        // Reloading re-analyzes the document and clears every tick. Branch expansion survives
        // through _moRong.
        Nap();                                   // nạp lại cây sau khi dọn
    }

    private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Selections without a node tag pass null, which clears the panes.
        HienChiTiet((e.NewValue as TreeViewItem)?.Tag as Nut);
    }

    /// <summary>Hiện lý do, chi tiết và xem trước cho nút đang chọn.</summary>
    private void HienChiTiet(Nut n)
    {
        XemTruocVung.Children.Clear();
        ChiTietPanel.Children.Clear();
        string ten = n?.Muc?.Name ?? n?.DangDung?.Name;
        var loai = n?.Muc?.Category ?? n?.DangDung?.Category;

        // Only in-use leaves have reasons and usage details. Purgeable leaves show just the
        // preview.
        if (n?.DangDung is { } q)
        {
            LyDoText.Text = Chuoi("Purge_LyDoDau", "Mục này không dọn được vì:") + string.Concat(q.Reasons.Select(r => "\n- " + NhanLyDo(r)));
            ChiTietPanel.Children.Add(Dong(Chuoi("Purge_ChiTietTen", "Mục có tên:") + " " + q.Name));
            ChiTietPanel.Children.Add(Dong(Chuoi("Purge_ChiTietSoLan", "Số lần dùng") + ": " + q.UsageCount.ToString(CultureInfo.CurrentCulture)));
            // Insertion lines are listed only for blocks that actually have recorded uses.
            if (q.Category == GalbeLix.Core.Commands.PurgeCategory.Blocks && q.Uses.Count > 0)
            {
                ChiTietPanel.Children.Add(Dong(string.Format(CultureInfo.CurrentCulture, Chuoi("Purge_ChiTietChenFmt", "Các lần chèn khối ({0})"), q.Uses.Count), dam: true));
                foreach (var (lop, viTri) in q.Uses) ChiTietPanel.Children.Add(Dong(string.Format(CultureInfo.CurrentCulture, Chuoi("Purge_ChiTietTrenLopFmt", "Trên lớp {0} ({1})"), lop, viTri)));
            }
        }
        else if (!TheDon) LyDoText.Text = Chuoi("Purge_GoiY", "MẸO: Chọn một mục ở khung trái để xem lý do có thể khiến nó không dọn được.");

        // Branches and the root have no name, so nothing is previewed for them.
        if (ten == null || loai == null) return;
        switch (loai)
        {
            case GalbeLix.Core.Commands.PurgeCategory.Blocks: VeKhoi(ten); break;
            case GalbeLix.Core.Commands.PurgeCategory.TextStyles: VeMauChu(ten); break;
        }
    }

    /// <summary>Một dòng chữ trắng, tự xuống dòng, có thể in đậm.</summary>
    private TextBlock Dong(string chu, bool dam = false)
    {
        return new TextBlock { Text = chu, Foreground = System.Windows.Media.Brushes.White, TextWrapping = TextWrapping.Wrap, FontWeight = dam ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(0, 0, 0, 2) };
    }

    /// <summary>Xem trước kiểu chữ: vẽ mẫu "AaBb123" bằng phông của kiểu chữ.</summary>
    private void VeMauChu(string ten)
    {
        // A missing style leaves km null, and the sample then uses the default font.
        _doc.TextStyles.Styles.TryGetValue(ten, out var km);
        var nhan = new TextBlock { Text = "AaBb123", Foreground = System.Windows.Media.Brushes.White, FontSize = 30, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // An unusable font name falls back to the default instead of failing the preview.
        if (!string.IsNullOrWhiteSpace(km?.FontName)) try { nhan.FontFamily = new System.Windows.Media.FontFamily(km.FontName); } catch { /* phông không hợp lệ: giữ phông mặc định */ }
        XemTruocVung.Children.Add(nhan);
    }

    /// <summary>Xem trước khối: vẽ các đối tượng của định nghĩa khối, co vừa khung 250×118.</summary>
    private void VeKhoi(string ten)
    {
        // A name no longer present in the document shows an empty preview.
        if (!_doc.Blocks.TryGetValue(ten, out var kh)) return;
        var diem = DiemKhungNhin.CuaTap(_doc, kh.Entities).ToList();
        // A block with no drawable points shows no preview, which also avoids Min and Max on an
        // empty list.
        if (diem.Count == 0) return;
        double x0 = diem.Min(p => p.X), x1 = diem.Max(p => p.X), y0 = diem.Min(p => p.Y), y1 = diem.Max(p => p.Y);
        // Clamping to 1e-6 keeps the divisions below finite when every point shares an X or a Y,
        // such as a single point or an axis-aligned line.
        double chay = Math.Max(x1 - x0, 1e-6), cao = Math.Max(y1 - y0, 1e-6);
        double k = Math.Min(226 / chay, 94 / cao);               // 250-2×12, 118-2×12
        // The offsets center the scaled extent in the 250×118 canvas and flip Y so that y0 lands
        // at the bottom. For a block spanning x 0..10 and y 0..5, k = min(22.6, 18.8) = 18.8, the
        // drawn size is 188×94, dx = 31 and dy = 106. So y = 0 maps to 106 and y = 5 maps to 12.
        double dx = (250 - chay * k) / 2 - x0 * k, dy = (118 + cao * k) / 2 + y0 * k;
        var but = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE8, 0xE8, 0xE8));
        var khung = new System.Windows.Controls.Canvas { Width = 250, Height = 118, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // Trục Y của bản vẽ hướng lên, của khung hướng xuống.
        void BuBut(Vec2 a, Vec2 b)
        {
            // Converts drawing coordinates to canvas coordinates, with Y inverted as described
            // above.
            Point DoiDiem(Vec2 p) => new(dx + p.X * k, dy - p.Y * k);
            var d1 = DoiDiem(a); var d2 = DoiDiem(b);
            khung.Children.Add(new Line { X1 = d1.X, Y1 = d1.Y, X2 = d2.X, Y2 = d2.Y, Stroke = but, StrokeThickness = 1 });
        }
        foreach (var vat in kh.Entities) InsertBlockWindow.VeMotVat(vat, BuBut);
        XemTruocVung.Children.Add(khung);
    }
}
