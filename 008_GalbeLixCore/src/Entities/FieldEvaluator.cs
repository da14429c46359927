using System.Globalization;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Entities;

/// <summary>Tính chữ hiển thị của <see cref="CadField"/> từ tài liệu.</summary>
public static class FieldEvaluator
{
    /// <summary>Ngày dd/MM/yyyy; tên tệp bản vẽ (chưa lưu: rỗng); số vật của construct đang mở.</summary>
    public static string Evaluate(ProjectDocument doc, FieldKind kind, DateTime localNow) => kind switch
    {
        FieldKind.Filename => string.IsNullOrWhiteSpace(doc.FilePath) ? "" : Path.GetFileName(doc.FilePath),
        FieldKind.ObjectCount => doc.ActiveEntities.Count().ToString(CultureInfo.InvariantCulture),
        _ => localNow.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
    };
}
