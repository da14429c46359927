using System;
using GalbeLix.Aec.Styles;

namespace GalbeLix.IO.Ifc;

/// <summary>Tham số xuất IFC.</summary>
public sealed class IfcExportOptions
{
    /// <summary>
    /// Schema ghi vào <c>FILE_SCHEMA</c>. Chọn <see cref="IfcSchema.Ifc2X3"/> để
    /// tương thích phần mềm còn kẹt IFC2X3.
    /// </summary>
    public IfcSchema Schema { get; init; }

    /// <summary>Bảng style (tùy chọn).</summary>
    public StyleLibrary? Styles { get; init; }

    /// <summary>Cao tường mặc định khi không có độ cao.</summary>
    public double DefaultWallHeightMm { get; init; } = 3000.0;

    /// <summary>Tên file đầu ra.</summary>
    public string FileName { get; init; } = "zalletia.ifc";

    /// <summary>Thời điểm xuất (UTC); null nếu không chỉ định.</summary>
    public DateTime? TimestampUtc { get; init; }

    /// <summary>GUID cố định cho dự án / khu đất / công trình; null nếu không chỉ định.</summary>
    public Guid? ProjectGuid { get; init; }
    /// <summary>
    /// Like ProjectGuid, this is a fixed identifier, or null when none is specified. The
    /// ProjectGuid summary covers all three.
    /// </summary>
    public Guid? SiteGuid { get; init; }
    /// <summary>
    /// Building counterpart of SiteGuid, with the same null rule.
    /// </summary>
    public Guid? BuildingGuid { get; init; }

    /// <summary>True khi <see cref="Schema"/> là IFC2X3.</summary>
    public bool Is2X3 => Schema == IfcSchema.Ifc2X3;

    /// <summary>"IFC2X3" khi <see cref="Is2X3"/>, còn lại "IFC4".</summary>
    public string SchemaName => Is2X3 ? "IFC2X3" : "IFC4";
}
