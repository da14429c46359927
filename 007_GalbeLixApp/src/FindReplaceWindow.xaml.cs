using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.App;

/// <summary>
/// Tìm ▸ Thay — hộp thoại theo chuẩn AutoCAD, làm việc trực tiếp trên bản vẽ đang mở.
/// Phần tìm/thay nằm ở <c>FindDialogEngine</c>; ở đây là giao diện + bộ nhớ hoàn tác.
/// </summary>
public partial class FindReplaceWindow : Window
{
    /// <summary>
    /// Session-wide recent search and replace terms, shared by every instance of the dialog. Nho
    /// keeps each list most recent first.
    /// </summary>
    static readonly List<string> _lichSuTim = new();
    static readonly List<string> _lichSuThay = new();

    /// <summary>
    /// Moves t to the front and keeps at most 12 entries. Empty text is never stored. A repeat is
    /// removed first, so each term appears only once.
    /// </summary>
    internal static void Nho(List<string> ds, string t)
    {
        if (string.IsNullOrEmpty(t)) return;
        ds.Remove(t);
        ds.Insert(0, t);
        if (ds.Count > 12) ds.RemoveRange(12, ds.Count - 12);
    }

    readonly ProjectDocument _doc;
    readonly CommandContext _ctx;
    IReadOnlyList<FindHit> _khop = Array.Empty<FindHit>();
    int _viTri = -1;
    /// <summary>
    /// Stays true while the constructor fills the controls, so change events raised during setup do
    /// not start a search.
    /// </summary>
    bool _dangNap = true;

    public FindReplaceWindow(ProjectDocument doc, CommandContext ctx)
    {
        InitializeComponent();
        // Label text must be set before the handlers are attached. The scope combo is filled after
        // this call.
        DatChu();
        _doc = doc;
        _ctx = ctx;
        PhamViCombo.Items.Add(Chuoi("Find_PhamViToanBan", "Toàn bộ bản vẽ"));
        PhamViCombo.Items.Add(Chuoi("Find_PhamViTapChon", "Tập đang chọn"));
        PhamViCombo.SelectedIndex = 0;
        // Nhớ các chuỗi đã tìm/thay trước đó cho đỡ gõ - chỉ nhớ trong phiên
        foreach (var d in _lichSuTim) FindBox.Items.Add(d);
        foreach (var d in _lichSuThay) ReplaceBox.Items.Add(d);
        FindBox.AddHandler(TextBoxBase.TextChangedEvent,
            new TextChangedEventHandler((_, _) => CapNhat()));
        // Chọn mục trong hộp "Tìm gì" cũng phải tìm lại (gõ tay thì qua TextChanged là đủ)
        FindBox.SelectionChanged += (_, _) => CapNhat();
        // Cleared only after every control is filled, so the single search below runs on the final
        // state.
        _dangNap = false;
        CapNhat();
    }

    string Chuoi(string khoa, string macDinh) => TryFindResource(khoa) as string ?? macDinh;

