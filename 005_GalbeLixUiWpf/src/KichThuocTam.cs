using GalbeLix.Core.Geometry;

namespace GalbeLix.Ui.Wpf;

/// <summary>
/// Một kích thước tạm vẽ cạnh con trỏ (tọa độ thế giới): ô số thứ <see cref="O"/> mang chữ <see cref="Chu"/>
/// tại <see cref="ViTriO"/>. Đoạn: đo DiemA–DiemB, đường kích thước DuongA–DuongB. Góc: cung tâm Tam, bán kính BanKinh.
/// </summary>
public sealed record KichThuocTam(LoaiKichThuocTam Loai, int O, string Chu, Vec2 ViTriO, double GiaTri)
{
    public Vec2 DiemA { get; init; }
    public Vec2 DiemB { get; init; }
    public Vec2 DuongA { get; init; }
    public Vec2 DuongB { get; init; }
    public Vec2 Tam { get; init; }
    public double BanKinh { get; init; }
    public double GocDauDo { get; init; }
    public double GocQuetDo { get; init; }
}
