namespace GalbeLix.Core.Ui;

/// <summary>
/// Danh sách tệp mở gần đây (mới nhất trước, không trùng, tối đa <see cref="Max"/> mục),
/// ghi mỗi dòng một đường dẫn vào tệp của người dùng.
/// </summary>
public sealed class RecentFilesStore
{
    private readonly List<string> _items = new();

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalleTia", "recent.txt");

    public string FilePath { get; }
    public int Max { get; }
    public IReadOnlyList<string> Items => _items;

    private RecentFilesStore(string filePath, int max)
    {
        FilePath = filePath;
        Max = max;
    }

    /// <summary>Đọc danh sách đã lưu; tệp thiếu hoặc không đọc được thì bắt đầu rỗng.</summary>
    public static RecentFilesStore Load(string filePath, int max)
    {
        var store = new RecentFilesStore(filePath, max);
        try
        {
            if (File.Exists(filePath))
                foreach (var dong in File.ReadAllLines(filePath))
                    store.Add(dong.Trim(), atEnd: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return store;
    }

    /// <summary>Đưa đường dẫn lên đầu danh sách rồi lưu.</summary>
    public void Remember(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        Add(Path.GetFullPath(path.Trim()), atEnd: false);
        Save();
    }

    /// <summary>Bỏ một đường dẫn (ví dụ tệp không còn) rồi lưu.</summary>
    public void Remove(string path)
    {
        if (_items.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) > 0)
            Save();
    }

    private void Add(string path, bool atEnd)
    {
        if (path.Length == 0) return;
        if (atEnd && _items.Count >= Max) return;
        _items.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        if (atEnd) _items.Add(path);
        else _items.Insert(0, path);
        if (_items.Count > Max) _items.RemoveRange(Max, _items.Count - Max);
    }

    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllLines(FilePath, _items);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
