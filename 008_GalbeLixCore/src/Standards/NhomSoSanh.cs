namespace GalbeLix.Core.Standards;

/// <summary>Nhóm của một thực thể bản đang mở sau khi so sánh: có ở cả hai bản, hay chỉ ở bản này.</summary>
public enum NhomSoSanh
{
    Chung,
    ChiBanNay,

    ChiMot = ChiBanNay,
    ChiBan1 = ChiBanNay,
}