    /// <summary>
    /// Chữ đa ngữ lấy từ tài nguyên, đặt vào các điều khiển lúc mở.
    /// </summary>
    void DatChu()
    {
        Title = Chuoi("Find_TieuDe", "Tìm và thay");
        NhanTim.Text = Chuoi("Find_NhanTimGi", "Tìm gì:");
        NhanThay.Text = Chuoi("Find_NhanThayBang", "Thay bằng:");
        NhanPhamVi.Text = Chuoi("Find_NhanPhamVi", "Tìm ở đâu:");
        LietKeBox.Content = Chuoi("Find_LietKe", "Liệt kê kết quả");
        NhomTuyChon.Header = Chuoi("Find_NhomTuyChon", "Tuỳ chọn tìm kiếm");
        KhopHoaBox.Content = Chuoi("Find_KhopHoa", "Phân biệt hoa thường");
        TuTronBox.Content = Chuoi("Find_TuTron", "Chỉ tìm từ nguyên vẹn");
        KyTuThayBox.Content = Chuoi("Find_KyTuThay", "Dùng ký tự đại diện");
        KhopDauBox.Content = Chuoi("Find_KhopDau", "Phân biệt dấu");
        TimKhoiBox.Content = Chuoi("Find_TimKhoi", "Tìm trong khối");
        BoAnBox.Content = Chuoi("Find_BoAn", "Bỏ qua mục bị ẩn");
        NhomLoaiChu.Header = Chuoi("Find_NhomLoaiChu", "Loại chữ");
        ChuDonBox.Content = Chuoi("Find_LoaiChuDon", "Chữ một dòng hoặc nhiều dòng");
        ThuocTinhBox.Content = Chuoi("Find_LoaiThuocTinh", "Giá trị thuộc tính khối");
        KichThuocBox.Content = Chuoi("Find_LoaiKichThuoc", "Chữ kích thước hoặc đường dẫn");
        BangBox.Content = Chuoi("Find_LoaiBang", "Chữ trong bảng");
        LienKetBox.Content = Chuoi("Find_LoaiLienKet", "Siêu liên kết");
        NutThay.Content = Chuoi("Find_NutThay", "Thay");
        NutThayTatCa.Content = Chuoi("Find_NutThayTatCa", "Thay tất cả");
        NutTim.Content = Chuoi("Find_NutTim", "Tìm");
        NutXong.Content = Chuoi("Find_NutXong", "Xong");
    }

    /// <summary>Số chỗ đã thay trong phiên mở hộp này.</summary>
    public int SoDaThay { get; private set; }

    /// <summary>1 nếu đối tượng đang xem được chọn trên bản vẽ, ngược lại 0.</summary>
    public int SoDaChon { get; private set; }

    FindOptions TuyChon()
    {
        var loai = default(FindTextTypes);
        if (ChuDonBox.IsChecked == true) loai |= FindTextTypes.SingleOrMultiline;
        if (ThuocTinhBox.IsChecked == true) loai |= FindTextTypes.AttributeValue;
        if (KichThuocBox.IsChecked == true) loai |= FindTextTypes.DimensionOrLeader;
        if (BangBox.IsChecked == true) loai |= FindTextTypes.TableText;
        if (LienKetBox.IsChecked == true) loai |= FindTextTypes.Hyperlink;
        return new FindOptions
        {
            MatchCase = KhopHoaBox.IsChecked == true,
            WholeWords = TuTronBox.IsChecked == true,
            UseWildcards = KyTuThayBox.IsChecked == true,
            MatchDiacritics = KhopDauBox.IsChecked == true,
            SearchBlocks = TimKhoiBox.IsChecked == true,
            IgnoreHidden = BoAnBox.IsChecked == true,
            Types = loai,
            InSelection = PhamViCombo.SelectedIndex == 1,
        };
    }

    string ChuoiTim => FindBox.Text ?? "";

    // ========== TUỲ CHỌN ==========

    /// <summary>
    /// Đổi tuỳ chọn hay phạm vi nào cũng chạy lại tìm.
    /// </summary>
    void Tuy_Changed(object sender, RoutedEventArgs e)
    {
        if (_dangNap) return;
        CapNhat();
    }

    void LietKe_Click(object sender, RoutedEventArgs e)
    {
        MatchList.Visibility = LietKeBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        CapNhat();
    }

    // ========== TÌM ==========

