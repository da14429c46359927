namespace GalbeLix.Core.Drafting;

/// <summary>Điểm gắn bộ nhớ tạm hệ thống; null khi chạy không có ứng dụng chủ (lõi, kiểm thử).</summary>
public static class BoNhoTamHeThong
{
    public static INguonAnhBoNhoTam? Nguon { get; set; }
}
