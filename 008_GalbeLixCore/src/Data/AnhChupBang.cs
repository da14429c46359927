namespace GalbeLix.Core.Data;

/// <summary>Ảnh chụp nội dung một bảng (số hàng, số cột, các ô, túi thuộc tính) để phục hồi khi hoàn tác.</summary>
public sealed record AnhChupBang(int Rows, int Cols, IReadOnlyList<string> Cells, IReadOnlyDictionary<string, string> Properties);
