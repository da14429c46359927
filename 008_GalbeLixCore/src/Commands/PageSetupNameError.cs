namespace GalbeLix.Core.Commands;

/// <summary>Lỗi tên page setup mới (None = hợp lệ).</summary>
public enum PageSetupNameError
{
    None,
    Empty,
    InvalidChar,
    Duplicate,
}
