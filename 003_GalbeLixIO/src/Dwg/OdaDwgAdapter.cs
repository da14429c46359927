using GalbeLix.Aec.Styles;
using GalbeLix.Core.Document;

namespace GalbeLix.IO.Dwg;

/// <summary>
/// Tier B — ghi DWG qua thư viện ODA, cần license ODA. Bản này không kèm thư viện lẫn license ODA,
/// nên mọi lần ghi đều ném <see cref="OdaLicenseRequiredException"/>;
/// <see cref="ExportActiveConstructOrFallback"/> khi đó chuyển sang bộ ghi Tier A đã cho.
/// </summary>
public sealed class OdaDwgAdapter : IDwgExporter
{
    public string Name => "ODA (Tier B)";

    public void ExportActiveConstruct(ProjectDocument doc, string path, StyleLibrary? styles = null) =>
        throw new OdaLicenseRequiredException("Ghi DWG qua ODA (Tier B) cần license ODA — chưa có license hợp lệ.");

    /// <summary>Ghi bằng ODA; thiếu license thì ghi bằng <paramref name="fallback"/>.</summary>
    public DwgExportResult ExportActiveConstructOrFallback(ProjectDocument doc, string path, IDwgExporter fallback,
        StyleLibrary? styles = null)
    {
        try
        {
            ExportActiveConstruct(doc, path, styles);
            return new DwgExportResult(Name, false);
        }
        catch (OdaLicenseRequiredException)
        {
            fallback.ExportActiveConstruct(doc, path, styles);
            return new DwgExportResult(fallback.Name, true);
        }
    }
}
