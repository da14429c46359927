using GalbeLix.Core.Document;

namespace GalbeLix.IO;

/// <summary>Thư viện ràng buộc cho JSON. Rỗng + bật mặc định = vắng mặt.</summary>
public sealed class ConstraintLibraryDto
{
    /// <summary>Ràng buộc hình học đã lưu.</summary>
    public List<GeometricConstraint> Geometric { get; set; } = new();

    /// <summary>Ràng buộc kích thước đã lưu.</summary>
    public List<DimensionalConstraint> Dimensional { get; set; } = new();

    /// <summary>Công tắc ẩn/hiện ràng buộc hình học.</summary>
    public bool GeometricBarsVisible { get; set; } = true;

    /// <summary>Công tắc ẩn/hiện ràng buộc kích thước.</summary>
    public bool DimensionalVisible { get; set; } = true;

    /// <summary>Tạo DTO; null khi thư viện vắng mặt (mặc định).</summary>
    public static ConstraintLibraryDto? From(ConstraintLibrary lib)
    {
        // Returning null leaves the library out of the JSON entirely; a library with no
        // constraints but either toggle turned off must still be written, or the toggle would come
        // back as true on load.
        if (lib.Count == 0 && lib.GeometricBarsVisible && lib.DimensionalVisible)
            return null;
        return new ConstraintLibraryDto
        {
            Geometric = lib.Geometric.ToList(),
            Dimensional = lib.Dimensional.ToList(),
            GeometricBarsVisible = lib.GeometricBarsVisible,
            DimensionalVisible = lib.DimensionalVisible,
        };
    }

    /// <summary>Nạp vào thư viện đích.</summary>
    public void CopyTo(ConstraintLibrary target)
    {
        // Clearing first makes loading replace the target's contents rather than append to them,
        // so loading into a library that is already filled does not duplicate constraints.
        target.Geometric.Clear();
        target.Dimensional.Clear();
        // Null entries can appear when the JSON array holds nulls; they are dropped here so the
        // runtime lists hold only real constraints.
        target.Geometric.AddRange(Geometric.Where(c => c is not null));
        target.Dimensional.AddRange(Dimensional.Where(c => c is not null));
        target.GeometricBarsVisible = GeometricBarsVisible;
        target.DimensionalVisible = DimensionalVisible;
    }
}
