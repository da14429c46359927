namespace GalbeLix.Core.Commands;

/// <summary>Quét thư viện: tên = tên tệp (bỏ đường dẫn, đuôi .dxf); dày → bỏ bớt file.</summary>
public static class InsertPaletteLibrary
{
    /// <summary>Trần số file quét — thư viện dày → bỏ bớt.</summary>
    public const int MaxFiles = 2000;

    /// <summary>Duyệt → danh sách tên (duyệt trước, quét sau — test C: tệp hỏng vẫn ở danh sách).</summary>
    public static IReadOnlyList<InsertPaletteEntry> Enumerate(string path, int max = MaxFiles)
    {
        var kq = new List<InsertPaletteEntry>();
        if (string.IsNullOrWhiteSpace(path) || max <= 0) return kq;
        try
        {
            // A single file path is accepted directly, giving at most one entry.
            if (File.Exists(path)) { ThemTep(kq, path, max); return kq; }
            if (!Directory.Exists(path)) return kq;

            // Depth-first walk with an explicit stack instead of recursion, so deep folder trees
            // can't overflow the call stack.
            var ngan = new Stack<string>();
            ngan.Push(path);
            // Stops once max entries are collected, so a huge library is cut short instead of
            // scanned in full.
            while (ngan.Count > 0 && kq.Count < max)
            {
                var dang = ngan.Pop();
                try
                {
                    // Files are sorted case-insensitively so the cut-off at max is repeatable
                    // between runs.
                    foreach (var f in Directory.EnumerateFiles(dang).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    {
                        if (kq.Count >= max) break;
                        ThemTep(kq, f, max);
                    }
                    // Subfolders are pushed in descending order so they pop in ascending order.
                    foreach (var d in Directory.EnumerateDirectories(dang).OrderByDescending(x => x, StringComparer.OrdinalIgnoreCase))
                        // Symlink/junction: đuôi tên th, nội dung là DXF → lộ ổ đĩa qua chèn thử.
                        if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0) ngan.Push(d);
                }
                catch (Exception t) when (t is IOException or UnauthorizedAccessException)
                { /* thư mục hỏng/cấm → bỏ qua */ }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { /* thiếu/hỏng → bỏ qua (không nổ trên palette) */ }
        return kq;
    }

    private static void ThemTep(List<InsertPaletteEntry> ra, string tep, int max)
    {
        if (ra.Count >= max) return;
        // Only .dxf files count; the extension check ignores case.
        if (!string.Equals(Path.GetExtension(tep), ".dxf", StringComparison.OrdinalIgnoreCase)) return;

        var ten = Path.GetFileNameWithoutExtension(tep);   // bỏ đường dẫn + đuôi
        if (string.IsNullOrWhiteSpace(ten)) return;
        // The full path is stored so entries from different folders with the same file name stay
        // distinct.
        ra.Add(new InsertPaletteEntry(ten.Trim(), Path.GetFullPath(tep)));
    }
}
