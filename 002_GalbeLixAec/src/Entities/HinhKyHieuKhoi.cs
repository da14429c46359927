using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>Creates and transforms the block reference that serves as an element's symbol; an element without a chosen block
/// gets no symbol (null) and keeps its own default drawing. See <see cref="CadBlockReference"/>.</summary>
public static class HinhKyHieuKhoi
{
    /// <summary>True when the element has a symbol (block name is non-empty).</summary>
    public static bool Co(string? khoi) => !string.IsNullOrWhiteSpace(khoi);

    /// <summary>Create the block reference standing in for the element, copying its common properties. null if the element has no block selected.
    /// The reference takes the element's <see cref="Entity.Id"/> and its selection state.</summary>
    public static CadBlockReference? BanChen(Entity vat, string? khoi, Vec2 diem, double gocRad, double tiLe, bool lat)
    {
        // A blank or whitespace block name means no symbol, so the caller keeps its own drawing.
        if (!Co(khoi)) return null;
        var banChen = new CadBlockReference { BlockName = khoi!, Insertion = diem, RotationRad = gocRad, Scale = tiLe, SoiGuong = lat };
        // Common properties are copied first; Id and selection are set afterwards so they come
        // from the element.
        vat.ChepThuocTinhChungSang(banChen);
        // The reference shares the element's Id so picking the symbol resolves back to the
        // element.
        banChen.Id = vat.Id;
        banChen.IsSelected = vat.IsSelected;
        return banChen;
    }

    /// <summary>Transform the symbol's insertion values — insertion point, rotation, scale, mirror — through a temporary
    /// <see cref="CadBlockReference"/> and its <see cref="Entity.Transform"/>, using the map supplied by the caller (<c>map</c>).</summary>
    public static (Vec2 DiemChen, double Goc, double TiLe, bool Lat) BienHinh(Vec2 diem, double gocRad, double tiLe, bool lat, System.Func<Vec2, Vec2> map)
    {
        // A throwaway reference is used so rotation, scale and mirror follow the same rules as a
        // real block reference under the map.
        var banChen = new CadBlockReference { Insertion = diem, RotationRad = gocRad, Scale = tiLe, SoiGuong = lat };
        banChen.Transform(map);
        return (banChen.Insertion, banChen.RotationRad, banChen.Scale, banChen.SoiGuong);
    }
}
