namespace GalbeLix.Core.Script;

/// <summary>
/// Giá trị do nơi khác (phần CAD) đưa vào kịch bản: tự viết ra, tự so bằng, và cho biết có làm khoá từ điển được không.
/// </summary>
public interface ITuNoi
{
    /// <summary>Chữ hiện ra cho người xem.</summary>
    string VietRa();

    /// <summary>Bằng giá trị kia không.</summary>
    bool BangVoi(GiaTri khac);

    /// <summary>Chữ hiện ra không đổi khi kịch bản chạy, nên làm khoá từ điển được.</summary>
    bool KhoaOnDinh { get; }
}
