namespace GalbeLix.Core.Entities;

/// <summary>
/// Sổ các loại tham chiếu giữa vật (ô mở→tường, kích thước→tường, vùng tô→biên ...): mỗi loại có
/// hàm đọc Id đích (null / Guid.Empty = không trỏ) và hàm ghi. Dùng để cắt con trỏ khi xoá vật,
/// tìm con trỏ hụt và nối lại con trỏ khi nhân bản một tập vật.
/// </summary>
public static class EntityReferenceRegistry
{
    private static readonly object Khoa = new();
    private static readonly List<(string Kind, Func<Entity, Guid?> Get, Action<Entity, Guid?> Set)> _loai = new();

    /// <summary>Khai một loại tham chiếu; khai lại cùng tên thì thay hàm cũ.</summary>
    public static void Register(string kind, Func<Entity, Guid?> getTarget, Action<Entity, Guid?> setTarget)
    {
        lock (Khoa)
        {
            int i = _loai.FindIndex(x => x.Kind == kind);
            if (i >= 0) _loai[i] = (kind, getTarget, setTarget);
            else _loai.Add((kind, getTarget, setTarget));
        }
    }

    public static IReadOnlyList<string> Kinds()
    {
        lock (Khoa) return _loai.Select(x => x.Kind).ToList();
    }

    private static List<(string Kind, Func<Entity, Guid?> Get, Action<Entity, Guid?> Set)> ChupLoai()
    {
        lock (Khoa) return _loai.ToList();
    }

    private static Guid? Dich(Func<Entity, Guid?> get, Entity e)
        => get(e) is { } id && id != Guid.Empty ? id : null;

    /// <summary>Ghi Id đích cho loại <paramref name="kind"/>; false khi loại chưa khai.</summary>
    public static bool TrySet(Entity entity, string kind, Guid? id)
    {
        var loai = ChupLoai().FirstOrDefault(x => x.Kind == kind);
        if (loai.Set is null) return false;
        loai.Set(entity, id);
        return true;
    }

    /// <summary>Cắt mọi con trỏ của <paramref name="entities"/> trỏ vào Id trong <paramref name="removed"/>; trả các cột đã cắt.</summary>
    public static IReadOnlyList<EntityReferenceSlot> Detach(IEnumerable<Entity> entities, IReadOnlySet<Guid> removed)
    {
        var cat = new List<EntityReferenceSlot>();
        var loai = ChupLoai();
        foreach (var e in entities)
        {
            if (e is null || removed.Contains(e.Id)) continue;
            foreach (var (kind, get, set) in loai)
            {
                if (Dich(get, e) is not { } id || !removed.Contains(id)) continue;
                set(e, null);
                cat.Add(new EntityReferenceSlot(e, kind, id));
            }
        }
        return cat;
    }

    /// <summary>Các con trỏ trỏ vào Id không có trong <paramref name="entities"/>.</summary>
    public static List<(Entity Entity, string Relation, Guid MissingId)> FindDangling(IEnumerable<Entity> entities)
    {
        var ds = entities.Where(e => e is not null).ToList();
        var co = new HashSet<Guid>(ds.Select(e => e.Id));
        var hut = new List<(Entity, string, Guid)>();
        var loai = ChupLoai();
        foreach (var e in ds)
            foreach (var (kind, get, _) in loai)
                if (Dich(get, e) is { } id && !co.Contains(id))
                    hut.Add((e, kind, id));
        return hut;
    }

    /// <summary>Nối con trỏ của các bản sao vào bản sao của đích (Id cũ → Id mới theo <paramref name="doiId"/>).</summary>
    internal static void Remap(IEnumerable<Entity> clones, IReadOnlyDictionary<Guid, Guid> doiId)
    {
        var loai = ChupLoai();
        foreach (var e in clones)
            foreach (var (_, get, set) in loai)
                if (Dich(get, e) is { } id && doiId.TryGetValue(id, out var moi) && moi != id)
                    set(e, moi);
    }
}
