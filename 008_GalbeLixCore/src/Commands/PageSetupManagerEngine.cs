using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>Lõi nghiệp vụ của PAGESETUPMANAGER. lưu là lớp vỏ ghi một bản thiết lập.</summary>
public sealed class PageSetupManagerEngine
{
    /// <summary>Ký tự AutoCAD không chấp nhận trong tên thiết lập trang (mục 175).</summary>
    public const string UnsupportedChars = @"\<>/?"":;*|,=`";

    private readonly ProjectDocument _doc;
    /// <summary>
    /// Every write goes through this callback. A false return means the save was refused, and each
    /// caller must then report failure and leave the document unchanged.
    /// </summary>
    private readonly Func<PageSetupRecord, bool> _luu;

    public PageSetupManagerEngine(ProjectDocument doc, Func<PageSetupRecord, bool> luu)
    {
        _doc = doc;
        _luu = luu;
    }

    /// <summary>Tên hiển thị của Layout đang mở.</summary>
    public string LayoutName =>
        !string.IsNullOrWhiteSpace(_doc.CurrentLayoutName) ? _doc.CurrentLayoutName!.Trim() : "Model";

    /// <summary>Tên thiết lập đang áp cho Layout này — đúng khóa trong bộ thiết lập trang.</summary>
    public string? CurrentName
    {
        get
        {
            var ten = _doc.ActivePageSetupName?.Trim();
            // Internal names are never reported as the current setup. An empty or whitespace name
            // also yields null.
            if (string.IsNullOrEmpty(ten) || IsInternalName(ten)) return null;
            // Tên đang áp có thể lệch hoa thường so với khóa bộ thiết lập.
            return _doc.PageSetups.Setups.Keys.FirstOrDefault(k =>
                string.Equals(k, ten, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Tên nội bộ của bộ thiết lập trang.</summary>
    public static bool IsInternalName(string? name) => PageSetupLibrary.IsInternalName(name);

    /// <summary>Tên bản thiết lập riêng của một Layout.</summary>
    public static string LayoutOwnName(string layout) => PageSetupLibrary.LayoutOwnName(layout);

    /// <summary>Dòng đầu tiên: luôn có. Tên thiết lập gắn đang áp (nếu có) hiện bên cạnh, trong ngoặc.</summary>
    public PageSetupRow LayoutRow()
    {
        var layout = LayoutName;
        var dangApp = CurrentName;
        return new PageSetupRow(PageSetupRowKind.Layout, layout,
            dangApp == null ? $"*{layout}*" : $"*{layout} ({dangApp})*");
    }

    /// <summary>Dòng Layout rồi mọi bản đã lưu, bỏ qua tên nội bộ.</summary>
    public IReadOnlyList<PageSetupRow> Rows()
    {
        var kq = new List<PageSetupRow> { LayoutRow() };
        foreach (var ten in _doc.PageSetups.Names().Where(n => !IsInternalName(n)))
            kq.Add(new PageSetupRow(PageSetupRowKind.Named, ten, ten));
        return kq;
    }

    /// <summary>Chỉ dòng có tên mới áp được; chọn dòng đầu thì nút Set current bị làm mờ.</summary>
    public bool CanSetCurrent(PageSetupRow row) => row.Kind == PageSetupRowKind.Named;

    /// <summary>Áp bản có sẵn cho Layout đang mở, không tạo thiết lập mới (mục 174). Không động
    /// đến dữ liệu bản thiết lập. Trả false nếu không áp được.</summary>
    public bool SetCurrent(PageSetupRow row)
    {
        if (row.Kind != PageSetupRowKind.Named || IsInternalName(row.Key)) return false;
        // The match ignores case, and the canonical key is what gets stored. For example, row key
        // "setup1" sets the active name to a stored "Setup1".
        var chuan = _doc.PageSetups.Setups.Keys.FirstOrDefault(k =>
            string.Equals(k, row.Key, StringComparison.OrdinalIgnoreCase));
        if (chuan == null) return false;
        _doc.ActivePageSetupName = chuan;
        return true;
    }

    /// <summary>Thiết lập mặc định: không tên, A4.</summary>
    private static PageSetupRecord MacDinh() => new() { Name = "", PaperSize = "A4" };

    /// <summary>Bản dùng tính toán của một dòng: Layout thì bản giải được cho hồ sơ, thiếu thì mặc
    /// định cứng; bản có tên thì chính bản đó, thiếu thì mặc định cứng.</summary>
    public PageSetupRecord Effective(PageSetupRow row)
    {
        if (row.Kind == PageSetupRowKind.Named)
            return _doc.PageSetups.TryGet(row.Key, out var r) && r != null
                ? r.Clone() : MacDinh();
        // The Layout row resolves whatever record the document currently uses. Clone so callers
        // can edit the result without touching stored data.
        return PlotPageGeometry.ResolveRecord(_doc)?.Clone() ?? MacDinh();
    }

    public PageSetupDetails Details(PageSetupRow row)
    {
        var r = Effective(row);
        // Paper names the library does not recognise fall back to A4 dimensions, so Details always
        // returns a size.
        if (!PlotPageGeometry.TryGetPaper(r.PaperSize, out var khổ))
            PlotPageGeometry.TryGetPaper("A4", out khổ);
        return new PageSetupDetails(ChuanThietBi(r.Device), khổ.WidthMm, khổ.HeightMm, r.Landscape);
    }

    /// <summary>Tên gợi ý tiếp theo: mẫu Setupn, bắt đầu từ 1.</summary>
    public string SuggestName()
    {
        // Returns the first "Setup" + n that is not already a key. With Setup1 and Setup2 present,
        // it returns "Setup3".
        for (var n = 1; ; n++)
        {
            var thu = "Setup" + n;
            if (!_doc.PageSetups.Setups.ContainsKey(thu)) return thu;
        }
    }

    /// <summary>Lựa chọn của trang Begin: Begin from scratch, Use Default Device, rồi mỗi dòng
    /// hiện có làm bản gốc.</summary>
    public IReadOnlyList<PageSetupStart> StartChoices()
    {
        var kq = new List<PageSetupStart>
        {
            new(PageSetupStartKind.None, null),
            new(PageSetupStartKind.DefaultDevice, null),
        };
        kq.AddRange(Rows().Select(h => new PageSetupStart(PageSetupStartKind.Existing, h)));
        return kq;
    }

    /// <summary>Kiểm tên trước khi tạo (mục 175), theo thứ tự: rỗng, ký tự cấm hoặc tên nội bộ, trùng.</summary>
    public PageSetupNameError CheckName(string? name)
    {
        var ten = (name ?? "").Trim();
        if (ten.Length == 0) return PageSetupNameError.Empty;
        // Internal names are rejected under the same InvalidChar code as forbidden characters.
        if (!RenameDialogEngine.IsValidName(ten) || IsInternalName(ten)) return PageSetupNameError.InvalidChar;
        if (_doc.PageSetups.Setups.Keys.Any(k =>
            string.Equals(k, ten, StringComparison.OrdinalIgnoreCase))) return PageSetupNameError.Duplicate;
        return PageSetupNameError.None;
    }

    /// <summary>Tạo theo lựa chọn Begin. Tên trùng chỉ được nhận khi replace; tên khớp khóa có sẵn
    /// (bỏ qua hoa thường) thì dùng đúng khóa đó.</summary>
    /// <param name="error"><see cref="PageSetupNameError.None"/> khi thành công.</param>
    public PageSetupRow? CreateNew(string name, PageSetupStart start, out PageSetupNameError error,
        bool replace = false)
    {
        error = CheckName(name);
        // Replace only lifts the Duplicate error. Empty and invalid names still fail.
        if (error == PageSetupNameError.Duplicate && replace) error = PageSetupNameError.None;
        if (error != PageSetupNameError.None) return null;
        var ten = name.Trim();
        var r = start.Kind switch
        {
            // Begin from scratch: mặc định cứng (không bản gốc).
            PageSetupStartKind.None => MacDinh(),
            // Use Default Device: Device=PDF
            PageSetupStartKind.DefaultDevice => WithDevice(MacDinh(), "PDF"),
            // Existing: bản copy của dòng gốc
            _ when start.Row != null => Effective(start.Row),
            _ => MacDinh(),
        };
        // Reuse an existing key's casing, so replacing "setup1" overwrites "Setup1" instead of
        // adding a second entry.
        r.Name = _doc.PageSetups.Setups.Keys.FirstOrDefault(k =>
            string.Equals(k, ten, StringComparison.OrdinalIgnoreCase)) ?? ten;
        // A refused save is reported as InvalidChar, because the error enum has no separate code
        // for it.
        if (!_luu(r)) { error = PageSetupNameError.InvalidChar; return null; }  // lớp vỏ từ chối lưu
        return new PageSetupRow(PageSetupRowKind.Named, r.Name, r.Name);
    }

    private static PageSetupRecord WithDevice(PageSetupRecord r, string thietBi) { r.Device = thietBi; return r; }

    /// <summary>Ghi tại đúng dòng: dòng Layout ghi vào bản riêng của Layout rồi bỏ tên gắn; dòng có
    /// tên thì Name giữ khóa của dòng, thiết bị/khổ/hướng lấy từ form.</summary>
    public bool ApplyEdit(PageSetupRow row, PageSetupRecord edited)
    {
        var r = edited.Clone();
        if (row.Kind == PageSetupRowKind.Layout)
        {
            // A Layout row never edits a named setup. It writes the Layout's own record instead.
            r.Name = LayoutOwnName(row.Key);                   // ghi vào bản riêng của Layout
            if (!_luu(r)) return false;
            // Clearing the active name is done only after a successful save, so a refused save
            // keeps the old binding.
            _doc.ActivePageSetupName = null;                   // Layout mở dùng lại bản vừa ghi
            return true;
        }
        var chuan = _doc.PageSetups.Setups.Keys.FirstOrDefault(k =>
            string.Equals(k, row.Key, StringComparison.OrdinalIgnoreCase));
        // Internal keys cannot be edited through a named row.
        if (chuan == null || IsInternalName(chuan)) return false;
        r.Name = chuan;
        return _luu(r);
    }

    /// <summary>Nhập thiết lập từ hồ sơ khác: thiết lập có sẵn không bị ghi đè, tên nội bộ bỏ qua.
    /// → (nhập, bỏ qua).</summary>
    public (int nhap, int boQua) Import(ProjectDocument other)
    {
        var nhap = 0;
        var boQua = 0;
        // ToList takes a snapshot of the other document's names before the loop starts saving.
        foreach (var ten in other.PageSetups.Names().Where(n => !IsInternalName(n)).ToList())
        {
            if (!other.PageSetups.TryGet(ten, out var ban) || ban == null) continue;
            // Existing names are skipped and never overwritten. A refused save also counts as
            // skipped, so nhap + boQua equals the number of usable names.
            if (_doc.PageSetups.Setups.ContainsKey(ten)) { boQua++; continue; }
            var mới = ban.Clone();
            mới.Name = ten;
            if (_luu(mới)) nhap++; else boQua++;
        }
        return (nhap, boQua);
    }

    private static string? ChuanThietBi(string? thietBi)
    {
        var s = thietBi?.Trim();
        // Không có thiết bị: "None" là giá trị hiển thị, không phải tên thiết bị.
        if (string.IsNullOrEmpty(s) || s.Equals("None", StringComparison.OrdinalIgnoreCase)) return null;
        // Uppercased for display. For example, " pdf " becomes "PDF".
        return s.ToUpperInvariant();
    }

    /// <summary>
    /// Round-trip invariant formatting, so the text parses back to the same value in any culture.
    /// For example, 0.5 gives "0.5", never "0,5".
    /// </summary>
    private static string So(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>Trường của form suy ra từ bản thiết lập: không có tỷ lệ dương thì Fit to paper,
    /// không có offset thì Center.</summary>
    public static PageSetupForm FormOf(PageSetupRecord r) => new(
        r.Device ?? "None", r.PaperSize, r.Landscape, r.UpsideDown,
        r.Scale is not > 0,
        r.Scale is > 0 and var scale ? So(scale) : "100",
        r.OffsetMm is null,
        r.OffsetMm is null ? "0" : So(r.OffsetXMm!.Value), r.OffsetMm is null ? "0" : So(r.OffsetYMm!.Value),
        r.PlotLineweights, r.StyleTableName, r.PlotStyles);

    /// <summary>Form → bản thiết lập (mục 175): kiểm từng trường, lỗi thì trả bản gốc; trường không
    /// có trong form giữ nguyên từ bản gốc.</summary>
    public static PageSetupEditError TryBuild(PageSetupRecord basis, PageSetupForm f, out PageSetupRecord result)
    {
        // result starts as a copy of basis, so every error return leaves the caller with the
        // unchanged original.
        result = basis.Clone();
        var moi = basis.Clone();
        var thietBi = f.Device?.Trim() ?? "";
        // Only None, PDF and SVG are accepted, compared without regard to case. Any other device
        // text is an error.
        if (thietBi.Equals("None", StringComparison.OrdinalIgnoreCase)) moi.Device = null;
        else if (thietBi.Equals("PDF", StringComparison.OrdinalIgnoreCase)) moi.Device = "PDF";
        else if (thietBi.Equals("SVG", StringComparison.OrdinalIgnoreCase)) moi.Device = "SVG";
        else return PageSetupEditError.Device;
        if (!PlotPageGeometry.TryGetPaper(f.Paper, out var khổ)) return PageSetupEditError.Paper;
        // Store the library's paper name rather than the typed text, which normalises spelling.
        moi.PaperSize = khổ.Name;
        if (f.FitToPaper)
        {
            moi.Scale = null;                                  // Fit to paper — bỏ tỷ lệ
        }
        else if (NumberInput.TryParsePositive(f.ScaleText, out var tiLe)) moi.Scale = tiLe;
        else return PageSetupEditError.Scale;
        if (f.Center)
        {
            moi.OffsetXMm = null;                              // Center — bỏ offset
            moi.OffsetYMm = null;
        }
        else
        {
            // IsFinite rejects infinity and NaN even when the text parses.
            if (!NumberInput.TryParse(f.OffsetXText, out var offsetX) || !double.IsFinite(offsetX))
                return PageSetupEditError.OffsetX;
            if (!NumberInput.TryParse(f.OffsetYText, out var offsetY) || !double.IsFinite(offsetY))
                return PageSetupEditError.OffsetY;
            moi.OffsetXMm = offsetX;
            moi.OffsetYMm = offsetY;
        }
        moi.Landscape = f.Landscape;
        moi.UpsideDown = f.UpsideDown;
        moi.PlotLineweights = f.PlotLineweights;
        moi.StyleTableName = string.IsNullOrWhiteSpace(f.StyleTable) ? null : f.StyleTable!.Trim();
        moi.PlotStyles = f.PlotStyles;
        result = moi;
        return PageSetupEditError.None;
    }
}