    /// <summary>
    /// Mỗi lần đổi chuỗi/tuỳ chọn là quét lại từ đầu — không giữ kết quả cũ.
    /// </summary>
    void CapNhat()
    {
        // MatchList can still be null if a Click or SelectionChanged handler fires while the XAML
        // is loading.
        if (_dangNap || MatchList == null) return;
        MatchList.Items.Clear();
        // Any new search drops the current position, so the next Find starts again at the first
        // match.
        _viTri = -1;
        var chuoi = ChuoiTim;
        if (string.IsNullOrEmpty(chuoi))
        {
            _khop = Array.Empty<FindHit>();
            CountText.Text = Chuoi("Find_NhapChuoi", "Nhập chuỗi cần tìm.");
            return;
        }

        _khop = FindDialogEngine.Tim(_doc, chuoi, TuyChon(), DateTime.Now);
        if (LietKeBox.IsChecked == true)
            foreach (var h in _khop) MatchList.Items.Add(MoTa(h));
        CountText.Text = _khop.Count == 0
            ? string.Format(CultureInfo.CurrentCulture, Chuoi("Find_KhongCoFmt", "Không có chỗ nào chứa \"{0}\"."), chuoi)
            : string.Format(CultureInfo.CurrentCulture, Chuoi("Find_SoKhopFmt", "{0} chỗ khớp."), _khop.Count);
    }

    static string MoTa(FindHit h)
    {
        // Builds the list label from the entity type name with "Cad" removed. For example, a type
        // named CadMText shows as "MTEXT".
        var loai = h.Entity.GetType().Name.Replace("Cad", "").ToUpperInvariant();
        var ngan = h.Text.Replace('\n', ' ').Replace('\r', ' ');
        // Text longer than 40 characters is cut to 39 plus an ellipsis, so the result is still 40
        // characters.
        if (ngan.Length > 40) ngan = ngan[..39] + "…";
        return $"{loai} \"{ngan}\"";
    }

