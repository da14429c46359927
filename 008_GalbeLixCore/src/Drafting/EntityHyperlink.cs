using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Drafting;

/// <summary>Siêu liên kết gắn trên thực thể (HYPERLINK, GOTOURL, SELECTURL, DETACHURL).</summary>
public static class EntityHyperlink
{
    public static bool HasHyperlink(Entity e) => !string.IsNullOrWhiteSpace(e.Hyperlink);

    /// <summary>Gán thẳng; null hoặc chỉ khoảng trắng thì gỡ liên kết.</summary>
    public static void Set(Entity e, string? value) => e.Hyperlink = string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>Gắn một URL (bỏ khoảng trắng hai đầu).</summary>
    public static void AttachUrl(Entity e, string url) => Set(e, url.Trim());

    public static string? GetUri(Entity e) => HasHyperlink(e) ? e.Hyperlink!.Trim() : null;
}
