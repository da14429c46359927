using GalbeLix.Aec.Styles;
using GalbeLix.Core.Document;

namespace GalbeLix.IO.Dwg;

/// <summary>Ghi cấu kiện đang mở của bản vẽ ra tệp DWG/DXF.</summary>
public interface IDwgExporter
{
    /// <summary>Tên bộ ghi, hiện trong thông báo.</summary>
    string Name { get; }

    void ExportActiveConstruct(ProjectDocument doc, string path, StyleLibrary? styles = null);
}
