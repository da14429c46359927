using System.Text.Json.Serialization;

namespace GalbeLix.Aec.Styles;

/// <summary>Thư viện kiểu của phiên/bản vẽ: kiểu tường, cửa đi, cửa sổ, danh mục vật liệu và kiểu đang chọn.</summary>
public sealed class StyleLibrary
{
    public List<WallStyle> Walls { get; set; } = new() { new WallStyle() };
    public List<DoorStyle> Doors { get; set; } = new() { new DoorStyle() };
    public List<WindowStyle> Windows { get; set; } = new() { new WindowStyle() };
    public MaterialCatalog Materials { get; set; } = new();

    public string CurrentWallStyle { get; set; } = "Standard";
    public string CurrentDoorStyle { get; set; } = "Standard";
    public string CurrentWindowStyle { get; set; } = "Standard";

    /// <summary>Cảnh báo chờ hiện ra dòng lệnh; ghi/đọc trong lock trên chính danh sách.</summary>
    [JsonIgnore] public List<string> StyleWarnings { get; } = new();

    /// <summary>Kiểu đang chọn; tên không còn thì lấy kiểu đầu, danh sách rỗng thì kiểu mặc định.</summary>
    [JsonIgnore] public WallStyle Wall => FindWall(CurrentWallStyle) ?? Walls.FirstOrDefault() ?? new WallStyle();
    [JsonIgnore] public DoorStyle Door => Find(Doors, CurrentDoorStyle, d => d.Name) ?? Doors.FirstOrDefault() ?? new DoorStyle();
    [JsonIgnore] public WindowStyle Window => Find(Windows, CurrentWindowStyle, w => w.Name) ?? Windows.FirstOrDefault() ?? new WindowStyle();

    public WallStyle? FindWall(string? name) => Find(Walls, name, w => w.Name);
    public DoorStyle? FindDoor(string? name) => Find(Doors, name, d => d.Name);
    public WindowStyle? FindWindow(string? name) => Find(Windows, name, w => w.Name);

    private static T? Find<T>(List<T> list, string? name, Func<T, string> nameOf) where T : class
        => string.IsNullOrWhiteSpace(name) ? null
            : list.FirstOrDefault(x => string.Equals(nameOf(x), name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Thêm các kiểu tường Việt Nam còn thiếu (theo tên); trả số kiểu thêm vào.</summary>
    public int MergeVietnamWallPresets()
    {
        int n = 0;
        foreach (var w in VietnamWallStylePresets.All())
            if (FindWall(w.Name) == null) { Walls.Add(w); n++; }
        return n;
    }

    /// <summary>
    /// Chép toàn bộ kiểu và kiểu đang chọn của <paramref name="other"/> vào thư viện này (giữ nguyên đối tượng
    /// thư viện, để nơi đang giữ nó thấy kiểu mới); danh sách được chép, kiểu bên trong dùng chung.
    /// </summary>
    public void CopyFrom(StyleLibrary other)
    {
        if (ReferenceEquals(other, this)) return;
        Walls = other.Walls.ToList();
        Doors = other.Doors.ToList();
        Windows = other.Windows.ToList();
        Materials = other.Materials;
        CurrentWallStyle = other.CurrentWallStyle;
        CurrentDoorStyle = other.CurrentDoorStyle;
        CurrentWindowStyle = other.CurrentWindowStyle;
    }

    /// <summary>
    /// Gộp danh mục kiểu của tệp nạp vào thư viện này: tên mới thì thêm, tên trùng thì giữ kiểu đang có
    /// và trả một cảnh báo khi số đo khác nhau.
    /// </summary>
    public List<string> MergeFrom(StyleLibrary other)
    {
        var warnings = new List<string>();
        foreach (var w in other.Walls)
        {
            var mine = FindWall(w.Name);
            if (mine == null) Walls.Add(w);
            else if (Math.Abs(mine.ThicknessMm - w.ThicknessMm) > 1e-9)
                warnings.Add($"Kiểu tường \"{w.Name}\" trong tệp dày {w.ThicknessMm:0.##}mm, giữ kiểu đang có {mine.ThicknessMm:0.##}mm.");
        }
        foreach (var d in other.Doors)
        {
            var mine = FindDoor(d.Name);
            if (mine == null) Doors.Add(d);
            else if (mine.WidthMm != d.WidthMm || mine.HeightMm != d.HeightMm)
                warnings.Add($"Kiểu cửa \"{d.Name}\" trong tệp {d.WidthMm:0}×{d.HeightMm:0}, giữ kiểu đang có {mine.WidthMm:0}×{mine.HeightMm:0}.");
        }
        foreach (var w in other.Windows)
        {
            var mine = FindWindow(w.Name);
            if (mine == null) Windows.Add(w);
            else if (mine.WidthMm != w.WidthMm || mine.HeightMm != w.HeightMm)
                warnings.Add($"Kiểu cửa sổ \"{w.Name}\" trong tệp {w.WidthMm:0}×{w.HeightMm:0}, giữ kiểu đang có {mine.WidthMm:0}×{mine.HeightMm:0}.");
        }
        foreach (var m in other.Materials.Items) Materials.AddIfMissing(m);
        return warnings;
    }
}
