namespace GalbeLix.IO.Pdf;

/// <summary>Hướng giấy khi in nhiều khung: tự chọn theo khung, đứng hay ngang.</summary>
public enum HuongGiayKhung
{
    TuDong,
    Dung,
    Ngang,
}
