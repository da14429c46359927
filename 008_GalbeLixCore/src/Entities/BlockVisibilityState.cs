namespace GalbeLix.Core.Entities;

/// <summary>Một trạng thái hiển thị của khối động: tên và các vật (theo Id) hiện trong trạng thái đó.</summary>
public sealed class BlockVisibilityState
{
    public string Name { get; set; } = "";
    public List<Guid> VisibleIds { get; set; } = new();
}
