using System.Text.Json;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Logic thuần của hộp thoại kiểu bảng: liệt kê bảng trong bản vẽ và trong định nghĩa block,
/// kiểu nào đang được dùng, tên mới hợp lệ.
/// </summary>
public static class TableStyleDialogEngine
{
    public const int MaxNameLength = 255;

    private static bool Same(string? a, string? b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Mọi <see cref="CadTable"/> trong bản vẽ, gồm cả trong định nghĩa block (<see cref="BlockDefinition"/>).
    /// </summary>
    public static IEnumerable<CadTable> Tables(ProjectDocument doc)
        => doc.Constructs.SelectMany(c => c.Entities)
            .Concat(doc.Blocks.Values.SelectMany(b => b.Entities))
            .OfType<CadTable>();

    /// <summary>Tên kiểu có trong thư viện đang được bảng gán.</summary>
    public static HashSet<string> NamesUsedByTables(ProjectDocument doc)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (CadTable table in Tables(doc))
        {
            // Tables naming a style missing from the library are skipped, so the result holds only
            // library names.
            if (!string.IsNullOrEmpty(table.StyleName) && doc.TableStyles.Styles.ContainsKey(table.StyleName))
                names.Add(table.StyleName);
        }
        return names;
    }

    /// <summary>Danh sách lọc theo <paramref name="filter"/>, sắp xếp không phân biệt hoa thường.</summary>
    public static IReadOnlyList<string> Visible(IEnumerable<string> allNames, TableStyleListFilter filter, Func<string, bool> inUse)
        => allNames
            .Where(n => filter == TableStyleListFilter.All || inUse(n))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Không xóa Standard, không xóa kiểu đang là current, không xóa kiểu bảng đang dùng.</summary>
    public static bool CanDelete(string name, string currentName, Func<string, bool> usedByTables)
        => !string.IsNullOrEmpty(name)
        && !Same(name, "Standard")
        && !Same(name, currentName)
        && !usedByTables(name);

    public static TableStyleNameOutcome ValidateNewName(string name, IEnumerable<string> existing)
    {
        string ten = (name ?? "").Trim();
        if (ten.Length == 0) return TableStyleNameOutcome.Empty;
        if (ten.Length > MaxNameLength) return TableStyleNameOutcome.TooLong;
        // Rejects any of these characters: < > / \ " : ; ? * | , = `.
        if (ten.IndexOfAny("<>/\\\":;?*|,=`".ToCharArray()) >= 0) return TableStyleNameOutcome.InvalidChars;
        // Duplicates are found case-insensitively, e.g. "standard" clashes with "Standard".
        if (existing.Any(e => Same(e, ten))) return TableStyleNameOutcome.Duplicate;
        return TableStyleNameOutcome.Ok;
    }

    /// <summary>Gợi ý "Copy of X", "Copy of X (2)"... tránh trùng khi bấm New liên tục.</summary>
    public static string SuggestCopyName(string source, IEnumerable<string> existing)
    {
        List<string> list = existing.ToList();
        string goc = "Copy of " + source;
        if (!list.Any(e => Same(e, goc))) return goc;
        int i = 2;
        while (true)
        {
            string thu = $"{goc} ({i})";
            if (!list.Any(e => Same(e, thu))) return thu;
            i++;
        }
    }

    internal static bool Giong(TableStyleLibrary a, TableStyleLibrary b)
        => JsonSerializer.Serialize(a) == JsonSerializer.Serialize(b);
}

/// <summary>Bản nháp làm việc của hộp thoại kiểu bảng trên một bản sao thư viện.</summary>
public sealed class TableStyleDraft
{
    private readonly ProjectDocument _doc;
    private readonly TableStyleLibrary _truoc;
    private readonly TableStyleLibrary _nhap;
    private readonly HashSet<string> _dungTrongBan;

    public TableStyleDraft(ProjectDocument doc)
    {
        _doc = doc;
        doc.TableStyles.EnsureStandard();
        // Two separate clones: _truoc stays the untouched baseline for change detection and undo,
        // and _nhap takes the edits.
        _truoc = doc.TableStyles.Clone();
        _nhap = doc.TableStyles.Clone();
        // Usage is captured once at open; tables changed while the dialog is open are not seen.
        _dungTrongBan = TableStyleDialogEngine.NamesUsedByTables(doc);
    }

