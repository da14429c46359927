namespace GalbeLix.Core.Entities;

/// <summary>Loại giá trị động của <see cref="CadField"/>: ngày, tên tệp, số vật.</summary>
public enum FieldKind
{
    Date,
    Filename,
    ObjectCount,
}
