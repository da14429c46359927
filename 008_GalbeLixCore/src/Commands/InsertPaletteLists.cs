/*
 * Keeps three lists for the insert palette: recently used blocks, favourite blocks and library
 * paths. Every entry is normalised by Chuan or ChuanDuongDan before it is stored, and duplicates
 * are detected case-insensitively. Each change increments Version so that views can redraw. Load
 * rebuilds the lists from the JSON file using the same normalisation and caps, then resets
 * Version. Save writes a temporary file and then moves it over the real one. Any failure during
 * load or save is swallowed.
 */
using System.Text.Json;

namespace GalbeLix.Core.Commands;

/// <summary>Một mục tên khối + đường dẫn nguồn (rỗng = khối đã có trong bản vẽ).</summary>
public sealed record InsertPaletteEntry(string Name, string? SourcePath = null);

/// <summary>Yêu thích / gần đây / thư viện. Nguồn gốc (<c>%AppData%/ZalleTia/khoi-bang.json</c>), ghi <c>tmp+move</c>:
/// lỗi → bỏ qua + tiếp tục. Trùng (tên, nguồn) không phân biệt hoa-thường; ≤256; <c>Version</c> tăng mỗi lần đổi để vạch sổ lại.</summary>
public sealed class InsertPaletteLists
{
    /// <summary>Thư mục gốc; test ghi đè.</summary>
    public static string ThuMucGoc { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalleTia");

    /// <summary>
    /// Recent is trimmed to its cap by dropping the oldest entries, while favourites and libraries
    /// refuse additions once they reach their caps.
    /// </summary>
    public const int MaxRecent = 20;
    public const int MaxFavorites = 200;
    public const int MaxLibraries = 50;
    public const string TenTep = "khoi-bang.json";
    public const int DoDaiTenToiDa = 256;

    /// <summary>
    /// These lists only ever hold normalised entries, because every path that adds to them goes
    /// through Chuan or ChuanDuongDan.
    /// </summary>
    private readonly List<InsertPaletteEntry> _recent = new();
    private readonly List<InsertPaletteEntry> _favorites = new();
    private readonly List<string> _libraries = new();

    /// <summary>Tăng mỗi lần danh sách đổi — sổ khối vạch lại.</summary>
    public int Version { get; private set; }

    /// <summary>
    /// These are live read-only views, so they reflect later changes, and Version signals when
    /// those changes happen.
    /// </summary>
    public IReadOnlyList<InsertPaletteEntry> Recent => _recent;
    public IReadOnlyList<InsertPaletteEntry> Favorites => _favorites;
    public IReadOnlyList<string> Libraries => _libraries;

    public void RememberRecent(InsertPaletteEntry e)
    {
        var m = Chuan(e);
        if (m is null) return;
        // Remembering the entry that is already first changes nothing and does not bump Version.
        if (_recent.Count > 0 && Bang(_recent[0], m)) return;   // đã đầu → không tính
        // This moves the entry to the front: [A,B,C] plus C gives [C,A,B]. A 21st distinct entry
        // pushes the last one out.
        _recent.RemoveAll(x => Bang(x, m));
        _recent.Insert(0, m);
        if (_recent.Count > MaxRecent) _recent.RemoveRange(MaxRecent, _recent.Count - MaxRecent);
        Version++;
    }

    public bool RemoveRecent(InsertPaletteEntry e) => Go(_recent, e);

    /// <summary>Thay cả danh sách gần đây (chuẩn hoá, bỏ trùng, ≤20).</summary>
    public void DatLaiGanDay(IEnumerable<InsertPaletteEntry> ds)
    {
        // The first occurrence wins and later duplicates or invalid entries are skipped. Version
        // is bumped even when the result is unchanged.
        var moi = new List<InsertPaletteEntry>();
        foreach (var c in ds)
        {
            var m = Chuan(c);
            if (m is not null && moi.Count < MaxRecent && !moi.Exists(x => Bang(x, m)))
                moi.Add(m);
        }
        _recent.Clear();
        _recent.AddRange(moi);
        Version++;
    }

    /// <summary>Bỏ qua nếu tên đã có; trả <c>false</c> khi đạt 200 (không vượt).</summary>
    public bool AddFavorite(InsertPaletteEntry e)
    {
        var m = Chuan(e);
        // This returns false for an invalid entry or a duplicate as well as when the cap is
        // reached.
        if (m is null || _favorites.Count >= MaxFavorites || _favorites.Exists(x => Bang(x, m))) return false;
        _favorites.Add(m);
        Version++;
        return true;
    }

    public bool RemoveFavorite(InsertPaletteEntry e) => Go(_favorites, e);

    public bool IsFavorite(InsertPaletteEntry e)
    {
        var m = Chuan(e);
        return m is not null && _favorites.Exists(x => Bang(x, m));
    }

    /// <summary>Trùng bỏ qua; trả <c>false</c> khi đủ 50.</summary>
    public bool AddLibrary(string path)
    {
        // Paths are compared after normalisation, so "C:\lib\" and "c:\LIB" count as the same
        // library.
        var p = ChuanDuongDan(path);
        if (p is null || _libraries.Count >= MaxLibraries ||
            _libraries.Exists(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase))) return false;
        _libraries.Add(p);
        Version++;
        return true;
    }

