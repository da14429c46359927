using GalbeLix.Aec.Styles;
using GalbeLix.Core.Document;

namespace GalbeLix.IO.Dwg;

/// <summary>Nhập tệp DWG/DXF vào cấu kiện đang mở của bản vẽ.</summary>
public interface IDwgImporter
{
    void ImportIntoActiveConstruct(ProjectDocument doc, string path, StyleLibrary? styles = null);
}
