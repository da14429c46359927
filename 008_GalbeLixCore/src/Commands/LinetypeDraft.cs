using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Engine mô hình cho lệnh LINETYPE — bảng Kiểu nét.
///
/// <para>Bảng liệt kê ByLayer, ByBlock, Continuous và những kiểu đã nạp. Mọi thay đổi (đặt kiểu
/// hiện hành, xóa, nạp, sửa, hệ số tỷ lệ) chỉ được ghi vào bản vẽ khi <see cref="Commit"/>, và ghi
/// như một bước hoàn tác.</para>
///
/// <para>Sửa không cho trùng tên; ByLayer, ByBlock và Continuous là các mục hệ thống không sửa,
/// không xóa được. Đổi tên một kiểu đang dùng thì lớp và đối tượng theo tên cũ được chuyển sang
/// tên mới.</para>
/// </summary>
public sealed class LinetypeDraft
{
    public const string ByLayer = "ByLayer";
    public const string ByBlock = "ByBlock";
    private const string Continuous = "Continuous";

    private readonly ProjectDocument _doc;
    private readonly DraftingSettings _settings;

    // Tên gốc trong bản vẽ của mỗi kiểu nét; null là kiểu mới nạp trong phiên này.
    private readonly Dictionary<string, LinetypeDefinition> _types =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each key to its name in the drawing, or null for a type added in this session. Null
    /// entries are never renamed in the drawing and never count as in use.
    /// </summary>
    private readonly Dictionary<string, string?> _goc = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _dungTrongBanVe;

    private readonly string _currentLucMo;
    private readonly double _luTScaleLucMo, _celtLucMo;
    private readonly int _psLucMo;
    private bool _daSua;

    public LinetypeDraft(ProjectDocument doc, DraftingSettings settings)
    {
        _doc = doc;
        _settings = settings;
        doc.Linetypes.EnsureDefaults();
        foreach (var (ten, d) in doc.Linetypes.Types)
        {
            // Work on deep copies, so the drawing is untouched until Commit.
            _types[ten] = Chep(d);
            _goc[ten] = ten;
        }
        if (!_types.ContainsKey(Continuous))
        {
            _types[Continuous] = new LinetypeDefinition
            {
                Name = Continuous,
                Description = Continuous,
            };
            // A Continuous entry added here has no drawing name, so Commit adds it to the table
            // and no rename touches it.
            _goc[Continuous] = null;
        }
        _dungTrongBanVe = ThuThapDangDung(doc);

        CurrentName = ChuanHoa(settings.CeLtype);
        _currentLucMo = CurrentName;
        GlobalScale = _luTScaleLucMo = settings.LtScale;
        CurrentObjectScale = _celtLucMo = settings.CeLtScale;
        // Any nonzero PsLtScale reads as on. Commit writes back only 0 or 1.
        PaperSpaceUnits = (_psLucMo = settings.PsLtScale) != 0;
    }

    /// <summary>Kiểu nét gắn với đối tượng VẼ KẾ TIẾP, không phải lớp đang thiết.</summary>
    public string CurrentName { get; private set; }
    /// <summary>Hệ số tỷ lệ chung — LtScale.</summary>
    public double GlobalScale { get; set; }
    /// <summary>Hệ số tỷ lệ riêng cho đối tượng vừa tạo — CurrentObjectScale.</summary>
    public double CurrentObjectScale { get; set; }
    /// <summary>Chia tỷ lệ trong không gian giấy (PsLtScale).</summary>
    public bool PaperSpaceUnits { get; set; }

    /// <summary>
    /// Compared with the values at open, so setting a value back to its original counts as no
    /// change.
    /// </summary>
    public bool HasChanges =>
           _daSua
        || CurrentName != _currentLucMo
        || GlobalScale != _luTScaleLucMo
        || CurrentObjectScale != _celtLucMo
        || (PaperSpaceUnits ? 1 : 0) != _psLucMo;

    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool LaHeThong(string ten) =>
        Same(ten, ByLayer) || Same(ten, ByBlock) || Same(ten, Continuous);

    /// <summary>Đưa tên về dạng chuẩn: rỗng → ByLayer, rồi tên khớp hoa-thường.</summary>
    private string ChuanHoa(string? ten)
    {
        var t = (ten ?? "").Trim();
        if (t.Length == 0 || Same(t, ByLayer)) return ByLayer;
        if (Same(t, ByBlock)) return ByBlock;
        // An unknown name is kept as typed, not rejected.
        return _types.Keys.FirstOrDefault(k => Same(k, t)) ?? t;
    }

