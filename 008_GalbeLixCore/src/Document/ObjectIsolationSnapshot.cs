using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Document;

/// <summary>
/// Ảnh chụp trạng thái cách ly đối tượng (OBJECTISOLATEMODE) để Undo/Redo
/// khôi phục: <c>IsolateObjectsCommand</c> chụp trạng thái CŨ đính vào
/// <c>RecordAction</c> (tự do dữ liệu), command apply phần MỚI, còn mũi tên
/// phục hồi chỉ cần Apply ảnh chụp — không phải tự đảo như nhánh
/// <c>ErasedEntities</c> trong <c>UndoRedoManager</c>.
/// </summary>
public sealed class ObjectIsolationSnapshot
{
    public IReadOnlyList<ObjectIsolationEntry> Entries { get; }
    public bool WasActive { get; }

    /// <summary>
    /// Private: snapshots come only from Capture, so they record entity state at capture time.
    /// </summary>
    private ObjectIsolationSnapshot(List<ObjectIsolationEntry> entries, bool wasActive)
    {
        Entries = entries;
        WasActive = wasActive;
    }

    /// <summary>Chụp <c>IsHidden</c> của chính xác các entity được mời vào tập hiển thị cách ly.</summary>
    public static ObjectIsolationSnapshot Capture(IEnumerable<Entity> entities, bool wasActive)
        => new(entities
            .Select(e => new ObjectIsolationEntry { EntityId = e.Id, IsHidden = e.IsHidden })
            .ToList(), wasActive);

    /// <summary>Ghi đè <c>IsHidden</c> lên chính xác những entity đã chụp (theo Id) — không chạm tới entity lạ.</summary>
    public void Apply(IEnumerable<Entity> entities)
    {
        // ToDictionary throws if the same Id appears twice in the input.
        var byId = entities.ToDictionary(e => e.Id);
        foreach (var entry in Entries)
        {
            // Ids that no longer exist are skipped silently; entities that were not captured keep
            // their state.
            if (byId.TryGetValue(entry.EntityId, out var e))
                e.IsHidden = entry.IsHidden;
        }
    }

    /// <summary>Apply đủ cả phần đối tượng (<see cref="Apply(IEnumerable{Entity})"/>, trên <c>doc.ActiveEntities</c>) lẫn cờ cách ly.</summary>
    public void Apply(ProjectDocument doc)
    {
        // Entity visibility is restored before the isolation flag.
        Apply(doc.ActiveEntities);
        doc.ObjectIsolationActive = WasActive;
    }
}

public sealed class ObjectIsolationEntry
{
    public Guid EntityId { get; set; }
    public bool IsHidden { get; set; }
}
