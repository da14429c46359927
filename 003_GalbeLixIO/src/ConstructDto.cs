using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.IO;

/// <summary>
/// Bản DTO của <see cref="Construct"/> cho JSON tường minh. Giữ runtime <see cref="Entity"/> đa hình
/// thay vì DTO song song.
/// </summary>
public sealed class ConstructDto
{
    /// <summary>ID cố định của construct.</summary>
    public Guid Id { get; set; }

    /// <summary>Tên hiển thị.</summary>
    public string Name { get; set; } = "";

    /// <summary>ID <see cref="Level"/> mà construct này thuộc về.</summary>
    public Guid LevelId { get; set; }

    /// <summary>Các entity chứa bên trong.</summary>
    public List<Entity> Entities { get; set; } = new();

    /// <summary>Đóng gói một construct đã lưu vào DTO.</summary>
    public static ConstructDto From(Construct construct)
        => new()
        {
            Id = construct.Id,
            Name = construct.Name,
            LevelId = construct.LevelId,
            Entities = construct.Entities.ToList(),
        };

    /// <summary>Dựng lại thành construct runtime.</summary>
    public Construct ToConstruct()
        => new()
        {
            Id = Id,
            Name = Name,
            LevelId = LevelId,
            Entities = Entities,
        };
}

/// <summary>
/// Bản DTO của một tệp sidecar construct trên đĩa. Tách khỏi <see cref="ConstructDto"/> vì mang thêm
/// <b>siêu dữ liệu của Level lúc ghi</b> (tên + cao độ) bên cạnh các entity. Sidecar chỉ có
/// <c>id/name/levelId/entities</c> vẫn đọc được vì phần thêm có giá trị mặc định.
/// </summary>
public sealed class ConstructSidecarDto
{
    /// <summary>ID cố định của construct.</summary>
    public Guid Id { get; set; }

    /// <summary>Tên hiển thị.</summary>
    public string Name { get; set; } = "";

    /// <summary>ID <see cref="Level"/> mà construct này thuộc về.</summary>
    public Guid LevelId { get; set; }

    /// <summary>Tên Level lúc ghi.</summary>
    public string LevelName { get; set; } = "";

    /// <summary>Cao độ (mm) của Level lúc ghi.</summary>
    public double ElevationMm { get; set; }

    /// <summary>Các entity chứa bên trong. Giữ nguyên runtime <see cref="Entity"/> đa hình, cùng lý do
    /// <see cref="ConstructDto"/>.</summary>
    public List<Entity> Entities { get; set; } = new();

    /// <summary>Đóng gói một construct đã lưu kèm siêu dữ liệu của chính <paramref name="level"/> vào DTO.</summary>
    public static ConstructSidecarDto From(Construct construct, Level level)
        => new()
        {
            Id = construct.Id,
            Name = construct.Name,
            LevelId = construct.LevelId,
            LevelName = level.Name,
            ElevationMm = level.ElevationMm,
            Entities = construct.Entities.ToList(),
        };

    /// <summary>Dựng lại thành construct runtime (bỏ qua siêu dữ liệu Level).</summary>
    public Construct ToConstruct()
        => new()
        {
            Id = Id,
            Name = Name,
            LevelId = LevelId,
            Entities = Entities,
        };
}
