namespace GalbeLix.Core.Commands;

/// <summary>
/// Nhánh argv của khối <c>msInsert OK</c> GỘP MỘT LẦN GỌI (cổng 4 D-J7 (b), GẠCH-3.6.5-1): Esc = dừng CẢ CHUỖI,
/// KHÔNG khôi phục nhập toạ độ trước đó (khác 3.6.10 lời gọi riêng — chỗ đó mới khôi phục). Toạ độ: nếu Callback
/// dừng ở "điểm chèn" trả giá trị → dùng nó (gốc mới); nếu lỗi dữ liệu → thông báo RIÊNG (không ghép
/// vào thông điệp toạ độ tham chiếu) + dừng chuỗi; nếu dữ liệu hợp lệ → <c>!</c> + <c>=</c> hiện + chèn
/// <c>(0,0)</c> (gọi Kind!=Value) hoặc Callback = Rejection.
/// </summary>
public sealed record InsertPlan(
    IReadOnlyList<string> Keywords,
    string? PointText,
    InsertPlanError Error,
    string CommandName = "INSERT");
