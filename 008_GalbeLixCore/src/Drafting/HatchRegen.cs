using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Bước hoàn tác của một lần dò lại biên vùng tô liên kết (<see cref="HatchAssociation.Take"/>):
/// mỗi vùng tô giữ biên cũ và biên mới; Undo đặt lại biên cũ, Redo đặt biên mới.
/// </summary>
public sealed class HatchRegen : IUndoable
{
    public static readonly HatchRegen Empty = new([]);

    private readonly List<(CadHatch Hatch, List<Vec2> Cu, List<Vec2> Moi)> _doi;

    public HatchRegen(List<(CadHatch, List<Vec2>, List<Vec2>)> doi) => _doi = doi;

    public string Name => "HATCH";
    public bool IsEmpty => _doi.Count == 0;
    public int Count => _doi.Count;

    public void Undo()
    {
        foreach (var (h, cu, _) in _doi) h.Boundary = new List<Vec2>(cu);
    }

    public void Redo()
    {
        foreach (var (h, _, moi) in _doi) h.Boundary = new List<Vec2>(moi);
    }
}
