using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.View;

/// <summary>
/// Camera được lưu trước khi chuyển sang chế độ viewport phóng to, để khôi phục sau đó.
/// Snapshot <b>nhỏ</b> so với <c>Camera2D</c> đầy đủ:
/// - chỉ Target + Scale quy định độ "zoom" của view;
/// - KHÔNG lưu Orbit;
/// - KHÔNG lưu viewport size.
/// </summary>
public sealed record VpMaxSavedCamera(Vec2 Target, double Scale);