    public bool RemoveLibrary(string path)
    {
        var p = ChuanDuongDan(path);
        if (p is null) return false;
        // This removes every case-insensitive match, not just the first one.
        var n = _libraries.RemoveAll(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase));
        if (n > 0) Version++;
        return n > 0;
    }

    /// <summary>Tải; thiếu/hỏng → danh sách rỗng (hỏng thì bỏ qua, vẫn chạy).</summary>
    public static InsertPaletteLists Load()
    {
        var kq = new InsertPaletteLists();
        try
        {
            var tep = Path.Combine(ThuMucGoc, TenTep);
            if (!File.Exists(tep)) return kq;
            var du = JsonSerializer.Deserialize<Tep>(File.ReadAllText(tep, System.Text.Encoding.UTF8));
            if (du is null) return kq;
            foreach (var m in du.Recent ?? [])
            {
                // Null items become null and a missing name becomes "", so Chuan rejects both and
                // they are skipped.
                var e = Chuan(m == null ? null : new InsertPaletteEntry(m.Name ?? "", m.SourcePath));
                if (e is not null && kq._recent.Count < MaxRecent && !kq._recent.Exists(y => Bang(y, e)))
                    kq._recent.Add(e);
            }
            foreach (var m in du.Favorites ?? [])
            {
                var e = Chuan(m == null ? null : new InsertPaletteEntry(m.Name ?? "", m.SourcePath));
                if (e is not null && kq._favorites.Count < MaxFavorites && !kq._favorites.Exists(y => Bang(y, e)))
                    kq._favorites.Add(e);
            }
            // AddLibrary increments Version, which is why Version is reset afterwards.
            foreach (var p in du.Libraries ?? []) kq.AddLibrary(p);
        }
        catch { return new InsertPaletteLists(); }
        // A freshly loaded object starts at Version 0, as if nothing had changed.
        kq.Version = 0;
        return kq;
    }

    /// <summary>Ghi <c>tmp</c> rồi <c>move</c>; lỗi ghi → vẫn chạy, bỏ trong phiên.</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(ThuMucGoc);
            var tep = Path.Combine(ThuMucGoc, TenTep);
            // If writing the temporary file fails, the existing file stays intact.
            var tmp = tep + ".moi";
            var du = new Tep
            {
                Recent = _recent.Select(x => new Muc { Name = x.Name, SourcePath = x.SourcePath }).ToList(),
                Favorites = _favorites.Select(x => new Muc { Name = x.Name, SourcePath = x.SourcePath }).ToList(),
                Libraries = [.. _libraries],
            };
            File.WriteAllText(tmp, JsonSerializer.Serialize(du), new System.Text.UTF8Encoding(false));
            File.Move(tmp, tep, overwrite: true);
        }
        catch { /* hỏng/thiếu → vẫn chạy, phiên này bỏ qua */ }
    }

    /// <summary>
    /// Both fields are compared ignoring case, and a null SourcePath only equals another null.
    /// </summary>
    private static bool Bang(InsertPaletteEntry a, InsertPaletteEntry b)
        => string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
           && string.Equals(a.SourcePath, b.SourcePath, StringComparison.OrdinalIgnoreCase);

    private bool Go(List<InsertPaletteEntry> ds, InsertPaletteEntry e)
    {
        var m = Chuan(e);
        if (m is null) return false;
        var n = ds.RemoveAll(x => Bang(x, m));
        if (n > 0) Version++;
        return n > 0;
    }

    /// <summary>
    /// If a source path is present but cannot be normalised, the whole entry is rejected rather
    /// than the source being dropped. For example, ("  Door ", " ") becomes ("Door", null).
    /// </summary>
    private static InsertPaletteEntry? Chuan(InsertPaletteEntry? e)
    {
        if (e is null || string.IsNullOrWhiteSpace(e.Name)) return null;
        var ten = e.Name.Trim();
        if (ten.Length > DoDaiTenToiDa) return null;
        string? nguon = null;
        if (!string.IsNullOrWhiteSpace(e.SourcePath))
        {
            nguon = ChuanDuongDan(e.SourcePath);
            if (nguon is null) return null;
        }
        return new InsertPaletteEntry(ten, nguon);
    }

    private static string? ChuanDuongDan(string p)
    {
        if (string.IsNullOrWhiteSpace(p)) return null;
        try
        {
            // Surrounding spaces and quotes are removed before resolving to a full path, and an
            // invalid path makes the method return null.
            var f = Path.GetFullPath(p.Trim().Trim('"'));
            var goc = Path.GetPathRoot(f) ?? "";
            // Trailing separators are stripped except on a bare root: "C:\lib\" becomes "C:\lib",
            // while "C:\" stays as it is.
            if (f.Length > goc.Length) f = f.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return f;
        }
        catch { return null; }
    }

    /// <summary>
    /// These are serialisation shapes with nullable settable properties, so fields missing from the
    /// JSON arrive as null and are filtered out during Load.
    /// </summary>
    private sealed class Muc
    {
        public string? Name { get; set; }
        public string? SourcePath { get; set; }
    }

    private sealed class Tep
    {
        public List<Muc>? Recent { get; set; }
        public List<Muc>? Favorites { get; set; }
        public List<string>? Libraries { get; set; }
    }
}