    /// <summary>Bấm một dòng trong danh sách → chọn đối tượng đó trên bản vẽ để xem vị trí.</summary>
    void MatchList_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the selection changes that Find_Click sets itself while _dangNap is true, and
        // any index outside the current results.
        if (_dangNap || MatchList.SelectedIndex < 0 || MatchList.SelectedIndex >= _khop.Count) return;
        _viTri = MatchList.SelectedIndex;
        ChonDangXem();
    }

    /// <summary>
    /// Chọn đối tượng đang xem trên bản vẽ để người dùng thấy cái vừa tìm nằm ở đâu.
    /// </summary>
    void ChonDangXem()
    {
        if (_viTri < 0 || _viTri >= _khop.Count) return;
        // The earlier selection is always cleared, even when the hit cannot be selected below.
        _doc.ClearSelection();
        var h = _khop[_viTri].Entity;
        // Chỉ đánh dấu khi đối tượng thuộc tập đối tượng đang hiện của bản vẽ.
        if (_doc.ActiveEntities.Contains(h))
            h.IsSelected = true;
        // Read back from the entity so the count is 0 when the hit is not among the active
        // entities.
        SoDaChon = h.IsSelected ? 1 : 0;
        _ctx.Redraw();
    }

    // ========== THAY ==========

    void GhiNho() { Nho(_lichSuTim, ChuoiTim); Nho(_lichSuThay, ReplaceBox.Text ?? ""); }

    void Find_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(ChuoiTim))
        {
            CountText.Text = Chuoi("Find_NhapTruocDa", "Nhập chuỗi cần tìm trước đã.");
            return;
        }
        GhiNho();
        // Searches again on every click so that edits made since the last search are picked up.
        // _viTri is not reset, so repeated clicks step through the matches.
        _khop = FindDialogEngine.Tim(_doc, ChuoiTim, TuyChon(), DateTime.Now);
        if (_khop.Count == 0) { CapNhat(); return; }
        // Wraps to the first match after the last one. From -1 this gives 0.
        _viTri = (_viTri + 1) % _khop.Count;
        ChonDangXem();
        // The list may hold fewer items, or be empty when hidden, so the index is checked before
        // selecting it.
        if (LietKeBox.IsChecked == true && _viTri < MatchList.Items.Count)
        {
            _dangNap = true;
            MatchList.SelectedIndex = _viTri;
            _dangNap = false;
        }
        CountText.Text = string.Format(CultureInfo.CurrentCulture, Chuoi("Find_SoKhopFmt", "{0} chỗ khớp."), _khop.Count);
    }

    void Replace_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(ChuoiTim)) { CountText.Text = Chuoi("Find_NhapTruocDa", "Nhập chuỗi cần tìm trước đã."); return; }
        // With no current match, Replace first acts as Find. It only replaces on a later click.
        if (_viTri < 0 || _viTri >= _khop.Count) { Find_Click(sender, e); return; }
        GhiNho();
        var tuyChon = TuyChon();
        var dich = _khop[_viTri].Entity;
        if (FindDialogEngine.ThayMotDoiTuong(_doc, dich, ChuoiTim, ReplaceBox.Text ?? "", tuyChon,
            DateTime.Now, out var cu, out var moi))
        {
            var now = DateTime.Now;
            // Only a successful replace pushes an undo step and raises the count.
            DayHoanTac(new[] { (dich, cu, moi) }, now);
            SoDaThay++;
            _ctx.Redraw();
        }
        // Ghi nhớ đối tượng khớp kế tiếp trước khi tìm lại.
        var ke = _khop.Skip(_viTri + 1).Select(h => h.Entity).FirstOrDefault(x => !ReferenceEquals(x, dich));
        CapNhat();
        if (_khop.Count > 0)
        {
            // Lùi một bước để "Tìm" kế bên đừng bỏ sót chỗ khớp vừa liền sau cái đang thay.
            var lai = ke == null ? -1 : _khop.ToList().FindIndex(h => ReferenceEquals(h.Entity, ke));
            // Set to one before the target because Find_Click adds one. If the next entity is
            // gone, -1 moves the position to the first match.
            _viTri = (lai >= 0 ? lai : 0) - 1;
            Find_Click(sender, e);
        }
    }

    void ReplaceAll_Click(object sender, RoutedEventArgs e)
    {
        var chuoi = ChuoiTim;
        if (string.IsNullOrEmpty(chuoi)) { CountText.Text = Chuoi("Find_NhapTruocDa", "Nhập chuỗi cần tìm trước đã."); return; }
        var tuyChon = TuyChon();
        // A search is run first so that a pass with no matches records no history and pushes no
        // undo step.
        if (FindDialogEngine.Tim(_doc, chuoi, tuyChon, DateTime.Now).Count == 0)
        {
            CountText.Text = string.Format(CultureInfo.CurrentCulture, Chuoi("Find_KhongCoChuaThayFmt", "Không có chỗ nào chứa \"{0}\" — chưa thay gì."), chuoi);
            return;
        }
        GhiNho();
        var now = DateTime.Now;
        // All replacements share one timestamp, which is also used again when undoing and redoing
        // them.
        var soThay = FindDialogEngine.ThayTatCa(_doc, chuoi, ReplaceBox.Text ?? "", tuyChon, now, out var anh);
        if (soThay > 0) DayHoanTac(anh, now);
        SoDaThay += soThay;
        _ctx.Redraw();
        CapNhat();
        // Set after CapNhat, which would otherwise overwrite this message with its own match
        // count.
        CountText.Text = string.Format(CultureInfo.CurrentCulture, Chuoi("Find_DaThayFmt", "Đã thay {0} chỗ."), soThay);
    }

    /// <summary>
    /// Đẩy một bước hoàn tác cho cả nhóm chỗ đã thay, để một lần Ctrl+Z khôi phục tất cả.
    /// </summary>
    void DayHoanTac(IReadOnlyList<(Entity Dich, Entity Cu, Entity Moi)> anh, DateTime now)
    {
        // The snapshot list is copied once so the undo and redo lambdas both use the same fixed
        // set.
        var ds = anh.ToList();
        // The first action restores the old text (undo), and the second puts back the new text
        // (redo).
        _ctx.Undo.Push(new LambdaUndo("FIND",
            () => { foreach (var (doit, cu, moi) in ds) FindDialogEngine.KhoiPhucChu(cu, doit, _doc, now); _ctx.Redraw(); },
            () => { foreach (var (doit, cu, moi) in ds) FindDialogEngine.KhoiPhucChu(moi, doit, _doc, now); _ctx.Redraw(); }));
    }
}
