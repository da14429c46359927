namespace GalbeLix.Core.Drafting;

/// <summary>Bộ nhớ tạm của hệ điều hành, phần ảnh: ứng dụng chủ gắn vào <see cref="BoNhoTamHeThong.Nguon"/>.</summary>
public interface INguonAnhBoNhoTam
{
    /// <summary>Bộ nhớ tạm đang chứa ảnh.</summary>
    bool CoAnh { get; }

    /// <summary>Số thứ tự thay đổi của bộ nhớ tạm hệ thống (đổi mỗi lần có gì được chép vào).</summary>
    long SoThuTu { get; }

    /// <summary>Ghi ảnh ra một tệp trong <paramref name="thuMuc"/>; trả đường dẫn, hoặc null khi không ghi được.</summary>
    string? LuuAnh(string thuMuc);
}
