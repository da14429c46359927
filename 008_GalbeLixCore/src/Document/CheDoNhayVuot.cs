namespace GalbeLix.Core.Document;

/// <summary>
/// Chế độ nhảy vượt tại chỗ tuyến ống/dây giao nhau, theo thứ tự lệnh NHAYVUOT hỏi:
/// 0 tắt, 1 cùng loại (dây vượt dây, ống vượt ống), 2 mọi cặp (cả dây vượt ống).
/// </summary>
public enum CheDoNhayVuot
{
    Tat = 0,
    CungLoai = 1,
    OngDungLuon = 2,

    MatDinh = Tat,
    DayDungCuon = CungLoai,
}
