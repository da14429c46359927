using System.Windows.Documents;

namespace GalbeLix.App;

/// <summary>Cửa ra máy in: cửa Windows thật là <see cref="CuaRaMayInWindows"/>; kiểm thử bơm cửa khác.</summary>
public interface ICuaRaMayIn
{
    /// <summary>null khi có máy in để gửi; ngược lại là lời báo vì sao không in được.</summary>
    string LyDoKhongInDuoc();

    /// <summary>Mở hộp thoại in rồi gửi <paramref name="taiLieu"/> nếu người dùng đồng ý.</summary>
    KetQuaIn HienHopThoaiVaIn(FixedDocument taiLieu, string tenViec);
}
