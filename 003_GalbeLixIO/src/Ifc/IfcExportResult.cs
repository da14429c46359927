using System.Collections.Generic;

namespace GalbeLix.IO.Ifc;

/// <summary>
/// Kết quả xuất IFC: <paramref name="Text"/> là nội dung file,
/// <paramref name="EntityCount"/> là số entity, <paramref name="SchemaName"/> là
/// tên schema và <paramref name="Warnings"/> là các cảnh báo trong lúc xuất.
/// </summary>
public sealed record IfcExportResult(string Text, int EntityCount, string SchemaName,
    IReadOnlyList<string> Warnings);