    public IReadOnlyList<string> Names => _nhap.Names().ToList();
    /// <summary>
    /// A null current name is treated as "Standard".
    /// </summary>
    public string CurrentName => _nhap.CurrentStyleName ?? "Standard";
    public TableStyleDefinition? Get(string name) => name != null && _nhap.Styles.TryGetValue(name, out TableStyleDefinition? def) ? def : null;
    public bool UsedByTables(string name) => _dungTrongBan.Contains(name);

    /// <summary>
    /// Số bảng thuộc kiểu <paramref name="tableStyle"/> (hoặc không gán kiểu khi đó là current)
    /// có ít nhất một hàng gán kiểu ô <paramref name="cellStyle"/>.
    /// </summary>
    public int CountTablesUsingCellStyle(string tableStyle, string cellStyle)
        => TableStyleDialogEngine.Tables(_doc).Count(t =>
            (string.Equals(t.StyleName, tableStyle, StringComparison.OrdinalIgnoreCase)
             || (string.IsNullOrEmpty(t.StyleName) && string.Equals(CurrentName, tableStyle, StringComparison.OrdinalIgnoreCase)))
            && t.RowCellStyles != null
            && t.RowCellStyles.Any(x => string.Equals(x, cellStyle, StringComparison.OrdinalIgnoreCase)));

    public bool InUse(string name) => UsedByTables(name) || string.Equals(name, CurrentName, StringComparison.OrdinalIgnoreCase);
    public IReadOnlyList<string> Visible(TableStyleListFilter filter) => TableStyleDialogEngine.Visible(_nhap.Styles.Keys, filter, InUse);
    public bool CanDelete(string name) => name != null && _nhap.Styles.ContainsKey(name) && TableStyleDialogEngine.CanDelete(name, CurrentName, UsedByTables);

    public bool Delete(string name)
    {
        // Delete is refused for Standard, the current style and any style used by a table.
        if (!CanDelete(name) || !_nhap.Styles.ContainsKey(name)) return false;
        _nhap.Styles.Remove(name);
        return true;
    }

    public bool SetCurrent(string name) => name != null && _nhap.SetCurrent(name);

    /// <summary>Tạo kiểu mới = sao chép định nghĩa <paramref name="startWith"/> (hoặc current) rồi đổi tên.</summary>
    public TableStyleNameOutcome Create(string name, string? startWith, out TableStyleDefinition? created)
    {
        created = null;
        TableStyleNameOutcome ketqua = TableStyleDialogEngine.ValidateNewName(name, _nhap.Styles.Keys);
        if (ketqua != TableStyleNameOutcome.Ok) return ketqua;

        // An unknown or null startWith falls back to the draft's current style.
        TableStyleDefinition goc = Get(startWith) ?? _nhap.EnsureCurrent();
        created = goc.Clone();
        // The name is stored trimmed, matching what ValidateNewName checked.
        created.Name = name.Trim();
        _nhap.Styles[created.Name] = created;
        return ketqua;
    }

    /// <summary>Ghi lại nội dung đã chỉnh vào kiểu <paramref name="name"/> (giữ nguyên tên).</summary>
    public void Replace(string name, TableStyleDefinition edited)
    {
        if (!_nhap.Styles.TryGetValue(name, out TableStyleDefinition? def)) return;
        string tenCu = def.Name;
        // CopyFrom may overwrite Name, so the old key name is restored to keep key and Name in
        // step.
        def.CopyFrom(edited);
        def.Name = tenCu;
    }

    public bool CoThayDoi => !TableStyleDialogEngine.Giong(_truoc, _nhap);

    /// <summary>Đẩy bản nháp vào thư viện của tài liệu + ghi undo. False nếu không đổi gì.</summary>
    public bool Commit(CommandContext ctx)
    {
        // An unchanged draft pushes no undo entry and leaves the document untouched.
        if (!CoThayDoi) return false;
        TableStyleLibrary lib = _doc.TableStyles;
        // Fresh clones are taken so later edits to the draft cannot change what undo and redo
        // restore.
        TableStyleLibrary sau = _nhap.Clone();
        TableStyleLibrary truoc = _truoc.Clone();
        // The change is applied before the undo entry is pushed; undo restores truoc and redo
        // restores sau.
        lib.RestoreFrom(sau);
        ctx.Undo.Push(new LambdaUndo(
            "TABLESTYLE",
            () => { lib.RestoreFrom(truoc); ctx.Redraw(); },
            () => { lib.RestoreFrom(sau); ctx.Redraw(); }));
        ctx.Msg($"TABLESTYLE: kiểu bảng hiện tại = {lib.CurrentStyleName ?? "Standard"}.");
        ctx.Redraw();
        return true;
    }
}
