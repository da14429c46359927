namespace GalbeLix.IO.Dwg;

/// <summary>Kết quả một lần ghi DWG/DXF: bộ ghi đã dùng, và có phải bộ ghi dự phòng không.</summary>
public sealed record DwgExportResult(string ExporterName, bool UsedFallback);
