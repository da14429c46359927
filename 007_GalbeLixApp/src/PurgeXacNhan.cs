namespace GalbeLix.App;

/// <summary>Câu trả lời của hộp xác nhận dọn một mục (<see cref="PurgeConfirmWindow"/>).</summary>
public enum PurgeXacNhan
{
    /// <summary>Dọn mục này.</summary>
    DonMuc,
    /// <summary>Dọn mục này và mọi mục còn lại, không hỏi nữa.</summary>
    DonHet,
    /// <summary>Giữ mục này, hỏi mục kế.</summary>
    BoQua,
    /// <summary>Thôi hỏi; các mục đã nhận vẫn được dọn.</summary>
    Huy,
}
