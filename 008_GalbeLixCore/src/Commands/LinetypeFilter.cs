namespace GalbeLix.Core.Commands;

/// <summary>Bộ lọc danh sách kiểu nét (theo thứ tự ô chọn của hộp thoại).</summary>
public enum LinetypeFilter
{
    All,
    Used,
    XrefDependent,
}
