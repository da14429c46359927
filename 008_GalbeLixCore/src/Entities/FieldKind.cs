namespace GalbeLix.Core.Entities;

/// <summary>Loại giá trị động của <see cref="CadField"/> (ngày, tên tệp ...).</summary>
public enum FieldKind
{
    Date,
    FileName,
}
