namespace GalbeLix.Core.Entities;

/// <summary>Vật vẽ hình của mình bằng một khối ký hiệu: tên khối và bản chèn dựng tại chỗ (null = tự vẽ).</summary>
public interface IHinhTuKhoi
{
    string? KhoiKyHieu { get; set; }
    CadBlockReference? BanChenHinh();
}
