namespace GalbeLix.Core.Entities;

/// <summary>
/// Cách đặt nút của spline qua điểm khớp (SPLKNOTS 0/1/2): theo dây cung, căn bậc hai dây cung, đều nhau.
/// CanDayCung và Deu là tên khác của CanBacHai và DeuNhau.
/// </summary>
public enum NutSpline
{
    DayCung,
    CanBacHai,
    DeuNhau,

    CanDayCung = CanBacHai,
    Deu = DeuNhau,
}
