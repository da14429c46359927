namespace GalbeLix.Core.Entities;

/// <summary>Một hàng của <see cref="CadTable"/>: kiểu ô đặt riêng cho hàng (null = theo vị trí hàng).</summary>
public sealed record CadTableRow(string? CellStyleName);
