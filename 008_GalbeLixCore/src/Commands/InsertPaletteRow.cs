namespace GalbeLix.Core.Commands;

/// <summary>Mục của sổ Khối bằng / Thư viện: tên + số khối (Khối bằng) + đường dẫn nguồn (<c>""</c> = khối đã có trong bản vẽ; Thư viện = đường dẫn file mục đó). Rỗng = hàng phụ "(Không có khối tham chiếu trong bản vẽ)" hoặc "(Trống)" — KHÔNG ghép vào tên-khối; mục nối ghi tên <c>"Tên — N khối"</c>. Bản vẽ hỏng: nhãn <c>"(Bản vẽ lỗi — không duyệt được khối tham chiếu)"</c> + SourcePath="" — KHÁC rỗng để <c>IsPaletteDim</c> xám nút +, NHƯNG khác tên khối thật.
/// (<c>InsertPalette.cs</c> giữ hợp đồng cũ 3.4.03 trên mục nối.)</summary>
public sealed record InsertPaletteRow(string Name, int EntityCount, string? SourcePath = null);
