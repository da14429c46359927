using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Undo;

/// <summary>
/// Phép cắt các con trỏ tham chiếu giữa entity một cách có thể hoàn tác.
///
/// <para>Các cột bị cắt được gom theo entity mang con trỏ. Undo ghi lại
/// đúng Id cũ vào từng cột; Redo xoá chúng về rỗng.</para>
/// </summary>
public sealed class ReferenceDetach : IUndoable
{
    /// <summary>Không cắt gì cả — trả về bởi mọi đường đi rỗng.</summary>
    public static readonly ReferenceDetach Empty = new ReferenceDetach(Array.Empty<EntityReferenceSlot>());

    /// <summary>
    /// Kept in the original order because Undo and Redo walk every slot, including repeated ones,
    /// and write each one straight back.
    /// </summary>
    private readonly IReadOnlyList<EntityReferenceSlot> _daGo;
    /// <summary>
    /// One entry per carrying entity, in first-seen order. OldIds holds the distinct old targets,
    /// so three slots pointing at the same Id give one entry in OldIds.
    /// </summary>
    private readonly List<(Entity Target, List<EntityReferenceSlot> Cots, List<Guid> OldIds)> _theoVat;

    public ReferenceDetach(IReadOnlyList<EntityReferenceSlot> daGo)
    {
        _daGo = daGo;
        _theoVat = new List<(Entity, List<EntityReferenceSlot>, List<Guid>)>();

        // Keyed by reference identity, so two entities that compare equal through Equals still get
        // separate entries.
        var viTri = new Dictionary<Entity, int>(ReferenceEqualityComparer.Instance);
        foreach (var slot in daGo)
        {
            if (!viTri.TryGetValue(slot.Entity, out int i))
            {
                i = _theoVat.Count;
                viTri[slot.Entity] = i;
                _theoVat.Add((slot.Entity,
                              new List<EntityReferenceSlot>(),
                              new List<Guid>()));
            }
            _theoVat[i].Cots.Add(slot);
            // Dedup keeps the all-targets check in Reattach to one lookup per distinct target.
            if (!_theoVat[i].OldIds.Contains(slot.OldId))
                _theoVat[i].OldIds.Add(slot.OldId);
        }
    }

    public string Name => "mối nối";
    public int Count => _theoVat.Count;
    /// <summary>
    /// Tested on the slot list rather than on _theoVat, though both are empty together.
    /// </summary>
    public bool IsEmpty => _daGo.Count == 0;

    /// <summary>
    /// Writes back through TrySet. The result is ignored, so a slot whose entity no longer accepts
    /// the value is skipped without error.
    /// </summary>
    public void Undo()
    {
        foreach (var slot in _daGo)
            EntityReferenceRegistry.TrySet(slot.Entity, slot.Kind, slot.OldId);
    }

    public void Redo()
    {
        foreach (var slot in _daGo)
            EntityReferenceRegistry.TrySet(slot.Entity, slot.Kind, null);
    }

    /// <summary>
    /// Dán lại các cột của những entity có một đích cũ là <paramref name="vuaVe"/>
    /// và có <i>mọi</i> đích cũ đều đã có mặt lại.
    ///
    /// <para><b>Đếm theo vật, không theo cột</b> — giá trị trả về là số
    /// entity được nối lại; các cột của cùng một entity được ghi lại chính
    /// các Id cũ của chúng.</para>
    /// </summary>
    public int Reattach(Guid vuaVe, Func<Guid, bool> daCoMat)
    {
        int noi = 0;
        // An entity is relinked only when the Id that just returned is one of its old targets and
        // every other old target is present too. Example: with old targets A and B, the return of
        // A alone does nothing; the later return of B relinks the entity and counts 1.
        foreach (var (vat, cots, oldIds) in _theoVat)
        {
            if (!oldIds.Contains(vuaVe)) continue;
            // A slot whose Id was already present may be written again on a later call; writing
            // the same old Id again gives the same result.
            if (!oldIds.All(daCoMat))    continue;
            foreach (var slot in cots)
                EntityReferenceRegistry.TrySet(slot.Entity, slot.Kind, slot.OldId);
            noi++;
        }
        return noi;
    }
}

/// <summary>
/// Phép cắt ràng buộc hình học và ràng buộc kích thước khỏi kho, chung một
/// mẫu với <see cref="ReferenceDetach"/>: Undo trả các ràng buộc về kho,
/// Redo lấy chúng ra lần nữa.
/// </summary>
public sealed class ConstraintDetach : IUndoable
{
    /// <summary>
    /// The library is null here; Undo and Redo guard it with ?. so Empty is a no-op.
    /// </summary>
    public static readonly ConstraintDetach Empty = new(null!,
        Array.Empty<(int, GeometricConstraint)>(),
        Array.Empty<(int, DimensionalConstraint)>(),
        Array.Empty<System.Guid>());

    private readonly ConstraintLibrary? _kho;
    private readonly IReadOnlyList<(int, GeometricConstraint)> _hinhHoc;
    private readonly IReadOnlyList<(int, DimensionalConstraint)> _kichThuoc;
    private readonly IReadOnlyList<System.Guid> _ids;

    private ConstraintDetach(ConstraintLibrary kho,
                             IReadOnlyList<(int, GeometricConstraint)> hinhHoc,
                             IReadOnlyList<(int, DimensionalConstraint)> kichThuoc,
                             IReadOnlyList<System.Guid> ids)
    {
        _kho = kho; _hinhHoc = hinhHoc; _kichThuoc = kichThuoc; _ids = ids;
    }

    public static ConstraintDetach Take(ConstraintLibrary kho,
                                        IReadOnlyCollection<System.Guid> ids)
    {
        // Returns early without touching the library. An empty Id set or nothing removed both give
        // the shared Empty.
        if (kho == null || ids.Count == 0) return Empty;
        var (hinhHoc, kichThuoc) = kho.TakeFor(ids);
        if (hinhHoc.Count == 0 && kichThuoc.Count == 0) return Empty;
        // The Ids are copied so Redo takes for the same set even if the caller's collection
        // changes later.
        return new ConstraintDetach(kho, hinhHoc, kichThuoc, [.. ids]);
    }

    public string Name => "ràng buộc";
    public int Count => _hinhHoc.Count + _kichThuoc.Count;
    public bool IsEmpty => Count == 0;

    public void Undo() => _kho?.PutBack(_hinhHoc, _kichThuoc);
    /// <summary>
    /// Takes out again by Id rather than putting back the stored lists, and the result is
    /// discarded. The lists kept from Take stay what Undo returns.
    /// </summary>
    public void Redo() => _kho?.TakeFor(_ids);
}
