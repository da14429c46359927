using System.Windows;

namespace GalbeLix.App;

/// <summary>Vị trí/kích thước cửa sổ ZalleTia, lưu ở %AppData%\ZalleTia\cua-so.txt.</summary>
public sealed record TrangThaiCuaSo(bool PhongTo, double Trai, double Tren, double Rong, double Cao);