    private static LinetypeDefinition Chep(LinetypeDefinition d) => new()
    {
        Name = d.Name,
        Description = d.Description,
        Pattern = [.. d.Pattern],
        Elements = d.Elements.Select(e => new LinetypeElement
        {
            Length = e.Length,
            Text = e.Text,
            Style = e.Style,
            Scale = e.Scale,
            Rotation = e.Rotation,
            OffsetX = e.OffsetX,
            OffsetY = e.OffsetY,
        }).ToList(),
    };

    // ------------------------------------------------------------------ hiển thị

    private static HashSet<string> ThuThapDangDung(ProjectDocument doc)
    {
        var tap = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in doc.Layers) tap.Add(l.Linetype);
        foreach (var th in doc.Constructs.SelectMany(c => c.Entities).Concat(
                     doc.Blocks.Values.SelectMany(b => b.Entities)))
            tap.Add(th.LinetypeName);
        return tap;
    }

    /// <summary>
    /// Các dòng của bảng: ByLayer, ByBlock, rồi các kiểu nét theo tên. Lọc theo <paramref name="loc"/>
    /// (Đã dùng / Phụ thuộc xref / Tất cả); <paramref name="dao"/> đảo kết quả lọc.
    /// </summary>
    public IReadOnlyList<LinetypeRow> Rows(LinetypeFilter loc, bool dao)
    {
        var liet = new List<LinetypeRow>
        {
            new(ByLayer, "", [], IsSystem: true),
            new(ByBlock, "", [], IsSystem: true),
        };
        // The Ordinal tie-break keeps the order stable when names differ only in case.
        liet.AddRange(_types.Values
            .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ThenBy(d => d.Name, StringComparer.Ordinal)
            .Select(HangHienThi));

        bool QuaLoc(LinetypeRow r) => loc switch
        {
            LinetypeFilter.Used => r.IsSystem || DangDung(r.Name),
            LinetypeFilter.XrefDependent => r.Name.Contains('|'),
            _ => true,
        };
        // Comparing with dao inverts the filter. ByLayer and ByBlock pass Used, so inverting hides
        // them.
        return liet.Where(r => QuaLoc(r) != dao).ToList();
    }

    private static LinetypeRow HangHienThi(LinetypeDefinition d)
    {
        var mau = d.Pattern;
        var mo = d.Description;
        // Kiểu nét không có mẫu trong bản vẽ thì lấy mẫu và mô tả từ danh mục.
        if (mau.Count == 0 && d.Elements.Count == 0 && !Same(d.Name, Continuous)
            && GalbeLix.Core.Document.LinetypeCatalog.TryGet(d.Name, out var ch))
        {
            mau = ch.Pattern;
            mo = string.IsNullOrEmpty(mo) ? ch.Description : mo;
        }
        // Nét liền không có mô tả thì hiện nguyên tên.
        if (Same(d.Name, Continuous) && string.IsNullOrEmpty(mo)) mo = Continuous;
        return new LinetypeRow(d.Name, mo, mau, Same(d.Name, Continuous));
    }

    /// <summary>Có gắn với một lớp hoặc một đối tượng trong bản vẽ chăng.</summary>
    private bool DangDung(string ten)
    {
        // The current type always counts as used, even one added in this session.
        if (Same(ten, CurrentName)) return true;
        return _goc.TryGetValue(ten, out var goc) && goc is not null
            && _dungTrongBanVe.Contains(goc);
    }

    /// <summary>
    /// Đặt kiểu nét hiện hành. Trả false nếu tên không có trong bảng.
    /// </summary>
    public bool SetCurrent(string? name)
    {
        var t = (name ?? "").Trim();
        if (Same(t, ByLayer)) { CurrentName = ByLayer; return true; }
        if (Same(t, ByBlock)) { CurrentName = ByBlock; return true; }
        var ten = _types.Keys.FirstOrDefault(k => Same(k, t));
        if (ten is null) return false;
        CurrentName = ten;
        return true;
    }

    /// <summary>
    /// Xóa một kiểu nét khỏi bảng; không xóa mục hệ thống, kiểu hiện hành, kiểu phụ thuộc xref
    /// hay kiểu đang được bản vẽ tham chiếu.
    /// </summary>
    public LinetypeDeleteResult Delete(string? name)
    {
        var t = (name ?? "").Trim();
        // System entries are checked before the lookup, so they return System even though ByLayer
        // and ByBlock are not in _types.
        if (LaHeThong(t)) return LinetypeDeleteResult.System;
        var ten = _types.Keys.FirstOrDefault(k => Same(k, t));
        if (ten is null) return LinetypeDeleteResult.NotFound;
        if (Same(ten, CurrentName)) return LinetypeDeleteResult.Current;
        if (ten.Contains('|')) return LinetypeDeleteResult.XrefDependent;
        // Usage is looked up by the drawing name, so a type renamed in this session is still
        // protected by its old references.
        if (_goc.TryGetValue(ten, out var goc) && goc is not null && _dungTrongBanVe.Contains(goc))
            return LinetypeDeleteResult.Referenced;
        _types.Remove(ten); _goc.Remove(ten);
        _daSua = true;
        return LinetypeDeleteResult.Deleted;
    }

    // ------------------------------------------------------------------ Nạp

    /// <summary>
    /// Liệt kê kiểu nét nạp được, theo tên: tệp rỗng thì lấy danh mục có sẵn, không thì đọc tệp
    /// <c>.lin</c> đã chọn.
    /// </summary>
    public static IReadOnlyList<LinetypeDefinition> CoTheNap(string? tep) =>
        (string.IsNullOrWhiteSpace(tep) ? LinetypeCatalog.All() : LinetypeCatalog.ReadAll(tep))
        .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Đưa các kiểu nét đã chọn vào bảng: chưa có thì thêm, đã có (trừ Continuous) thì ghi đè
    /// mô tả và mẫu; bỏ qua tên rỗng, ByLayer và ByBlock. Trả về số kiểu đã đưa vào.
    /// </summary>
    public int Nap(IEnumerable<LinetypeDefinition> ds)
    {
        int dem = 0;
        foreach (var d in ds)
        {
            if (string.IsNullOrWhiteSpace(d.Name) || Same(d.Name, ByLayer) || Same(d.Name, ByBlock)) continue;
            var ten = _types.Keys.FirstOrDefault(k => Same(k, d.Name.Trim()));
            // The key and Name both use the trimmed name, so " DASHED " and "DASHED" end up as one
            // entry.
            if (ten is null) { _types[d.Name.Trim()] = Chep(d); _types[d.Name.Trim()].Name = d.Name.Trim(); _goc[d.Name.Trim()] = null; }
            else
            {
                // Continuous is counted neither as loaded nor as a change.
                if (Same(ten, Continuous)) continue;          // không ghi đè nét liền
                _types[ten].Description = d.Description;
                _types[ten].Pattern = [.. d.Pattern];
                // Copying the elements keeps the draft from sharing element objects with the
                // caller's list.
                _types[ten].Elements = Chep(d).Elements;
            }
            _daSua = true;
            dem++;
        }
        return dem;
    }

    /// <summary>
    /// Sửa tên và mô tả của một kiểu nét. Tên mới phải hợp lệ và không trùng một kiểu khác hay
    /// một mục hệ thống.
    /// </summary>
    public LinetypeEditResult Sua(string? name, string? newName, string? description)
    {
        var t = (name ?? "").Trim();
        if (LaHeThong(t)) return LinetypeEditResult.NotEditable;
        var ten = _types.Keys.FirstOrDefault(k => Same(k, t));
        if (ten is null) return LinetypeEditResult.NotFound;
        var moi = (newName ?? "").Trim();
        if (!RenameDialogEngine.IsValidName(moi)) return LinetypeEditResult.InvalidName;
        // A case-only change of the same name is not a duplicate, because of the Same check.
        if (!Same(moi, ten) && (LaHeThong(moi) || _types.Keys.Any(k => Same(k, moi))))
            return LinetypeEditResult.DuplicateName;

        var d = _types[ten];
        d.Description = description ?? "";
        // An ordinal compare lets a case-only rename through. Because the dictionary ignores case,
        // the old key is removed before the new one is added, so the new casing is what gets
        // stored.
        if (!string.Equals(moi, ten, StringComparison.Ordinal))
        {
            var goc = _goc[ten];
            _types.Remove(ten); _goc.Remove(ten);
            d.Name = moi;
            _types[moi] = d; _goc[moi] = goc;
            if (Same(CurrentName, ten)) CurrentName = moi;
        }
        _daSua = true;
        return LinetypeEditResult.Ok;
    }

    /// <summary>
    /// Đọc hệ số tỷ lệ theo văn hóa hiện hành, rồi theo văn hóa bất biến; chỉ nhận số hữu hạn
    /// và dương.
    /// </summary>
    public static bool TryParseScale(string? text, out double value)
    {
        value = 0;
        var t = (text ?? "").Trim();
        if (t.Length == 0) return false;
        // Current culture is tried first, then invariant. Under a culture with a decimal comma,
        // "1,5" gives 1.5 on the first try. "1.5" fails there, because Float does not allow group
        // separators, and then gives 1.5 under invariant.
        if (!double.TryParse(t, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out var v)
            && !double.TryParse(t, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v)) return false;
        // Rejects NaN, infinity, zero and negative values.
        if (!double.IsFinite(v) || v <= 0) return false;
        value = v;
        return true;
    }

    // ------------------------------------------------------------------ lưu & undo

    private TrangThai Chup() => new(
        _doc.Linetypes.Types.ToDictionary(kv => kv.Key, kv => Chep(kv.Value), StringComparer.OrdinalIgnoreCase),
        _doc.Linetypes.CurrentLinetypeName, _settings.CeLtype, _settings.LtScale,
        _settings.CeLtScale, _settings.PsLtScale);

    private void Dat(TrangThai st)
    {
        _doc.Linetypes.Types = st.Types.ToDictionary(kv => kv.Key, kv => Chep(kv.Value),
            StringComparer.OrdinalIgnoreCase);
        // Commit passes through the document's existing CurrentLinetypeName, so only undo changes
        // it.
        _doc.Linetypes.CurrentLinetypeName = st.CurrentLibrary;
        _settings.CeLtype = st.CeLtype;
        _settings.LtScale = st.LtScale;
        // LtScale is written to both the settings and the document so the two stay equal.
        _doc.LtScale = st.LtScale;
        _settings.CeLtScale = st.CeLtScale;
        _settings.PsLtScale = st.PsLtScale;
    }

    private sealed record TrangThai(
        Dictionary<string, LinetypeDefinition> Types, string CurrentLibrary, string CeLtype,
        double LtScale, double CeLtScale, int PsLtScale);

    /// <summary>Các cặp (tên cũ, tên mới) của những kiểu nét đã đổi tên trong phiên.</summary>
    private List<(string cu, string moi)> CacLanDoiTen() => _goc
        .Where(kv => kv.Value is not null && !string.Equals(kv.Value, kv.Key, StringComparison.Ordinal))
        .Select(kv => (kv.Value!, kv.Key)).ToList();

    /// <summary>
    /// Renames go through temporary names in two passes so that swapped or chained renames (A→B
    /// with B→A) never collide with a name still in use. For example, A→tmp0 and B→tmp1 run first,
    /// then tmp0→B and tmp1→A.
    /// </summary>
    private void DoiTen(List<(string cu, string moi)> cap)
    {
        var qua = cap.Select((c, i) => (c.cu, tam: $"\u0001tam{i}", c.moi)).ToList();
        foreach (var (cu, tam, _) in qua) RenameDialogEngine.Apply(_doc, RenameCategory.Linetypes, cu, tam);
        foreach (var (_, tam, moi) in qua) RenameDialogEngine.Apply(_doc, RenameCategory.Linetypes, tam, moi);
    }

    /// <summary>Ghi các thay đổi vào bản vẽ như một bước hoàn tác.</summary>
    public void Commit(CommandContext ctx)
    {
        // With no changes, nothing is written and no undo step is pushed.
        if (!HasChanges) return;
        // The snapshot is taken before ApDung, so undo can restore the whole table and the scale
        // settings.
        var truoc = Chup();
        var cacDoiTen = CacLanDoiTen();
        var sau = new TrangThai(
            _types.ToDictionary(kv => kv.Key, kv => Chep(kv.Value), StringComparer.OrdinalIgnoreCase),
            _doc.Linetypes.CurrentLinetypeName,
            CurrentName == ByLayer ? "BYLAYER" : CurrentName == ByBlock ? "BYBLOCK" : CurrentName,
            GlobalScale, CurrentObjectScale, PaperSpaceUnits ? 1 : 0);
        // Renames run before Dat, so the referencing layers and entities are moved while the old
        // names still exist in the table.
        void ApDung() { DoiTen(cacDoiTen); Dat(sau); }
        ApDung();
        ctx.Undo.Push(new LambdaUndo("LINETYPE",
            () => { DoiTen(cacDoiTen.Select(c => (c.moi, c.cu)).ToList()); Dat(truoc); ctx.Redraw(); },
            () => { Dat(truoc); ApDung(); ctx.Redraw(); }));
        ctx.Msg($"LINETYPE: đã cập nhật bảng kiểu nét.");
        ctx.Redraw();
    }
}
