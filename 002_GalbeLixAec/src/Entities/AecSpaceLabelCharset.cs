namespace GalbeLix.Aec.Entities;

/// <summary>Bộ chữ của nhãn phòng: Unicode đủ dấu (màn hình, DWG) hay Strict chỉ ASCII (PDF font chuẩn).</summary>
public enum AecSpaceLabelCharset
{
    Unicode,
    Strict,
}
