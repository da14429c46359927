/*
 * Holds the program's in-memory CAD clipboard: cloned entities, a base point, and the block
 * definitions those entities need. CopyClip takes the lower-left corner of the selection's points
 * as the base and calls CopyBase. CopyBase clones the entities, gathers every referenced block
 * from the document, and records the system clipboard's sequence number at copy time. Clear
 * empties the clipboard and drops that number.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Block names are matched case-insensitively, like the dictionary that CopyBase fills.
/// </summary>
public sealed class CadClipboardPayload
{
    public required Vec2 BasePoint { get; init; }
    public required IReadOnlyList<Entity> Entities { get; init; }
    public IReadOnlyDictionary<string, BlockDefinition> BlockDefinitions { get; init; } = new Dictionary<string, BlockDefinition>(StringComparer.OrdinalIgnoreCase);
}

public sealed class ClipboardService
{
    /// <summary>
    /// There is one shared instance; _current being null means the clipboard is empty.
    /// </summary>
    public static ClipboardService Instance { get; } = new();

    private CadClipboardPayload? _current;

    private static readonly Dictionary<string, BlockDefinition> EmptyBlockDefs = new();

    /// <summary>
    /// A payload with zero entities also counts as empty.
    /// </summary>
    public bool HasContent => _current is { Entities.Count: > 0 };

    public Vec2? BasePoint => _current?.BasePoint;

    public IReadOnlyList<Entity> Entities => _current?.Entities ?? Array.Empty<Entity>();

    public IReadOnlyDictionary<string, BlockDefinition> BlockDefinitions =>
        _current?.BlockDefinitions ?? EmptyBlockDefs;

    /// <summary>Số thứ tự bộ nhớ tạm hệ thống ghi lại lúc chép.</summary>
    public long? SoThuTuHeThongLucChep { get; private set; }

    public void Clear()
    {
        _current = null;
        SoThuTuHeThongLucChep = null;
    }

    public void CopyBase(Vec2 basePoint, IEnumerable<Entity> sources, ProjectDocument? doc = null)
    {
        // The input is turned into a list once, so cloning and block collection see the same
        // items.
        var list = sources as IReadOnlyList<Entity> ?? sources.ToList();
        // This is null when BoNhoTamHeThong.Nguon is null.
        SoThuTuHeThongLucChep = BoNhoTamHeThong.Nguon?.SoThuTu;
        _current = new CadClipboardPayload
        {
            BasePoint = basePoint,
            Entities = Entity.CloneSet(list),
            BlockDefinitions = CollectReferencedBlocks(list, doc),
        };
    }

    private static Dictionary<string, BlockDefinition> CollectReferencedBlocks(IReadOnlyList<Entity> sources, ProjectDocument? doc)
    {
        var result = new Dictionary<string, BlockDefinition>(StringComparer.OrdinalIgnoreCase);
        // Without a document, the payload carries no block definitions.
        if (doc == null)
        {
            return result;
        }

        // Hàng đợi FIFO; đi theo mọi khối con của khối đã kéo vào, lặp đến khi tập đóng kín.
        var queue = new Queue<string>();
        foreach (var name in DocumentBlocks.TenKhoiDuocTro(sources))
        {
            queue.Enqueue(name);
        }

        while (queue.Count > 0)
        {
            var name = queue.Dequeue();
            // Names already collected are skipped, which also stops cycles. If A nests B and B
            // nests A, then A is added, B is added, and the re-queued A is dropped. Names missing
            // from doc.Blocks are ignored.
            if (result.ContainsKey(name) || !doc.Blocks.TryGetValue(name, out var definition))
            {
                continue;
            }

            result[name] = definition.NhanBanDocLap();
            foreach (var nested in DocumentBlocks.TenKhoiDuocTro(definition.Entities))
            {
                queue.Enqueue(nested);
            }
        }

        return result;
    }

    public static Vec2 ComputeCopyClipBase(IEnumerable<Entity> sources, ProjectDocument? doc = null)
    {
        var boxPts = doc == null
            ? sources.SelectMany(e => e.GetSnapPoints()).ToList()
            : Document.DiemKhungNhin.CuaTap(doc, sources).ToList();
        // The base is the minimum X and minimum Y over all points; for example, (2,5) and (4,1)
        // give (2,1). With no points, the base is the origin.
        return boxPts.Count == 0
            ? Vec2.Zero
            : new Vec2(boxPts.Min(p => p.X), boxPts.Min(p => p.Y));
    }

    /// <summary>Chép vào bộ đệm; cần <paramref name="doc"/> để kéo theo định nghĩa khối lồng nhau.</summary>
    public void CopyClip(IEnumerable<Entity> sources, ProjectDocument? doc = null)
        => CopyBase(ComputeCopyClipBase(sources, doc), sources, doc);
}
