using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Assist;

/// <summary>Đầu vào của bộ trợ lý: câu gõ cùng ngữ cảnh bản vẽ hiện tại.</summary>
public sealed record AssistRequest
{
    public required string Text { get; init; }
    public Vec2? LastPoint { get; init; }
    public double WallThicknessMm { get; init; } = 200;
    public int SelectedCount { get; init; }
    public string? LanguageCode { get; init; }

    /// <summary>
    /// All other fields keep their defaults: no last point, 200 mm walls, nothing selected.
    /// </summary>
    public static AssistRequest Of(string text) => new() { Text = text };
}
