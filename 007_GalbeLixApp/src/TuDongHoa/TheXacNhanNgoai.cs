using GalbeLix.Core.TuDongHoa;

namespace GalbeLix.App.TuDongHoa;

/// <summary>
/// Thẻ hỏi có/không cho ứng dụng AI bên ngoài (mở, lưu, ghi đè tệp): Đồng ý → Dong, Bỏ → TuChoi,
/// hết hạn → HetGio.
/// </summary>
public sealed class TheXacNhanNgoai : TheDuyetNgoai
{
    public TheXacNhanNgoai(string cauHoi, TimeSpan choToiDa)
        : base(cauHoi, null, choToiDa, "TheXacNhan_Dong", "Yes", QuyetDinhDuyet.Dong)
    {
    }
}
