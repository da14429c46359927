namespace GalbeLix.Core.Commands;

/// <summary>Danh sách kiểu bảng: tất cả, hay chỉ kiểu đang dùng.</summary>
public enum TableStyleListFilter
{
    All,
    InUse,
}
