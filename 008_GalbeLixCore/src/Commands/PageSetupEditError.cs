namespace GalbeLix.Core.Commands;

/// <summary>Ô sai đầu tiên khi sửa page setup (None = hợp lệ).</summary>
public enum PageSetupEditError
{
    None,
    Device,
    Paper,
    Scale,
    OffsetX,
    OffsetY,
}
