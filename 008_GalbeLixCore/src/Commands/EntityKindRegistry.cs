using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Sổ đăng ký loại đối tượng theo từ khoá (không phân biệt hoa thường). Mỗi từ khoá gắn một nhãn và một
/// điều kiện lọc đối tượng. Khi từ khoá chưa đăng ký, các bộ giải dự phòng được thử lần lượt; bộ nào trả
/// điều kiện khác <c>null</c> thì dùng điều kiện đó. An toàn đa luồng.
/// </summary>
public static class EntityKindRegistry
{
    /// <summary>
    /// A single lock guards both dictionaries, so a lookup sees the keyword table and the fallback
    /// list in one consistent state.
    /// </summary>
    private static readonly object Khoa = new();

    private static readonly Dictionary<string, (string Label, Func<Entity, bool> Matches)> Kinds =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly Dictionary<string, Func<ProjectDocument, string, Func<Entity, bool>?>> Fallbacks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Đăng ký (hoặc thay) từ khoá <paramref name="keyword"/>; từ khoá trống thì bỏ qua.</summary>
    public static void Register(string keyword, string label, Func<Entity, bool> matches)
    {
        if (string.IsNullOrWhiteSpace(keyword)) return;
        lock (Khoa)
        {
            // Keys are trimmed here and in TryGet, so " wall " and "wall" name the same entry. A
            // repeated keyword replaces the earlier label and predicate.
            Kinds[keyword.Trim()] = (label, matches);
        }
    }

    /// <summary>Đăng ký (hoặc thay) một bộ giải dự phòng tên <paramref name="name"/>; tên trống thì bỏ qua.</summary>
    public static void RegisterFallback(string name, Func<ProjectDocument, string, Func<Entity, bool>?> resolver)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        lock (Khoa)
        {
            // A repeated name replaces the earlier resolver rather than adding a second one.
            Fallbacks[name.Trim()] = resolver;
        }
    }

    /// <summary>Tìm điều kiện lọc cho <paramref name="keyword"/>: trước hết trong các từ khoá đã đăng ký, sau đó qua
    /// các bộ giải dự phòng. Không tìm thấy ⇒ <c>false</c> và điều kiện luôn sai.</summary>
    public static bool TryGet(ProjectDocument doc, string keyword, out Func<Entity, bool> matches)
    {
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            var kw = keyword.Trim();
            Func<ProjectDocument, string, Func<Entity, bool>?>[] duPhong;
            lock (Khoa)
            {
                if (Kinds.TryGetValue(kw, out var kind))
                {
                    matches = kind.Matches;
                    return true;
                }
                // The resolvers are copied to an array and run outside the lock. A slow resolver
                // then never holds up Register or TryGet on other threads, and a resolver may
                // register keywords without changing the collection being enumerated.
                duPhong = Fallbacks.Values.ToArray();
            }
            foreach (var resolve in duPhong)
            {
                // The first resolver to return a non-null predicate wins. Resolvers are tried in
                // dictionary enumeration order.
                var m = resolve(doc, kw);
                if (m is not null)
                {
                    matches = m;
                    return true;
                }
            }
        }
        // On a miss, callers still receive a usable predicate that rejects every entity, so they
        // can filter without a null check.
        matches = _ => false;
        return false;
    }

    /// <summary>Các từ khoá đã đăng ký, sắp theo chữ cái (không phân biệt hoa thường).</summary>
    public static IReadOnlyList<string> Keywords()
    {
        lock (Khoa)
        {
            return Kinds.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    internal static void Clear()
    {
        lock (Khoa)
        {
            // Clearing both tables under one lock means no lookup can observe keywords without
            // fallbacks, or the reverse.
            Kinds.Clear();
            Fallbacks.Clear();
        }
    }
}
